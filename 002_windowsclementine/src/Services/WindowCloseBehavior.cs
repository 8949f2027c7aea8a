/*
 * Window close choices: Smart, minimize to tray, or exit; Smart is default.
 */
namespace windows_clementine.Services;

public enum WindowCloseBehavior
{
    Smart,
    MinimizeToTray,
    ExitApplication
}
