/*
 * Applies the chosen light or dark theme to the window content and to the system title bar.
 * ApplyRequestedTheme sets the root layout's theme from the theme setting and then recolors the
 * title bar, while ApplyWindowThemeSafely recolors only the title bar. Both do nothing once
 * shutdown has started and log an exception instead of letting it escape. ApplyWindowTheme takes
 * its palette from UseLightWindowChrome, which goes by the root layout's resolved theme and asks
 * SystemThemeService only when that is neither Light nor Dark.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.UI;
using WinRT.Interop;
using windows_clementine.Services;

namespace windows_clementine;

public sealed partial class MainWindow
{
    private void ApplyRequestedTheme()
    {
        if (_shutdownStarted)
        {
            return;
        }

        try
        {
            // The element theme is set first, since the title bar colors are chosen from the root
            // layout's resulting theme.
            RootLayout.RequestedTheme = SystemThemeService.GetElementTheme(_settings.ThemeMode);
            ApplyWindowTheme();
        }
        catch (Exception exception)
        {
            AppendLog($"Theme refresh skipped: {exception.Message}");
        }
    }

    private void ApplyWindowThemeSafely(string reason)
    {
        if (_shutdownStarted)
        {
            return;
        }

        try
        {
            ApplyWindowTheme();
        }
        catch (Exception exception)
        {
            AppendLog($"Window theme refresh skipped after {reason}: {exception.Message}");
        }
    }

    private void ApplyWindowTheme()
    {
        // Without title bar customization support the colors are left to the system.
        if (!AppWindowTitleBar.IsCustomizationSupported())
        {
            return;
        }

        var useLightChrome = UseLightWindowChrome();
        var foreground = useLightChrome
            ? ColorHelper.FromArgb(255, 26, 26, 26)
            : ColorHelper.FromArgb(255, 255, 255, 255);
        var inactiveForeground = useLightChrome
            ? ColorHelper.FromArgb(255, 100, 100, 100)
            : ColorHelper.FromArgb(255, 190, 198, 214);
        var buttonBackground = Colors.Transparent;
        // Hover and pressed fills are faint overlays: alpha 24 and 36 of 255 black on light
        // chrome, 28 and 42 white on dark, so pressed reads slightly stronger than hover.
        var hoverBackground = useLightChrome
            ? ColorHelper.FromArgb(24, 0, 0, 0)
            : ColorHelper.FromArgb(28, 255, 255, 255);
        var pressedBackground = useLightChrome
            ? ColorHelper.FromArgb(36, 0, 0, 0)
            : ColorHelper.FromArgb(42, 255, 255, 255);

        _appWindow.TitleBar.PreferredTheme = useLightChrome ? TitleBarTheme.Light : TitleBarTheme.Dark;
        // A null background leaves the title bar background at the system default.
        _appWindow.TitleBar.BackgroundColor = null;
        _appWindow.TitleBar.ForegroundColor = foreground;
        _appWindow.TitleBar.InactiveBackgroundColor = null;
        _appWindow.TitleBar.InactiveForegroundColor = inactiveForeground;
        _appWindow.TitleBar.ButtonBackgroundColor = buttonBackground;
        _appWindow.TitleBar.ButtonForegroundColor = foreground;
        _appWindow.TitleBar.ButtonHoverBackgroundColor = hoverBackground;
        _appWindow.TitleBar.ButtonHoverForegroundColor = foreground;
        _appWindow.TitleBar.ButtonPressedBackgroundColor = pressedBackground;
        _appWindow.TitleBar.ButtonPressedForegroundColor = foreground;
        _appWindow.TitleBar.ButtonInactiveBackgroundColor = buttonBackground;
        _appWindow.TitleBar.ButtonInactiveForegroundColor = inactiveForeground;
        RefreshWindowChrome();
    }

    private bool UseLightWindowChrome()
    {
        if (RootLayout.ActualTheme == ElementTheme.Light)
        {
            return true;
        }

        if (RootLayout.ActualTheme == ElementTheme.Dark)
        {
            return false;
        }

        return SystemThemeService.UseLightTheme(_settings.ThemeMode);
    }
}
