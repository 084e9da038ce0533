/*
 * Switches a window's native title bar between dark and light through the DWM immersive dark mode
 * attribute. Apply works on one window's handle. ApplyFromTheme and ApplyToAll first resolve an
 * AppTheme through ThemeService and treat only a resolved Dark as dark.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Odak.Configuration;
using Odak.Models;

namespace Odak.UI;

public static class TitleBarHelper
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    public static void Apply(Window window, bool dark)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Before SourceInitialized a window has no handle, so the call does nothing; callers must
        // apply at or after that event.
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        var value = dark ? 1 : 0;
        // A non-zero HRESULT from attribute 20 triggers a retry with attribute 19. The second
        // call's result is ignored.
        if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int)) != 0)
        {
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref value, sizeof(int));
        }
    }

    public static void ApplyFromTheme(Window window, AppTheme theme)
    {
        var resolved = ThemeService.Resolve(theme);
        Apply(window, resolved == AppTheme.Dark);
    }

    public static void ApplyToAll(AppTheme theme)
    {
        var resolved = ThemeService.Resolve(theme);
        // Windows without a handle yet are skipped by Apply, so they keep their default title bar.
        foreach (Window window in Application.Current.Windows)
        {
            Apply(window, resolved == AppTheme.Dark);
        }
    }
}
