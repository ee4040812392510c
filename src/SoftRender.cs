using System.Windows;
using System.Windows.Interop;

namespace SolriVan;

/// <summary>Switches a window's WPF composition to software rendering,
/// right away if its presentation source exists, otherwise once it is
/// initialised.</summary>
internal static class SoftRender
{
    public static void Use(Window w)
    {
        void Apply()
        {
            // Changes only this window's HwndSource. Other windows keep their mode.
            if (PresentationSource.FromVisual(w) is HwndSource hs && hs.CompositionTarget != null)
                hs.CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        }

        // With an existing source, SourceInitialized has already fired and would not run Apply.
        if (PresentationSource.FromVisual(w) != null)
            Apply();
        else
            w.SourceInitialized += (_, _) => Apply();
    }
}
