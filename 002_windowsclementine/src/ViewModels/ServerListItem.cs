/*
 * Backs one server location row in a WinUI server list. It holds the location's variant profiles,
 * the currently preferred one, and flags for selection, diagnostics, manual location mode and
 * active connection, and turns them into bindable text, brushes, opacities and visibilities.
 * Outside code drives it through the Set/Reset methods and the two writable properties. Each one
 * stores a state change and then raises PropertyChanged for every computed property that reads it,
 * since those getters have no backing field. Each variant also gets a ServerVariantListItem row,
 * and per-variant probe calls are forwarded to the row whose profile link matches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using windows_clementine.Models;

namespace windows_clementine.ViewModels;

public sealed class ServerListItem : INotifyPropertyChanged
{
    /// <summary>
    /// Brushes are static and shared by every row, so a state change only swaps which instance a
    /// getter returns.
    /// </summary>
    private static readonly Brush AvailableBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 16, 124, 65));
    private static readonly Brush UnavailableBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 196, 43, 28));
    private static readonly Brush TransparentBrush = new SolidColorBrush(ColorHelper.FromArgb(0, 0, 0, 0));
    private static readonly Brush ProbeUnknownBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 140, 140, 140));
    private static readonly Brush ProbePendingBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 232, 163, 47));
    private static readonly Brush ProbeHealthyBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 16, 163, 74));
    private static readonly Brush ProbeModerateBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 223, 152, 35));
    private static readonly Brush ProbeSlowBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 206, 78, 48));
    private static readonly Brush ProbeFailedBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 196, 43, 28));
    /// <summary>
    /// Placeholder texts used before any diagnostics arrive and after a reset.
    /// </summary>
    private const string UnknownAddressText = "IP: -";
    private const string UnknownProbeText = "Ping: -";

    /// <summary>
    /// Both lists are fixed at construction and kept in the same order; _variantRows wraps each
    /// profile for the expandable chooser.
    /// </summary>
    private readonly IReadOnlyList<VlessProfile> _variants;
    private readonly IReadOnlyList<ServerVariantListItem> _variantRows;
    private bool _diagnosticsEnabled;
    /// <summary>
    /// Set only through SetSelectionState. It changes the connection label, and it keeps the
    /// location row highlighted while the variant list is expanded.
    /// </summary>
    private bool _isAutomaticSelection;
    private bool _isManualLocationMode;
    private bool _isActiveConnection;
    private bool _isVariantsExpanded;
    private bool _isSelected;
    /// <summary>
    /// The preferred variant. Location key, name, country and protocol label all read from it, and
    /// only TrySetPreferredProfile replaces it.
    /// </summary>
    private VlessProfile _profile;
    private ServerAvailabilityState _availabilityState = ServerAvailabilityState.Unknown;
    private ProbeStatusState _probeStatusState = ProbeStatusState.Unknown;
    private readonly string? _groupTitle;
    private string _availabilityToolTip = string.Empty;
    /// <summary>
    /// Holds the already formatted "IP: ..." text, not the bare address.
    /// </summary>
    private string _resolvedAddressText = UnknownAddressText;
    private string _probeLatencyText = UnknownProbeText;

    public ServerListItem(
        IReadOnlyList<VlessProfile> variants,
        VlessProfile preferredProfile,
        bool diagnosticsEnabled,
        bool isManualLocationMode,
        string? resolvedAddress = null,
        string? groupTitle = null,
        string? sectionTitle = null)
    {
        _groupTitle = groupTitle;
        SectionTitle = sectionTitle;
        _variants = variants;
        // Every row starts unmarked; SetPreferredVariantSelection decides which one carries the
        // preferred mark.
        _variantRows = variants.Select(variant => new ServerVariantListItem(variant, false)).ToArray();
        _profile = preferredProfile;
        _diagnosticsEnabled = diagnosticsEnabled;
        _isManualLocationMode = isManualLocationMode;
        // Formats the optional address through the same path later updates use; no handler can be
        // attached yet, so the raised event reaches nobody.
        SetResolvedAddress(resolvedAddress);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public VlessProfile Profile => _profile;

    public string? SectionTitle { get; }

    public Visibility SectionVisibility => SectionTitle is null ? Visibility.Collapsed : Visibility.Visible;

    public IReadOnlyList<VlessProfile> Variants => _variants;

    public IReadOnlyList<ServerVariantListItem> VariantRows => _variantRows;

    public string LocationKey => _profile.EffectiveLocationKey;

    /// <summary>
    /// A non-blank group title wins over the profile's own name, so switching variants changes the
    /// shown name only when no group title was given.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(_groupTitle) ? _groupTitle : _profile.DisplayName;

    public string CountryCode => _profile.CountryCode;

    public string ConnectionType => BuildConnectionType();

    /// <summary>
    /// Shown only with diagnostics on, and then either for a single-variant location or for the
    /// selected row in manual location mode.
    /// </summary>
    public Visibility ConnectionTypeVisibility =>
        _diagnosticsEnabled && (IsSingleVariant || (_isManualLocationMode && _isSelected))
            ? Visibility.Visible
            : Visibility.Collapsed;

    public bool IsSingleVariant => _variants.Count == 1;

    public bool HasVariantChoices => _variants.Count > 1;

    public Visibility VariantChooserVisibility =>
        _diagnosticsEnabled && HasVariantChoices ? Visibility.Visible : Visibility.Collapsed;

    public string VariantChooserGlyph => IsVariantsExpanded ? "\uE70D" : "\uE76C";

    /// <summary>
    /// Writable from the view. Besides itself it raises the glyph, the list visibility and both
    /// opacities, because ShouldHighlightLocationRow reads this flag.
    /// </summary>
    public bool IsVariantsExpanded
    {
        get => _isVariantsExpanded;
        set
        {
            if (_isVariantsExpanded == value)
            {
                return;
            }

            _isVariantsExpanded = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(VariantChooserGlyph));
            OnPropertyChanged(nameof(VariantListVisibility));
            OnPropertyChanged(nameof(SelectionMarkerOpacity));
            OnPropertyChanged(nameof(SelectionOverlayOpacity));
        }
    }

    public Visibility VariantListVisibility =>
        _diagnosticsEnabled && HasVariantChoices && IsVariantsExpanded ? Visibility.Visible : Visibility.Collapsed;

    public string ResolvedAddressText
    {
        get
        {
            // For a profile with Gaming settings the stored resolved address is ignored, and the
            // VLESS host and the gaming outbound host are shown together.
            var gaming = _profile.Gaming;
            if (gaming is not null)
            {
                return $"VLESS: {_profile.Host} · HY2: {gaming.GameOutbound.Host}";
            }

            return _resolvedAddressText;
        }
        // Only the stored text is compared, so the event can fire while the getter still returns
        // the gaming text.
        private set
        {
            if (_resolvedAddressText == value)
            {
                return;
            }

            _resolvedAddressText = value;
            OnPropertyChanged();
        }
    }

    public string ProbeLatencyText
    {
        get
        {
            // Gaming profiles get a "VLESS · " prefix, e.g. "VLESS · Ping: 95 ms".
            return _profile.Gaming is null
                ? _probeLatencyText
                : $"VLESS · {_probeLatencyText}";
        }
        private set
        {
            if (_probeLatencyText == value)
            {
                return;
            }

            _probeLatencyText = value;
            OnPropertyChanged();
        }
    }

    public Visibility ProbeStatusVisibility =>
        _diagnosticsEnabled ? Visibility.Visible : Visibility.Collapsed;

    public Brush ProbeStatusBrush => _probeStatusState switch
    {
        ProbeStatusState.Pending => ProbePendingBrush,
        ProbeStatusState.Healthy => ProbeHealthyBrush,
        ProbeStatusState.Moderate => ProbeModerateBrush,
        ProbeStatusState.Slow => ProbeSlowBrush,
        ProbeStatusState.Failed => ProbeFailedBrush,
        _ => ProbeUnknownBrush
    };

    public Visibility DiagnosticsVisibility =>
        _diagnosticsEnabled ? Visibility.Visible : Visibility.Collapsed;

    public double DetailsRowSpacing =>
        _diagnosticsEnabled ? 8 : 0;

    /// <summary>
    /// Hidden for gaming profiles and until the first pending or result call. Checking shows the
    /// progress indicator, and a result shows the coloured dot.
    /// </summary>
    public Visibility AvailabilityVisibility =>
        _profile.Gaming is null && _availabilityState != ServerAvailabilityState.Unknown
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility AvailabilityProgressVisibility =>
        _availabilityState == ServerAvailabilityState.Checking ? Visibility.Visible : Visibility.Collapsed;

    public Visibility AvailabilityDotVisibility =>
        _availabilityState is ServerAvailabilityState.Available or ServerAvailabilityState.Unavailable
            ? Visibility.Visible
            : Visibility.Collapsed;

    public bool IsAvailabilityCheckPending => _availabilityState == ServerAvailabilityState.Checking;

    /// <summary>
    /// Unknown and Checking both map to transparent, so the dot has no colour while a check runs.
    /// </summary>
    public Brush AvailabilityBrush => _availabilityState switch
    {
        ServerAvailabilityState.Available => AvailableBrush,
        ServerAvailabilityState.Unavailable => UnavailableBrush,
        _ => TransparentBrush
    };

    public string AvailabilityToolTip
    {
        get => _availabilityToolTip;
        private set
        {
            if (_availabilityToolTip == value)
            {
                return;
            }

            _availabilityToolTip = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Changes only the selection flag; SetSelectionState is the path that also updates the
    /// automatic-selection flag.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ConnectionTypeVisibility));
            OnPropertyChanged(nameof(SelectionMarkerOpacity));
            OnPropertyChanged(nameof(SelectionOverlayOpacity));
        }
    }

    /// <summary>
    /// Both opacities share one rule, so the marker and the overlay always appear together.
    /// </summary>
    public double SelectionMarkerOpacity =>
        ShouldHighlightLocationRow ? 1 : 0;

    public double SelectionOverlayOpacity =>
        ShouldHighlightLocationRow ? 1 : 0;

    /// <summary>
    /// Updates both flags before raising any event, so handlers see a consistent pair. The
    /// opacities are raised whenever either flag changed, because both flags feed
    /// ShouldHighlightLocationRow. ConnectionType is raised only when the automatic flag changed,
    /// since BuildConnectionType reads that flag.
    /// </summary>
    public void SetSelectionState(bool isSelected, bool isAutomaticSelection)
    {
        var selectionChanged = _isSelected != isSelected;
        var automaticSelectionChanged = _isAutomaticSelection != isAutomaticSelection;
        if (!selectionChanged && !automaticSelectionChanged)
        {
            return;
        }

        _isSelected = isSelected;
        _isAutomaticSelection = isAutomaticSelection;

        if (selectionChanged)
        {
            OnPropertyChanged(nameof(IsSelected));
            OnPropertyChanged(nameof(ConnectionTypeVisibility));
        }

        OnPropertyChanged(nameof(SelectionMarkerOpacity));
        OnPropertyChanged(nameof(SelectionOverlayOpacity));

        if (automaticSelectionChanged)
        {
            OnPropertyChanged(nameof(ConnectionType));
        }
    }

    /// <summary>
    /// Accepts a profile only if its OriginalLink matches one of this location's variants by exact
    /// ordinal comparison; otherwise it returns false and changes nothing. An already current link
    /// returns true without events. On a switch the passed instance is stored, and every property
    /// read from _profile is raised.
    /// </summary>
    public bool TrySetPreferredProfile(VlessProfile profile)
    {
        var matchesVariant = _variants.Any(candidate => string.Equals(candidate.OriginalLink, profile.OriginalLink, StringComparison.Ordinal));
        if (!matchesVariant)
        {
            return false;
        }

        if (string.Equals(_profile.OriginalLink, profile.OriginalLink, StringComparison.Ordinal))
        {
            return true;
        }

        _profile = profile;
        OnPropertyChanged(nameof(Profile));
        OnPropertyChanged(nameof(LocationKey));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(CountryCode));
        OnPropertyChanged(nameof(ConnectionType));
        return true;
    }

    /// <summary>
    /// Marks the row whose link equals originalLink and clears all others; a null or blank link
    /// clears every row.
    /// </summary>
    public void SetPreferredVariantSelection(string? originalLink)
    {
        foreach (var row in _variantRows)
        {
            row.IsPreferred = !string.IsNullOrWhiteSpace(originalLink) &&
                              string.Equals(row.Profile.OriginalLink, originalLink, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Only ConnectionType depends on this flag, and only for automatic selection with several
    /// variants, where it appends the protocol name.
    /// </summary>
    public void SetActiveConnection(bool isActive)
    {
        if (_isActiveConnection == isActive)
        {
            return;
        }

        _isActiveConnection = isActive;
        OnPropertyChanged(nameof(ConnectionType));
    }

    public void SetManualLocationMode(bool isManualMode)
    {
        if (_isManualLocationMode == isManualMode)
        {
            return;
        }

        _isManualLocationMode = isManualMode;
        OnPropertyChanged(nameof(ConnectionTypeVisibility));
        OnPropertyChanged(nameof(ConnectionType));
    }

    /// <summary>
    /// Raises every property whose getter reads _diagnosticsEnabled, including the opacities
    /// through ShouldHighlightLocationRow.
    /// </summary>
    public void SetDiagnosticsEnabled(bool isEnabled)
    {
        if (_diagnosticsEnabled == isEnabled)
        {
            return;
        }

        _diagnosticsEnabled = isEnabled;
        OnPropertyChanged(nameof(DiagnosticsVisibility));
        OnPropertyChanged(nameof(DetailsRowSpacing));
        OnPropertyChanged(nameof(ConnectionTypeVisibility));
        OnPropertyChanged(nameof(VariantChooserVisibility));
        OnPropertyChanged(nameof(VariantListVisibility));
        OnPropertyChanged(nameof(ProbeStatusVisibility));
        OnPropertyChanged(nameof(SelectionMarkerOpacity));
        OnPropertyChanged(nameof(SelectionOverlayOpacity));
    }

    /// <summary>
    /// Sets the interim texts and the pending brush for the location's own probe;
    /// SetVariantDiagnosticsPending handles the variant rows separately.
    /// </summary>
    public void SetDiagnosticsPending()
    {
        ResolvedAddressText = "IP: resolving...";
        ProbeLatencyText = "Ping: checking...";
        SetProbeStatusState(ProbeStatusState.Pending);
    }

    public void SetVariantDiagnosticsPending()
    {
        foreach (var row in _variantRows)
        {
            row.SetProbePending();
        }
    }

    /// <summary>
    /// Moves to Checking, which shows the progress indicator and hides the dot.
    /// </summary>
    public void SetAvailabilityPending(string tooltip)
    {
        AvailabilityToolTip = tooltip;
        SetAvailabilityState(ServerAvailabilityState.Checking);
    }

    /// <summary>
    /// Available and Unavailable both show the dot, coloured by AvailabilityBrush.
    /// </summary>
    public void SetAvailabilityResult(bool isAvailable, string tooltip)
    {
        AvailabilityToolTip = tooltip;
        SetAvailabilityState(isAvailable
            ? ServerAvailabilityState.Available
            : ServerAvailabilityState.Unavailable);
    }

    /// <summary>
    /// Clears the tooltip and returns to Unknown, which collapses the whole availability area.
    /// </summary>
    public void ResetAvailability()
    {
        AvailabilityToolTip = string.Empty;
        SetAvailabilityState(ServerAvailabilityState.Unknown);
    }

    /// <summary>
    /// Null or whitespace yields the "IP: -" placeholder; any other value is shown after an "IP: "
    /// prefix.
    /// </summary>
    public void SetResolvedAddress(string? resolvedAddress)
    {
        ResolvedAddressText = string.IsNullOrWhiteSpace(resolvedAddress)
            ? UnknownAddressText
            : $"IP: {resolvedAddress}";
    }

    /// <summary>
    /// A latency wins over an error: the milliseconds are rounded to a whole number, e.g. 123.6 ms
    /// gives "Ping: 124 ms". Without a latency the shortened error is shown, or "failed" when the
    /// error is blank. The brush state comes from ResolveProbeStatusState with the same inputs.
    /// </summary>
    public void SetDiagnosticsResult(string? resolvedAddress, TimeSpan? latency, string? error)
    {
        ResolvedAddressText = string.IsNullOrWhiteSpace(resolvedAddress)
            ? UnknownAddressText
            : $"IP: {resolvedAddress}";
        ProbeLatencyText = latency is TimeSpan value
            ? $"Ping: {value.TotalMilliseconds:0} ms"
            : $"Ping: {TrimError(error)}";
        SetProbeStatusState(ResolveProbeStatusState(latency, error));
    }

    /// <summary>
    /// Finds the variant row by exact ordinal link match; a link that matches no row is dropped
    /// without any change.
    /// </summary>
    public void SetVariantDiagnosticsResult(string? originalLink, TimeSpan? latency, string? error)
    {
        var row = _variantRows.FirstOrDefault(candidate =>
            string.Equals(candidate.Profile.OriginalLink, originalLink, StringComparison.Ordinal));

        row?.SetProbeResult(latency, error);
    }

    /// <summary>
    /// Restores the placeholders shown before any diagnostics, together with the unknown brush.
    /// </summary>
    public void ResetDiagnosticsResult()
    {
        ResolvedAddressText = UnknownAddressText;
        ProbeLatencyText = UnknownProbeText;
        SetProbeStatusState(ProbeStatusState.Unknown);
    }

    public void ResetVariantDiagnosticsResult()
    {
        foreach (var row in _variantRows)
        {
            row.ResetProbeResult();
        }
    }

    /// <summary>
    /// Picks the label in this order: fixed text for gaming profiles, then the localized automatic
    /// label when automatic selection spans more than one variant, else the protocol name. An
    /// active automatic connection appends the protocol, giving "&lt;auto label&gt; · VLESS TCP
    /// NONE".
    /// </summary>
    private string BuildConnectionType()
    {
        if (_profile.Gaming is not null)
        {
            return "VLESS REALITY + Hysteria2";
        }

        if (_isAutomaticSelection && _variants.Count > 1)
        {
            var autoLabel = windows_clementine.Services.LocalizationService.Current["VariantAutoProtocolLabel"];
            return _isActiveConnection ? $"{autoLabel} · {BuildProtocolName()}" : autoLabel;
        }

        return BuildProtocolName();
    }

    /// <summary>
    /// Builds an upper-case "protocol network security" label. For example, protocol "vless" with a
    /// network that normalizes to "raw" and blank security gives "VLESS TCP NONE". A Hysteria2
    /// profile with blank security gives "HYSTERIA2 UDP TLS".
    /// </summary>
    private string BuildProtocolName()
    {
        if (_profile.IsHysteria2)
        {
            var securityHy = string.IsNullOrWhiteSpace(_profile.Security) ? "tls" : _profile.Security;
            return $"hysteria2 udp {securityHy}".ToUpperInvariant();
        }

        var network = VlessProfile.NormalizeTransportNetwork(_profile.NetworkType);
        var networkLabel = network.Equals("raw", StringComparison.OrdinalIgnoreCase) ? "tcp" : network;
        var security = string.IsNullOrWhiteSpace(_profile.Security) ? "none" : _profile.Security;
        return $"{_profile.Protocol} {networkLabel} {security}".ToUpperInvariant();
    }

    /// <summary>
    /// A selected location row stays highlighted except while its expanded variant list is under
    /// manual choice. Example: selected, diagnostics on, three variants, expanded and not automatic
    /// gives opacity 0. The same row with automatic selection gives 1.
    /// </summary>
    private bool ShouldHighlightLocationRow =>
        IsSelected && (!_diagnosticsEnabled || !HasVariantChoices || !IsVariantsExpanded || _isAutomaticSelection);

    /// <summary>
    /// Caps the error at 64 characters: a 100-character message keeps its first 61 characters plus
    /// "...", making exactly 64.
    /// </summary>
    private static string TrimError(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return "failed";
        }

        return error.Length <= 64 ? error : error[..61] + "...";
    }

    private enum ServerAvailabilityState
    {
        Unknown,
        Checking,
        Available,
        Unavailable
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
    /// Any latency decides the state regardless of error: 180 ms or less is Healthy, up to 300 ms
    /// is Moderate and anything above is Slow, e.g. 250 ms is Moderate. With no latency, a
    /// non-blank error means Failed and a blank one means Unknown.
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
    /// Only the brush depends on this state, so it is the single event raised.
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

    /// <summary>
    /// Raises each property derived from the availability state.
    /// </summary>
    private void SetAvailabilityState(ServerAvailabilityState state)
    {
        if (_availabilityState == state)
        {
            return;
        }

        _availabilityState = state;
        OnPropertyChanged(nameof(AvailabilityVisibility));
        OnPropertyChanged(nameof(AvailabilityProgressVisibility));
        OnPropertyChanged(nameof(AvailabilityDotVisibility));
        OnPropertyChanged(nameof(IsAvailabilityCheckPending));
        OnPropertyChanged(nameof(AvailabilityBrush));
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
