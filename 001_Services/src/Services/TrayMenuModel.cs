/*
 * Immutable records describe what a tray icon menu shows: its texts, its enabled flags, and a list
 * of servers, each server carrying its own selectable variants.
 */
using System.Collections.Generic;

namespace windows_clementine.Services;

public sealed record TrayServerVariant(string Id, string Label, bool IsSelected);

public sealed record TrayServerItem(
    string Id,
    string DisplayName,
    string CountryCode,
    bool IsSelected,
    IReadOnlyList<TrayServerVariant> Variants);

/// <summary>
/// Bundles every label, flag and server entry of the tray into one value.
/// </summary>
public sealed record TrayIconSnapshot(
    string StatusText,
    string ModeText,
    string ActionText,
    string ServersText,
    string AutoActionText,
    string ManualActionText,
    string ShowText,
    string ExitText,
    string BalloonTitle,
    string BalloonText,
    string ServerAutoVariantText,
    bool IsBusy,
    bool CanAutoAction,
    bool CanManualAction,
    bool CanDisconnect,
    bool IsConnected,
    IReadOnlyList<TrayServerItem> Servers);
