/*
 * Converts the stored theme mode into a XAML ElementTheme and into a light-or-dark answer. When
 * the mode follows the system, it reads the user's Windows app theme from the registry.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.Win32;

namespace windows_clementine.Services;

/// <summary>Maps the chosen theme mode to the window and follows the Windows app theme.</summary>
public static class SystemThemeService
{
    private const string PersonalizeKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public static ElementTheme GetElementTheme(AppThemeMode mode)
    {
        return mode switch
        {
            AppThemeMode.Light => ElementTheme.Light,
            AppThemeMode.Dark => ElementTheme.Dark,
            _ => ElementTheme.Default
        };
    }

    public static bool UseLightTheme(AppThemeMode mode)
    {
        return mode switch
        {
            AppThemeMode.Light => true,
            AppThemeMode.Dark => false,
            _ => SystemUsesLightAppTheme()
        };
    }

    private static bool SystemUsesLightAppTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKeyPath);
            // Only an integer 0 means dark. A missing key or value, a value of another type, or
            // any read error counts as light.
            return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
        }
        catch (Exception)
        {
            return true;
        }
    }
}
