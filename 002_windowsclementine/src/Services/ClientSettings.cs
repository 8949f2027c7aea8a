using System;
using System.Collections.Generic;
using windows_clementine.Models;

namespace windows_clementine.Services;

/// <summary>
/// Represents the ClientSettings component and contains its behavior and state.
/// </summary>
public sealed class ClientSettings
{
    /// <summary>
    /// Gets or sets the ManualSelectionSnapshot value.
    /// </summary>
    /// <value>The current ManualSelectionSnapshot value.</value>
    public ManualProfileSelectionSnapshot? ManualSelectionSnapshot
    {
        // Null when no manual selection has been stored.
        get;

        set;
    }

    /// <summary>
    /// Gets or sets the last subscription refresh UTC value.
    /// </summary>
    /// <value>The current last subscription refresh UTC value.</value>
    public DateTimeOffset? LastSubscriptionRefreshUtc
    {
        // Null until a refresh time has been stored.
        get;

        set;
    }

    /// <summary>
    /// Gets or sets the last-seen notification timestamp.
    /// </summary>
    public DateTimeOffset? LastSeenNotificationCreatedAtUtc
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the theme mode value.
    /// </summary>
    /// <value>The current theme mode value.</value>
    public AppThemeMode ThemeMode
    {
        // ThemeMode, Language, CloseBehavior, ConnectionMode and SplitTunnelMode have no
        // initializer, so a new instance holds each enum's zero value. KillSwitchMode alone starts
        // at Auto.
        get;

        set;
    }

    /// <summary>
    /// Gets or sets the language value.
    /// </summary>
    /// <value>The current language value.</value>
    public AppLanguage Language
    {
        get;

        set;
    }

    /// <summary>
    /// Gets or sets the close behavior value.
    /// </summary>
    /// <value>The current close behavior value.</value>
    public WindowCloseBehavior CloseBehavior
    {
        get;

        set;
    }

    /// <summary>
    /// Gets or sets the connection mode value.
    /// </summary>
    /// <value>The current connection mode value.</value>
    public ConnectionMode ConnectionMode
    {
        get;

        set;
    }

    /// <summary>
    /// Gets or sets the selected kill switch mode value.
    /// </summary>
    /// <value>The current kill switch mode value.</value>
    public KillSwitchMode KillSwitchMode { get; set; } = KillSwitchMode.Auto;

    /// <summary>
    /// Gets or sets the launch at startup value.
    /// </summary>
    /// <value>The current launch at startup value.</value>
    public bool LaunchAtStartup
    {
        // The startup, regional bypass and diagnostics switches start false. BypassRussianSites,
        // BlockAds and TrayHintNotificationsEnabled start true instead.
        get;

        set;
    }

    /// <summary>
    /// Gets or sets the connect on startup value.
    /// </summary>
    /// <value>The current connect on startup value.</value>
    public bool ConnectOnStartup
    {
        get;

        set;
    }

    /// <summary>
    /// Gets or sets whether to launch in silent (tray-only) mode when windows start is on.
    /// </summary>
    /// <value>The current silent startup value.</value>
    public bool SilentStartup
    {
        get;

        set;
    }

    /// <summary>
    /// Gets or sets the last selected profile link value.
    /// </summary>
    /// <value>The current last selected profile link value.</value>
    public string LastSelectedProfileOriginalLink
    {
        // Starts as an empty string, not null, as do LastSuccessfulProfileOriginalLink and
        // SelectedLocationKey.
        get;

        set;
    } = string.Empty;

    /// <summary>
    /// Gets or sets the last successful profile link value.
    /// </summary>
    /// <value>The current last successful profile link value.</value>
    public string LastSuccessfulProfileOriginalLink
    {
        get;

        set;
    } = string.Empty;

    /// <summary>
    /// Gets or sets the selected server location key (empty = auto: latency test then fastest).
    /// </summary>
    public string SelectedLocationKey
    {
        get;

        set;
    } = string.Empty;

    /// <summary>
    /// Preferred subscription variant fingerprint per server location so manual sidebar choices survive reboot.
    /// </summary>
    public Dictionary<string, string> PreferredVariantFingerprintsByLocationKey
    {
        // Lookups ignore case, so keys differing only in case share one entry. A dictionary
        // assigned through the setter keeps its own comparer instead. ProfileResolvedAddresses, by
        // contrast, compares its keys exactly.
        get;

        set;
    } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets or sets the split tunnel mode value.
    /// </summary>
    /// <value>The current split tunnel mode value.</value>
    public SplitTunnelMode SplitTunnelMode
    {
        get;

        set;
    }

    /// <summary>
    /// Gets or sets the bypass Iranian sites value.
    /// </summary>
    /// <value>The current bypass Iranian sites value.</value>
    public bool BypassIranianSites
    {
        get;

        set;
    }

    /// <summary>
    /// Gets or sets the bypass Chinese sites value.
    /// </summary>
    /// <value>The current bypass Chinese sites value.</value>
    public bool BypassChineseSites
    {
        get;

        set;
    }

    /// <summary>
    /// Gets or sets whether the user explicitly chose the regional toggles (vs. GeoIP auto-select).
    /// </summary>
    public bool RegionalBypassChosenByUser
    {
        // Starts false, so until it is set the regional toggles count as not chosen by the user.
        get;

        set;
    }

    /// <summary>
    /// Gets or sets the bypass Russian sites value.
    /// </summary>
    /// <value>The current bypass Russian sites value.</value>
    public bool BypassRussianSites { get; set; } = true;

    /// <summary>
    /// Gets or sets the block ads value.
    /// </summary>
    /// <value>The current block ads value.</value>
    public bool BlockAds { get; set; } = true;

    /// <summary>
    /// Gets or sets the diagnostics mode value.
    /// </summary>
    /// <value>The current diagnostics mode value.</value>
    public bool DiagnosticsMode
    {
        get;

        set;
    }

    /// <summary>
    /// True = Clementine tray hint notifications (similarity, kill switch) may show.
    /// </summary>
    public bool TrayHintNotificationsEnabled { get; set; } = true;

    /// <summary>
    /// Gets or sets the selected process paths for selected-app split tunneling.
    /// </summary>
    /// <value>The current split tunnel app paths value.</value>
    public List<string> SplitTunnelAppPaths { get; set; } = [];

    /// <summary>
    /// Cached hostname -> resolved-IP assignments per profile, so the engine pins
    /// each node to one IP per session instead of re-resolving on every restart
    /// (which presents as a different IP to the node for the same logical server
    /// and makes some nodes drop frequently). Keyed by profile data fingerprint.
    /// </summary>
    public Dictionary<string, string> ProfileResolvedAddresses { get; set; } = new(StringComparer.Ordinal);
}
