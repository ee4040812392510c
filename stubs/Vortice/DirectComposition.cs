// STAND-IN for the Vortice.DirectComposition package (DirectComposition bindings), which no
// registry reachable here serves. Only the members src/D2DHud.cs calls, in the real namespace
// with the real names; the real package can replace this file unchanged. It composes nothing:
// binding a swap chain to a visual and committing are no-ops.
using SharpGen.Runtime;
using Vortice.DXGI;

namespace Vortice.DirectComposition;

public class IDCompositionVisual : IDisposable
{
    public void SetContent(ComObject? content) { }
    public void Dispose() { }
}
public class IDCompositionTarget : IDisposable
{
    public void SetRoot(IDCompositionVisual? visual) { }
    public void Dispose() { }
}
public class IDCompositionDevice : IDisposable
{
    public void Commit() { }
    public IDCompositionTarget CreateTargetForHwnd(nint hwnd, bool topmost) => new();
    public IDCompositionVisual CreateVisual() => new();
    public void Dispose() { }
}

public static class DComp
{
    public static T DCompositionCreateDevice<T>(IDXGIDevice dxgiDevice) where T : IDCompositionDevice, new() => new();
}
