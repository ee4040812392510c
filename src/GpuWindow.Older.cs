using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace SolriVan;

/// <summary>
/// Window helpers for DWM composition and layered windows.
/// </summary>
public static class GpuWindow
{
    const uint LWA_ALPHA = 2;

    /// <summary>
    /// Turns off WPF's layered transparency and, once the hwnd exists, clears the
    /// composition background and extends the DWM frame over the whole client area.
    /// </summary>
    public static void Prepare(Window w)
    {
        // DWM composition replaces layered transparency, and AllowsTransparency can only be
        // changed before the window is shown.
        w.AllowsTransparency = false;
        w.SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            var hs = HwndSource.FromHwnd(h);
            // A transparent composition background lets the extended DWM frame show through the
            // client area.
            hs.CompositionTarget.BackgroundColor = System.Windows.Media.Colors.Transparent;
            // Margins of -1 tell DWM to cover the whole window, giving a sheet of glass.
            var m = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            DwmExtendFrameIntoClientArea(h, ref m);
        };
    }

    /// <summary>
    /// Gives a layered window a fully opaque constant alpha. Call it once Show has made the hwnd real.
    /// </summary>
    public static void AfterLayered(nint h)
    {
        // Constant alpha 255 with LWA_ALPHA leaves the window fully opaque while keeping it
        // layered.
        SetLayeredWindowAttributes(h, 0, 255, LWA_ALPHA);
    }

    [DllImport("dwmapi.dll", EntryPoint = "DwmExtendFrameIntoClientArea")] static extern int DwmExtendFrameIntoClientArea(nint h, ref Margins m);
    [DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes")] static extern bool SetLayeredWindowAttributes(nint h, uint key, byte alpha, uint flags);

    struct Margins { public int Left, Right, Top, Bottom; }
}
