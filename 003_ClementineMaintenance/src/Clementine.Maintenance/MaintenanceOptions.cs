/*
 * Holds the chosen maintenance action with its install folder and switches, plus
 * message-and-percent records for reporting install and uninstall progress.
 */
namespace Clementine.Maintenance;

public enum MaintenanceAction
{
    Install,
    Update,
    Uninstall,
}

public sealed record MaintenanceOptions(
    MaintenanceAction Action,
    string InstallDirectory,
    string? SetupPath,
    bool DesktopShortcut,
    bool RemoveAppData,
    bool LaunchAfterInstall);

public sealed record InstallProgress(string Message, int Percent);

public sealed record UninstallProgress(string Message, int Percent);
