/*
 * Implements a firewall kill switch on the Windows Filtering Platform. EngageAsync runs EngageCore
 * on the thread pool, which opens a dynamic engine session and, in one transaction, adds a
 * sublayer with weight-0 block-all filters for IPv4 and IPv6 outbound connects plus higher-weight
 * permits for two executables, loopback, DHCP and DNS. The returned engine handle is the only hold
 * on those filters, and DisengageAsync closes it to tear them down. A one-slot semaphore
 * serialises engage and disengage so the handle, IsEngaged and the marker file change together.
 * RestoreIfPresentAsync opens a throwaway session to delete any sublayer under the same key, then
 * removes the marker.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace windows_clementine.Services;

/// <summary>
/// Firewall kill switch using a DYNAMIC WFP session (engine handle #2, independent of the
/// persistent split-tunnel session). On engage, a temporary sublayer adds permits for the
/// Clementine app and Xray, loopback, DHCP and DNS, above lowest-weight block-all-remote
/// filters. Dynamic session ⇒ every object is removed on Disengage or crash/power loss —
/// no orphaned state. The marker file records that the switch was engaged.
/// </summary>
public sealed class KillSwitchService
{
    /// <summary>
    /// Fixed key shared by the sublayer added in EngageCore, every filter added in AddFilter and
    /// the delete in SweepOrphanSublayer; changing it leaves the sweep unable to find sublayers
    /// created under the old key.
    /// </summary>
    private static readonly Guid SubLayerGuid = new("8B2A6F14-3C7D-4E9A-B105-2F6C9D8E4A71");

    // fwpmu.h layer GUIDs
    private static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    private static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    // fwpmu.h field GUIDs
    private static readonly Guid FWPM_CONDITION_ALE_APP_ID = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
    private static readonly Guid FWPM_CONDITION_IP_PROTOCOL = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
    private static readonly Guid FWPM_CONDITION_IP_REMOTE_PORT = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");
    private static readonly Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");

    /// <summary>
    /// Held for the whole of EngageAsync and DisengageAsync, so a second call waits until the first
    /// has finished updating the handle, IsEngaged and the marker.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Handle to the dynamic session that owns the filters; nonzero means the filters are live,
    /// zero before the first engage and after a disengage.
    /// </summary>
    private nint _engineHandle;

    /// <summary>
    /// Set only after EngageCore returns a handle; the class itself tests _engineHandle instead of
    /// this flag.
    /// </summary>
    public bool IsEngaged { get; private set; }
    /// <summary>
    /// Receives messages about optional filters that failed to add, invoked on the thread-pool
    /// thread running EngageCore; when null those failures pass silently.
    /// </summary>
    public Action<string>? Log { get; set; }

    public async Task EngageAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Engaging while already engaged returns without change, so a second session is never
            // opened.
            if (_engineHandle != IntPtr.Zero)
            {
                return;
            }

            // If EngageCore throws, the handle stays zero and IsEngaged stays false. The token can
            // only stop the task before it starts, not a run in progress.
            _engineHandle = await Task.Run(EngageCore, cancellationToken).ConfigureAwait(false);
            IsEngaged = true;
            // The marker is written only after the handle is stored; if writing fails the
            // exception propagates while the filters stay active and IsEngaged stays true.
            await SaveMarkerAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DisengageAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_engineHandle != IntPtr.Zero)
            {
                var handle = _engineHandle;
                // The field is cleared before the native close, so the same handle is never closed
                // twice; the status the close returns is not checked.
                _engineHandle = IntPtr.Zero;
                // Dynamic session ⇒ closing the handle removes the sublayer and all filters.
                await Task.Run(() => NativeMethods.FwpmEngineClose0(handle)).ConfigureAwait(false);
            }

            // Runs even when no handle was open, so disengaging also clears a stale marker.
            IsEngaged = false;
            DeleteMarker();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Present for callers; intentionally a no-op.
    /// </summary>
    public Task RescanIfEngagedAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// On app start: remove any orphaned sublayer left by a previous run.
    /// </summary>
    public async Task RestoreIfPresentAsync(CancellationToken cancellationToken = default)
    {
        // Blocking native calls go to the thread pool; the marker is deleted afterwards whether or
        // not a sublayer was found.
        await Task.Run(SweepOrphanSublayer, cancellationToken).ConfigureAwait(false);
        DeleteMarker();
    }

    private static void SweepOrphanSublayer()
    {
        // No dynamic flag here: this session exists only to issue the delete and is closed at
        // once.
        var session = new FWPM_SESSION0
        {
            displayData = new FWPM_DISPLAY_DATA0 { name = "Clementine Kill Switch cleanup" }
        };

        // If the engine cannot be opened, the sweep returns quietly without throwing.
        if (NativeMethods.FwpmEngineOpen0(null, RPC_C_AUTHN_WINNT, IntPtr.Zero, in session, out var engine) != 0)
        {
            return;
        }

        try
        {
            // The status is not checked, so a key with no sublayer behind it ends the sweep the
            // same way as a successful delete.
            NativeMethods.FwpmSubLayerDeleteByKey0(engine, SubLayerGuid);
        }
        finally
        {
            NativeMethods.FwpmEngineClose0(engine);
        }
    }

    /// <summary>
    /// Returns an open engine handle whose dynamic session owns the committed sublayer and filters;
    /// the caller takes ownership. On any thrown failure the transaction is aborted, the session
    /// closed and the exception rethrown.
    /// </summary>
    private nint EngageCore()
    {
        var xrayAppPathString = AppPaths.XrayExecutablePath;
        // Falls back to the main module's file name; with neither available, engaging fails before
        // anything native is allocated.
        var selfPathString = Environment.ProcessPath
            ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? throw new InvalidOperationException("Could not resolve the Clementine executable path for the kill switch.");

        // Obtained before the try: if it throws nothing is held yet, and once it succeeds the
        // finally frees it.
        var xrayAppId = GetAppId(xrayAppPathString);
        nint selfAppId = IntPtr.Zero;
        nint dnsClientAppId = IntPtr.Zero;
        nint loopbackV4Mask = IntPtr.Zero;
        nint loopbackV6Mask = IntPtr.Zero;

        try
        {
            selfAppId = GetAppId(selfPathString);
            // Uses TryGetAppId, so a failure here only drops the app condition from the DNS
            // permits instead of aborting the engage.
            dnsClientAppId = TryGetAppId(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "svchost.exe"));

            // Inline 127.0.0.0/8 for the permit-loopback filter (v4: addr+mask).
            loopbackV4Mask = Marshal.AllocHGlobal(8);
            Marshal.WriteInt32(loopbackV4Mask, 0, 0x7F000000);   // 127.0.0.0
            Marshal.WriteInt32(loopbackV4Mask, 4, unchecked((int)0xFF000000)); // /8

            // IPv6 ::1/128 for the same purpose.
            loopbackV6Mask = Marshal.AllocHGlobal(17);
            for (int i = 0; i < 16; i++)
            {
                // Only byte 15 is 1, giving the address ::1.
                Marshal.WriteByte(loopbackV6Mask, i, (byte)(i == 15 ? 1 : 0));
            }

            // Prefix length 128 makes the condition match that single address.
            Marshal.WriteByte(loopbackV6Mask, 16, 128);

            // The dynamic flag ties every object added through this session to the lifetime of the
            // returned handle.
            var session = new FWPM_SESSION0
            {
                displayData = new FWPM_DISPLAY_DATA0
                {
                    name = "Clementine Kill Switch",
                    description = "Blocks non-VPN traffic while the tunnel is down"
                },
                flags = FWPM_SESSION_FLAG_DYNAMIC
            };

            Check(NativeMethods.FwpmEngineOpen0(null, RPC_C_AUTHN_WINNT, IntPtr.Zero, in session, out var engine), "FwpmEngineOpen0");

            try
            {
                // The sublayer and filters below are added inside this transaction and become
                // visible together at the commit; an abort discards them.
                Check(NativeMethods.FwpmTransactionBegin0(engine, 0), "FwpmTransactionBegin0");

                // Weight 0xFFFF is the largest ushort value, the highest rank a sublayer weight
                // can take.
                var sublayer = new FWPM_SUBLAYER0
                {
                    subLayerKey = SubLayerGuid,
                    displayData = new FWPM_DISPLAY_DATA0
                    {
                        name = "Clementine Kill Switch",
                        description = "Blocks non-VPN traffic while the tunnel is down"
                    },
                    weight = 0xFFFF
                };
                Check(NativeMethods.FwpmSubLayerAdd0(engine, in sublayer, IntPtr.Zero), "FwpmSubLayerAdd0");

                // App ids and masks are passed as pointers stored in the condition value, so their
                // memory must stay allocated until the last filter is added; the outer finally
                // frees them only after the commit.
                var conditionXrayApp = Cond(FWPM_CONDITION_ALE_APP_ID, FWP_MATCH_EQUAL, FWP_BYTE_BLOB_TYPE, (ulong)xrayAppId.ToInt64());
                var conditionSelfApp = Cond(FWPM_CONDITION_ALE_APP_ID, FWP_MATCH_EQUAL, FWP_BYTE_BLOB_TYPE, (ulong)selfAppId.ToInt64());
                var conditionLoopbackV4 = Cond(FWPM_CONDITION_IP_REMOTE_ADDRESS, FWP_MATCH_EQUAL, FWP_V4_ADDR_MASK, (ulong)loopbackV4Mask.ToInt64());
                var conditionLoopbackV6 = Cond(FWPM_CONDITION_IP_REMOTE_ADDRESS, FWP_MATCH_EQUAL, FWP_V6_ADDR_MASK, (ulong)loopbackV6Mask.ToInt64());
                // Protocol and port conditions carry the number itself rather than a pointer.
                var conditionUdp = Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_MATCH_EQUAL, FWP_UINT8, IPPROTO_UDP);
                var conditionTcp = Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_MATCH_EQUAL, FWP_UINT8, IPPROTO_TCP);
                var conditionRemotePortDhcp = Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_MATCH_EQUAL, FWP_UINT16, 67);
                var conditionRemotePortDns = Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_MATCH_EQUAL, FWP_UINT16, 53);

                // A failed primary filter throws, which aborts the whole engage through the catch
                // below.
                void AddPrimary(Guid layer, string name, uint action, byte weight, FWPM_FILTER_CONDITION0[] conditions) =>
                    Check(AddFilter(engine, layer, name, action, weight, conditions), $"FwpmFilterAdd0('{name}')");

                // A failed optional filter is only logged; the engage continues with that permit
                // missing.
                void AddOptional(Guid layer, string name, uint action, byte weight, FWPM_FILTER_CONDITION0[] conditions)
                {
                    var result = AddFilter(engine, layer, name, action, weight, conditions);
                    if (result != 0)
                    {
                        Log?.Invoke($"Kill switch: optional filter '{name}' not applied (0x{result:X8}); blocking stays fully active.");
                    }
                }

                // Weight 0 with no conditions matches every connect on the layer; each permit
                // below has a higher weight, so within this sublayer it is evaluated ahead of the
                // block.
                AddPrimary(FWPM_LAYER_ALE_AUTH_CONNECT_V4, "KS block all v4", FWP_ACTION_BLOCK, 0, []);
                AddPrimary(FWPM_LAYER_ALE_AUTH_CONNECT_V6, "KS block all v6", FWP_ACTION_BLOCK, 0, []);

                // The IPv4 permits for the two executables are primary, so engage fails rather
                // than cut off the executable at AppPaths.XrayExecutablePath and the current
                // process; their IPv6 counterparts are optional.
                AddPrimary(FWPM_LAYER_ALE_AUTH_CONNECT_V4, "KS permit xray v4", FWP_ACTION_PERMIT, 15, [conditionXrayApp]);
                AddPrimary(FWPM_LAYER_ALE_AUTH_CONNECT_V4, "KS permit self v4", FWP_ACTION_PERMIT, 14, [conditionSelfApp]);
                AddOptional(FWPM_LAYER_ALE_AUTH_CONNECT_V6, "KS permit xray v6", FWP_ACTION_PERMIT, 15, [conditionXrayApp]);
                AddOptional(FWPM_LAYER_ALE_AUTH_CONNECT_V6, "KS permit self v6", FWP_ACTION_PERMIT, 14, [conditionSelfApp]);

                // Loopback permits share weight 13 and match the remote-address ranges built
                // above.
                AddOptional(FWPM_LAYER_ALE_AUTH_CONNECT_V4, "KS permit loopback v4", FWP_ACTION_PERMIT, 13, [conditionLoopbackV4]);
                AddOptional(FWPM_LAYER_ALE_AUTH_CONNECT_V6, "KS permit loopback v6", FWP_ACTION_PERMIT, 13, [conditionLoopbackV6]);

                // Matches UDP to remote port 67; there is no IPv6 DHCP permit.
                AddOptional(FWPM_LAYER_ALE_AUTH_CONNECT_V4, "KS permit dhcp v4", FWP_ACTION_PERMIT, 12, [conditionUdp, conditionRemotePortDhcp]);

                // Conditions on different fields must all match. With an svchost app id each DNS
                // permit needs the protocol, remote port 53 and that app; without it any process
                // may reach port 53.
                Func<FWPM_FILTER_CONDITION0, FWPM_FILTER_CONDITION0[]> dnsConditions = dnsClientAppId != IntPtr.Zero
                    ? proto => [proto, conditionRemotePortDns, Cond(FWPM_CONDITION_ALE_APP_ID, FWP_MATCH_EQUAL, FWP_BYTE_BLOB_TYPE, (ulong)dnsClientAppId.ToInt64())]
                    : proto => [proto, conditionRemotePortDns];

                // Example: dnsConditions(conditionUdp) yields three conditions when the svchost id
                // was found and two otherwise.
                AddOptional(FWPM_LAYER_ALE_AUTH_CONNECT_V4, "KS permit dns-udp v4", FWP_ACTION_PERMIT, 11, dnsConditions(conditionUdp));
                AddOptional(FWPM_LAYER_ALE_AUTH_CONNECT_V4, "KS permit dns-tcp v4", FWP_ACTION_PERMIT, 11, dnsConditions(conditionTcp));
                AddOptional(FWPM_LAYER_ALE_AUTH_CONNECT_V6, "KS permit dns-udp v6", FWP_ACTION_PERMIT, 11, dnsConditions(conditionUdp));
                AddOptional(FWPM_LAYER_ALE_AUTH_CONNECT_V6, "KS permit dns-tcp v6", FWP_ACTION_PERMIT, 11, dnsConditions(conditionTcp));

                Check(NativeMethods.FwpmTransactionCommit0(engine), "FwpmTransactionCommit0");
                return engine;
            }
            catch
            {
                // Abort and close statuses are ignored, so the exception rethrown is the one that
                // caused the failure.
                NativeMethods.FwpmTransactionAbort0(engine);
                NativeMethods.FwpmEngineClose0(engine);

                throw;
            }
        }
        finally
        {
            // Runs on success and failure alike: app ids come from FwpmGetAppIdFromFileName0 and
            // go back through FwpmFreeMemory0, masks come from AllocHGlobal and go back through
            // FreeHGlobal.
            if (xrayAppId != IntPtr.Zero)
            {
                NativeMethods.FwpmFreeMemory0(ref xrayAppId);
            }

            if (selfAppId != IntPtr.Zero)
            {
                NativeMethods.FwpmFreeMemory0(ref selfAppId);
            }

            if (dnsClientAppId != IntPtr.Zero)
            {
                NativeMethods.FwpmFreeMemory0(ref dnsClientAppId);
            }

            if (loopbackV4Mask != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(loopbackV4Mask);
            }

            if (loopbackV6Mask != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(loopbackV6Mask);
            }
        }
    }

    private static nint TryGetAppId(string path)
    {
        // Best-effort: svchost may not always be what resolves DNS, so a missing filter here is
        // acceptable (the broader port-53 filters still apply). Return IntPtr.Zero on failure.
        try
        {
            return NativeMethods.FwpmGetAppIdFromFileName0(path, out var id) == 0 ? id : IntPtr.Zero;
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Unlike TryGetAppId, a nonzero status throws with the path and hex code; the caller must free
    /// the returned blob.
    /// </summary>
    private static nint GetAppId(string path)
    {
        var status = NativeMethods.FwpmGetAppIdFromFileName0(path, out var appId);
        if (status != 0)
        {
            throw new InvalidOperationException($"FwpmGetAppIdFromFileName0('{path}') failed: 0x{status:X8}");
        }

        return appId;
    }

    /// <summary>
    /// Packs a number directly, or a pointer as its address widened to ulong, into the
    /// pointer-sized value slot.
    /// </summary>
    private static FWPM_FILTER_CONDITION0 Cond(Guid fieldKey, uint matchType, uint valueType, ulong value) =>
        new()
        {
            fieldKey = fieldKey,
            matchType = matchType,
            conditionValue = new FWP_CONDITION_VALUE0 { type = valueType, value = (nuint)value }
        };

    /// <summary>
    /// Returns the raw status instead of throwing so AddPrimary and AddOptional choose their own
    /// handling. Each filter gets a new random key, so repeated engages never collide on filter
    /// keys.
    /// </summary>
    private static uint AddFilter(nint engine, Guid layer, string name, uint action, byte weight, FWPM_FILTER_CONDITION0[] conditions)
    {
        var filter = new FWPM_FILTER0
        {
            filterKey = Guid.NewGuid(),
            displayData = new FWPM_DISPLAY_DATA0 { name = name, description = name },
            layerKey = layer,
            subLayerKey = SubLayerGuid,
            weight = new FWP_VALUE0 { type = FWP_UINT8, value = weight }, // UINT8 explicit weight
            action = new FWPM_ACTION0 { type = action, filterType = Guid.Empty }
        };

        var conditionsPtr = IntPtr.Zero;
        try
        {
            // An empty list leaves the count zero and the pointer null, giving a filter that
            // matches everything on its layer.
            if (conditions.Length > 0)
            {
                // Conditions are copied one stride apart into a single unmanaged array; three
                // conditions take three strides.
                var stride = Marshal.SizeOf<FWPM_FILTER_CONDITION0>();
                conditionsPtr = Marshal.AllocHGlobal(stride * conditions.Length);
                for (int i = 0; i < conditions.Length; i++)
                {
                    Marshal.StructureToPtr(conditions[i], conditionsPtr + (i * stride), false);
                }

                filter.numFilterConditions = (uint)conditions.Length;
                filter.filterCondition = conditionsPtr;
            }

            // The filter id is discarded; the filters are reached again only through the sublayer
            // key or the session.
            return NativeMethods.FwpmFilterAdd0(engine, in filter, IntPtr.Zero, out _);
        }
        finally
        {
            // Freed once the add has returned, whether it succeeded or not.
            if (conditionsPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(conditionsPtr);
            }
        }
    }

    /// <summary>
    /// Turns any nonzero status into an InvalidOperationException naming the call and the code in
    /// eight hex digits.
    /// </summary>
    private static void Check(uint status, string operation)
    {
        if (status != 0)
        {
            throw new InvalidOperationException($"{operation} failed: 0x{status:X8}");
        }
    }

    private static async Task SaveMarkerAsync(CancellationToken cancellationToken)
    {
        AppPaths.EnsureDirectories();
        // The content is the UTC time in round-trip format; this class only writes and deletes the
        // file, never reads it.
        await File.WriteAllTextAsync(AppPaths.KillSwitchStatePath, DateTimeOffset.UtcNow.ToString("O"), cancellationToken).ConfigureAwait(false);
    }

    private static void DeleteMarker()
    {
        // The existence check makes deletion a no-op when no marker is present.
        if (File.Exists(AppPaths.KillSwitchStatePath))
        {
            File.Delete(AppPaths.KillSwitchStatePath);
        }
    }

    /// <summary>
    /// Passed straight to the native WFP and RPC calls, so each must equal its Windows SDK
    /// definition.
    /// </summary>
    private const uint RPC_C_AUTHN_WINNT = 10;
    private const uint FWPM_SESSION_FLAG_DYNAMIC = 0x00000001;
    private const uint FWP_ACTION_BLOCK = 0x00001001;
    private const uint FWP_ACTION_PERMIT = 0x00001002;
    private const uint FWP_UINT8 = 1;
    private const uint FWP_UINT16 = 2;
    private const uint FWP_BYTE_BLOB_TYPE = 12;
    private const uint FWP_V4_ADDR_MASK = 0x00000100;
    private const uint FWP_V6_ADDR_MASK = 0x00000101;
    private const uint FWP_MATCH_EQUAL = 0;

    /// <summary>
    /// IP protocol numbers compared against the IP protocol condition.
    /// </summary>
    private const uint IPPROTO_UDP = 17;
    private const uint IPPROTO_TCP = 6;

    /// <summary>
    /// These structs are passed to native code by reference, so field order and types must match
    /// the native layouts exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FWPM_DISPLAY_DATA0
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string name;
        [MarshalAs(UnmanagedType.LPWStr)] public string description;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FWPM_SESSION0
    {
        /// <summary>
        /// Left empty in both sessions built here; only the display name and flags are set.
        /// </summary>
        public Guid sessionKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public uint txnWaitTimeoutInMSec;
        public uint processId;
        public IntPtr sid;
        [MarshalAs(UnmanagedType.LPWStr)] public string username;
        [MarshalAs(UnmanagedType.Bool)] public bool kernelMode;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FWPM_SUBLAYER0
    {
        public Guid subLayerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public ushort flags;
        public IntPtr providerKey;
        public FWP_BYTE_BLOB providerData;
        public ushort weight;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FWP_BYTE_BLOB
    {
        public uint size;
        public IntPtr data;
    }

    /// <summary>
    /// The native value is a union; only the type tag and one pointer-sized slot are modelled, and
    /// every value used here fits that slot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FWP_VALUE0
    {
        public uint type;
        public nuint value;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FWPM_FILTER_CONDITION0
    {
        public Guid fieldKey;
        public uint matchType;
        public FWP_CONDITION_VALUE0 conditionValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FWP_CONDITION_VALUE0
    {
        public uint type;
        public nuint value;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FWPM_ACTION0
    {
        public uint type;
        public Guid filterType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FWPM_FILTER0
    {
        /// <summary>
        /// Fields after action are filled by the engine or left zero here.
        /// </summary>
        public Guid filterKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public IntPtr providerKey;
        public FWP_BYTE_BLOB providerData;
        public Guid layerKey;
        public Guid subLayerKey;
        public FWP_VALUE0 weight;
        public uint numFilterConditions;
        public IntPtr filterCondition;
        public FWPM_ACTION0 action;
        public ulong providerContextLow;
        public ulong providerContextHigh;
        public IntPtr reserved;
        public ulong filterId;
        public FWP_VALUE0 effectiveWeight;
    }

    /// <summary>
    /// Each call except FwpmFreeMemory0 returns a status in which zero means success.
    /// </summary>
    private static class NativeMethods
    {
        [DllImport("fwpuclnt.dll")]
        internal static extern uint FwpmEngineOpen0(
            [MarshalAs(UnmanagedType.LPWStr)] string? serverName,
            uint authnService,
            IntPtr authIdentity,
            in FWPM_SESSION0 session,
            out nint engineHandle);

        [DllImport("fwpuclnt.dll")]
        internal static extern uint FwpmEngineClose0(nint engineHandle);
        [DllImport("fwpuclnt.dll")]
        internal static extern uint FwpmTransactionBegin0(nint engineHandle, uint flags);

        [DllImport("fwpuclnt.dll")]
        internal static extern uint FwpmTransactionCommit0(nint engineHandle);

        [DllImport("fwpuclnt.dll")]
        internal static extern uint FwpmTransactionAbort0(nint engineHandle);
        [DllImport("fwpuclnt.dll")]
        internal static extern uint FwpmSubLayerAdd0(nint engineHandle, in FWPM_SUBLAYER0 subLayer, IntPtr sd);

        [DllImport("fwpuclnt.dll")]
        internal static extern uint FwpmFilterAdd0(nint engineHandle, in FWPM_FILTER0 filter, IntPtr sd, out ulong id);

        [DllImport("fwpuclnt.dll")]
        internal static extern uint FwpmSubLayerDeleteByKey0(nint engineHandle, in Guid key);
        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
        internal static extern uint FwpmGetAppIdFromFileName0([MarshalAs(UnmanagedType.LPWStr)] string fileName, out nint appId);
        /// <summary>
        /// Takes the pointer by reference; the native call frees the memory and clears the pointer.
        /// </summary>
        [DllImport("fwpuclnt.dll")]
        internal static extern void FwpmFreeMemory0(ref nint p);
    }
}
