using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace SolriVan;

// AllowsTransparency passes every present through the legacy GDI bridge and drags the
// whole desktop's redraws behind it, so windows turn it off and get their alpha from DWM
public static class GpuWindow
{
    /// <summary>
    /// Tells SetLayeredWindowAttributes to use the alpha argument and ignore the colour key.
    /// </summary>
    const uint LWA_ALPHA = 0x2;

    /// <summary>
    /// Field order must match MARGINS: left, right, top, bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Margins { public int Left, Right, Top, Bottom; }

    // DwmExtendFrameIntoClientArea is what gives a per-pixel-transparent, composited window an
    // alpha channel at all - without it, a window that has never painted alpha before is just
    // cleared to opaque black
    [DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(nint h, ref Margins m);
    [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(nint h, uint key, byte alpha, uint flags);

    /// <summary>
    /// Call before the window is shown. AllowsTransparency cannot change after that, and
    /// SourceInitialized must be hooked before the handle exists.
    /// </summary>
    public static void Prepare(Window w)
    {
        w.AllowsTransparency = false;
        w.SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(w).Handle;
            // Undrawn pixels clear to zero alpha instead of a colour.
            HwndSource.FromHwnd(h).CompositionTarget.BackgroundColor = Colors.Transparent;
            // AllowsTransparency is off (it routes present through GDI and wastes energy), so
            // the window is no longer DWM-composited and extends nothing by default. without
            // this, WPF clears the swap chain to opaque black - and since the only transparent
            // things drawn are the drawn rounded corners, black is what showed at each corner
            var m = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            // Margins of -1 on every side extend the frame over the whole client area. The result
            // is ignored.
            _ = DwmExtendFrameIntoClientArea(h, ref m);
        };
    }

    // one alpha for the whole layered window, clamped so it never vanishes entirely
    public static void AfterLayered(nint h, double opacity = 1.0)
    {
        // An opacity of 0.5 gives 128, and anything below 0.1 is held at 26.
        byte a8 = (byte)Math.Round(Math.Clamp(opacity, 0.1, 1.0) * 255);
        // Only takes effect on a window that is already layered.
        SetLayeredWindowAttributes(h, 0, a8, LWA_ALPHA);
    }
}
