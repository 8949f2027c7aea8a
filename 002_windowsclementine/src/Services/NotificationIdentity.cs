/*
 * Sets the process's explicit AppUserModelID, then writes that ID's display name and icon under
 * the current user's AppUserModelId registry key, so toasts show with them. Neither step throws:
 * each failure is queued as a message. DrainFailures hands the queued messages over once and
 * empties the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace windows_clementine.Services;

/// <summary>
/// Gives the unpackaged process the identity its toasts are shown under: the explicit
/// AppUserModelID plus its per-user registration (display name and icon).
/// </summary>
public static class NotificationIdentity
{
    public const string AppUserModelId = "Clementine.VPN";

    private static readonly ConcurrentQueue<string> Failures = new();

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    public static void Apply(string displayName)
    {
        try
        {
            // The call returns an HRESULT, and ThrowExceptionForHR turns a failure code into an
            // exception, so it lands in the same catch as other errors.
            Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID(AppUserModelId));
        }
        catch (Exception exception)
        {
            Failures.Enqueue($"Notification identity could not be set: {exception.Message}");
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\AppUserModelId\{AppUserModelId}");
            key.SetValue("DisplayName", displayName);
            key.SetValue("IconUri", AppPaths.AppIconPath);
        }
        catch (Exception exception)
        {
            Failures.Enqueue($"Notification identity could not be registered: {exception.Message}");
        }
    }

    public static IEnumerable<string> DrainFailures()
    {
        var failures = new List<string>();
        while (Failures.TryDequeue(out var failure))
        {
            failures.Add(failure);
        }

        return failures;
    }
}
