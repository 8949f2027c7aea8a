/*
 * Holds the small private data types nested in MainWindow. Most are immutable records that pair a
 * value with display text or carry results between steps. SplitTunnelAppItem is the mutable
 * exception: it raises PropertyChanged when its display name or icon is set, so bound rows refresh
 * after late changes. RunningProcessApp adds a search filter over a process's name and path.
 */
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using QRCoder;
using DrawingIcon = global::System.Drawing.Icon;
using SelectionChangedEventArgs = Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs;
using WinRtPoint = Windows.Foundation.Point;
using WinRtSize = Windows.Foundation.Size;
using WinRtRect = Windows.Foundation.Rect;
using DataPackage = Windows.ApplicationModel.DataTransfer.DataPackage;
using Launcher = Windows.System.Launcher;
using windows_clementine.Models;
using windows_clementine.Services;
using WinRtClipboard = Windows.ApplicationModel.DataTransfer.Clipboard;

namespace windows_clementine;

public sealed partial class MainWindow
{
    /// <summary>
    /// Each option record pairs a setting value with the label text shown for it.
    /// </summary>
    private sealed record CloseBehaviorOption(WindowCloseBehavior Behavior, string Label);
    private sealed record SplitTunnelModeOption(SplitTunnelMode Mode, string Label);
    private sealed record KillSwitchModeOption(KillSwitchMode Mode, string Label);
    /// <summary>
    /// One option sets all three bypass flags together, so a single choice stands for a
    /// combination.
    /// </summary>
    private sealed record RegionalBypassOption(bool BypassRussianSites, bool BypassIranianSites, bool BypassChineseSites, string Label);
    private sealed record RegionAccountOption(string Region, string Label);

    /// <summary>
    /// The size is kept in its own field next to the raw bytes and MIME type.
    /// </summary>
    private sealed record PendingSupportAttachment(
        string FileName,
        string MimeType,
        long SizeBytes,
        byte[] Bytes);

    [WinRT.GeneratedBindableCustomProperty]
    private sealed partial class SplitTunnelAppItem : System.ComponentModel.INotifyPropertyChanged {
        private ImageSource? _icon;
        private string _displayName;

        /// <summary>
        /// The display name starts as the base name that SplitTunnelNaming derives from the path;
        /// only DisplayName and Icon can change later.
        /// </summary>
        public SplitTunnelAppItem(string path)
        {
            Path = path;
            BaseName = SplitTunnelNaming.GetBaseName(path);
            _displayName = BaseName;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public string Path { get; }

        public string BaseName { get; }

        public string DisplayName
        {
            get => _displayName;
            set
            {
                _displayName = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DisplayName)));
            }
        }

        /// <summary>Loaded after the row is shown; the change notice lets the late icon appear.</summary>
        public ImageSource? Icon
        {
            get => _icon;
            set
            {
                _icon = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Icon)));
            }
        }
    }

    private sealed record RunningProcessApp(
        string DisplayName,
        string ExecutablePath,
        ImageSource? Icon = null)
    {
        /// <summary>
        /// Joins the display name, full path and bare file name, so "C:\Apps\tool.exe" also matches
        /// the query "tool".
        /// </summary>
        private string SearchText => $"{DisplayName} {ExecutablePath} {Path.GetFileNameWithoutExtension(ExecutablePath)}";

        public bool Matches(string? query)
        {
            // A null, empty or whitespace query matches every process; otherwise it is a
            // case-insensitive substring test under the current culture.
            return string.IsNullOrWhiteSpace(query)
                || SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    private sealed record ProfileResolvedAddress(
        string ProfileId,
        string Address);
    /// <summary>
    /// Pairs an optional target profile with a flag for staying on the current server.
    /// </summary>
    private sealed record AutoFailoverSweepSelection(
        VlessProfile? TargetProfile,
        bool KeepCurrentServer);
}
