/*
 * Backs one variant row inside a location's expandable chooser: it shows the variant's protocol
 * label, a latency text with a coloured status brush, and a preferred marker. The owning location
 * row creates it, sets IsPreferred and forwards probe pending, result and reset calls. Each update
 * raises PropertyChanged for the computed properties that read the changed field. Latency texts
 * and thresholds follow the same rules as the location row, but errors are cut shorter.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using windows_clementine.Models;

namespace windows_clementine.ViewModels;

public sealed class ServerVariantListItem : INotifyPropertyChanged
{
    private static readonly Brush ProbeUnknownBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 140, 140, 140));
    private static readonly Brush ProbePendingBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 232, 163, 47));
    private static readonly Brush ProbeHealthyBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 16, 163, 74));
    private static readonly Brush ProbeModerateBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 223, 152, 35));
    private static readonly Brush ProbeSlowBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 206, 78, 48));
    private static readonly Brush ProbeFailedBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 196, 43, 28));
    /// <summary>
    /// Changed only through IsPreferred; it drives the marker, the overlay, the marker text and the
    /// font weight.
    /// </summary>
    private bool _isPreferred;
    private ProbeStatusState _probeStatusState = ProbeStatusState.Unknown;
    private string _probeText = "Ping: -";

    public ServerVariantListItem(VlessProfile profile, bool isPreferred)
    {
        Profile = profile;
        _isPreferred = isPreferred;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public VlessProfile Profile { get; }

    public string DisplayText => BuildDisplayText(Profile);

    /// <summary>
    /// Also raises both visibility properties, since they are computed from this text. Every text
    /// this class sets starts with "Ping: ", so the probe stays visible.
    /// </summary>
    public string ProbeText
    {
        get => _probeText;
        private set
        {
            if (_probeText == value)
            {
                return;
            }

            _probeText = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ProbeVisibility));
            OnPropertyChanged(nameof(ProbeStatusVisibility));
        }
    }

    public Visibility ProbeVisibility =>
        string.IsNullOrWhiteSpace(_probeText) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ProbeStatusVisibility => ProbeVisibility;

    public Brush ProbeStatusBrush => _probeStatusState switch
    {
        ProbeStatusState.Pending => ProbePendingBrush,
        ProbeStatusState.Healthy => ProbeHealthyBrush,
        ProbeStatusState.Moderate => ProbeModerateBrush,
        ProbeStatusState.Slow => ProbeSlowBrush,
        ProbeStatusState.Failed => ProbeFailedBrush,
        _ => ProbeUnknownBrush
    };

    public bool IsPreferred
    {
        get => _isPreferred;
        set
        {
            if (_isPreferred == value)
            {
                return;
            }

            _isPreferred = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectionMarkerOpacity));
            OnPropertyChanged(nameof(SelectionOverlayOpacity));
            OnPropertyChanged(nameof(MarkerText));
            OnPropertyChanged(nameof(FontWeight));
        }
    }

    /// <summary>
    /// Marker and overlay share one rule, so they appear together for the preferred variant.
    /// </summary>
    public double SelectionMarkerOpacity => IsPreferred ? 1 : 0;

    public double SelectionOverlayOpacity => IsPreferred ? 1 : 0;

    public string MarkerText => IsPreferred ? "✓" : "•";

    /// <summary>
    /// Weight 600 for the preferred variant and 400 otherwise, so the chosen row reads heavier.
    /// </summary>
    public Windows.UI.Text.FontWeight FontWeight => IsPreferred
        ? new Windows.UI.Text.FontWeight { Weight = 600 }
        : new Windows.UI.Text.FontWeight { Weight = 400 };

    public void SetProbePending()
    {
        ProbeText = "Ping: checking...";
        SetProbeStatusState(ProbeStatusState.Pending);
    }

    /// <summary>
    /// A latency is shown rounded to whole milliseconds, e.g. 87.4 ms gives "Ping: 87 ms". Without
    /// one, the shortened error or "failed" is shown. The brush uses 180 and 300 ms as the upper
    /// limits for Healthy and Moderate.
    /// </summary>
    public void SetProbeResult(TimeSpan? latency, string? error)
    {
        ProbeText = latency is TimeSpan value
            ? $"Ping: {value.TotalMilliseconds:0} ms"
            : $"Ping: {TrimError(error)}";
        SetProbeStatusState(ResolveProbeStatusState(latency, error));
    }

    public void ResetProbeResult()
    {
        ProbeText = "Ping: -";
        SetProbeStatusState(ProbeStatusState.Unknown);
    }

    /// <summary>
    /// Builds an upper-cased "protocol network security" label and then appends the route hint with
    /// its case unchanged. Example: a Hysteria2 profile with security "tls" and route hint "via
    /// relay" gives "HYSTERIA2 UDP TLS • via relay". A network that normalizes to "raw" is labelled
    /// tcp, and blank security becomes "NONE".
    /// </summary>
    private static string BuildDisplayText(VlessProfile profile)
    {
        var normalizedNetwork = VlessProfile.NormalizeTransportNetwork(profile.NetworkType);
        var network = profile.IsHysteria2
            ? "udp"
            : (normalizedNetwork.Equals("raw", StringComparison.OrdinalIgnoreCase) ? "tcp" : normalizedNetwork);
        var security = string.IsNullOrWhiteSpace(profile.Security) ? "none" : profile.Security;
        var protocolLabel = profile.IsHysteria2 ? "hysteria2" : profile.Protocol;
        var suffix = $"{network} {security}";
        var compactDisplay = $"{protocolLabel} {suffix}".ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(profile.RouteHint))
        {
            compactDisplay += " • " + profile.RouteHint;
        }

        return compactDisplay;
    }

    /// <summary>
    /// Caps errors at 48 characters, shorter than the location row: a 60-character message keeps 45
    /// characters plus "...", 48 in all.
    /// </summary>
    private static string TrimError(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return "failed";
        }

        return error.Length <= 48 ? error : error[..45] + "...";
    }

    private enum ProbeStatusState
    {
        Unknown,
        Pending,
        Healthy,
        Moderate,
        Slow,
        Failed
    }

    /// <summary>
    /// Any latency makes the error irrelevant; no latency with a blank error leaves the state
    /// Unknown.
    /// </summary>
    private static ProbeStatusState ResolveProbeStatusState(TimeSpan? latency, string? error)
    {
        if (latency is TimeSpan value)
        {
            return value.TotalMilliseconds switch
            {
                <= 180 => ProbeStatusState.Healthy,
                <= 300 => ProbeStatusState.Moderate,
                _ => ProbeStatusState.Slow
            };
        }

        return string.IsNullOrWhiteSpace(error)
            ? ProbeStatusState.Unknown
            : ProbeStatusState.Failed;
    }

    /// <summary>
    /// Skips the event when the state is unchanged; only the brush reads this state.
    /// </summary>
    private void SetProbeStatusState(ProbeStatusState state)
    {
        if (_probeStatusState == state)
        {
            return;
        }

        _probeStatusState = state;
        OnPropertyChanged(nameof(ProbeStatusBrush));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
