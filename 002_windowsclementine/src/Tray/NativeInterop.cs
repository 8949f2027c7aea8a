/*
 * Declares P/Invoke bindings into user32 for showing, focusing, querying, repositioning, redrawing
 * and subclassing windows. Each binding uses default marshalling, so callers pass raw window
 * handles and read the Win32 return values themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace Clementine.Tray;

/// <summary>The user32 window calls the main window and the tray use.</summary>
internal static class NativeInterop
{
    /// <summary>
    /// The nCmdShow value passed to ShowWindow to show a window.
    /// </summary>
    public const int SW_SHOW = 5;

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(IntPtr hWnd);

    /// <summary>
    /// Binds to the wide, pointer-sized export; it returns the previous value, which a caller
    /// swapping a window procedure can later hand to CallWindowProc.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    public static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr newLong);

    [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
    public static extern IntPtr CallWindowProc(IntPtr previousWndProc, IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    public static extern bool RedrawWindow(IntPtr hWnd, IntPtr updateRect, IntPtr updateRegion, uint flags);
}
