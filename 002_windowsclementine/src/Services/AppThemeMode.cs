/*
 * Theme choices: follow the system setting, or force light or dark.
 */
namespace windows_clementine.Services;

public enum AppThemeMode
{
    System,
    Light,
    Dark
}
