// STAND-IN for the Vortice.Direct2D1 package (Direct2D bindings), which no registry reachable here
// serves. It holds only the types, members and enums that src/D2DHud.cs calls, in the real
// namespace and with the real names, so the real package can replace this file unchanged.
// It renders nothing: every resource is a plain object and every drawing call is a no-op.
// D2DHud is only used when Settings.D2DHud is on (off by default), so the HUD itself draws with WPF.
using System.Numerics;
using Vortice.DCommon;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

/// <summary>
/// Gives the HUD code the Direct2D types it names: factories, devices, contexts, sinks and
/// geometries come from plain object creation. The only state they keep is a brush's color, a
/// bitmap's pixel size, and the context's target and transform, which starts as the identity
/// matrix.
/// </summary>
public enum FactoryType { SingleThreaded, MultiThreaded }
public enum DeviceContextOptions { None, EnableMultithreadedOptimizations }
[Flags] public enum BitmapOptions { None = 0, Target = 1, CannotDraw = 2, CpuRead = 4, GdiCompatible = 8 }
public enum BitmapInterpolationMode { NearestNeighbor, Linear }
public enum AntialiasMode { PerPrimitive, Aliased }
public enum LayerOptions1 { None, InitializeFromBackground, IgnoreAlpha }
public enum FillMode { Alternate, Winding }
public enum FigureBegin { Filled, Hollow }
public enum FigureEnd { Open, Closed }
public enum SweepDirection { CounterClockwise, Clockwise }
public enum ArcSize { Small, Large }

public struct BitmapProperties1
{
    public PixelFormat PixelFormat;
    public float DpiX, DpiY;
    public BitmapOptions BitmapOptions;
    public BitmapProperties1(PixelFormat pixelFormat, float dpiX, float dpiY, BitmapOptions bitmapOptions = BitmapOptions.None)
    { PixelFormat = pixelFormat; DpiX = dpiX; DpiY = dpiY; BitmapOptions = bitmapOptions; }
}

public struct LayerParameters1
{
    public RawRectF ContentBounds;
    public ID2D1Geometry? GeometricMask;
    public AntialiasMode MaskAntialiasMode;
    public Matrix3x2 MaskTransform;
    public float Opacity;
    public LayerOptions1 LayerOptions;
}

public struct BezierSegment { public Vector2 Point1, Point2, Point3; }
public struct QuadraticBezierSegment { public Vector2 Point1, Point2; }
public struct ArcSegment
{
    public Vector2 Point;
    public Size Size;
    public float RotationAngle;
    public SweepDirection SweepDirection;
    public ArcSize ArcSize;
}

/// <summary>Base of every stand-in resource; disposing it releases nothing.</summary>
public class ID2D1Resource : IDisposable
{
    public void Dispose() { }
}
public class ID2D1Image : ID2D1Resource { }
public class ID2D1Bitmap1 : ID2D1Image
{
    public SizeI PixelSize { get; init; }
}
public class ID2D1Brush : ID2D1Resource { }
public class ID2D1SolidColorBrush : ID2D1Brush
{
    public Color4 Color { get; set; }
}
public class ID2D1Layer : ID2D1Resource { }
public class ID2D1Geometry : ID2D1Resource { }

public class ID2D1GeometrySink : ID2D1Resource
{
    public void SetFillMode(FillMode fillMode) { }
    public void BeginFigure(Vector2 startPoint, FigureBegin figureBegin) { }
    public void AddLine(Vector2 point) { }
    public void AddBezier(BezierSegment bezier) { }
    public void AddQuadraticBezier(QuadraticBezierSegment bezier) { }
    public void AddArc(ArcSegment arc) { }
    public void EndFigure(FigureEnd figureEnd) { }
    public void Close() { }
}
public class ID2D1PathGeometry : ID2D1Geometry
{
    public ID2D1GeometrySink Open() => new();
}

public class ID2D1Factory1 : ID2D1Resource
{
    public ID2D1PathGeometry CreatePathGeometry() => new();
    public ID2D1Device CreateDevice(IDXGIDevice dxgiDevice) => new();
}
public class ID2D1Device : ID2D1Resource
{
    public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options) => new();
}

public class ID2D1DeviceContext : ID2D1Resource
{
    public ID2D1Image? Target { get; set; }
    public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;
    public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color) => new() { Color = color };
    /// <summary>
    /// Only the surface's width and height carry over, into PixelSize, and bitmapProperties is
    /// ignored; the real Direct2D call returns a bitmap bound to the surface that can be a target
    /// or be drawn.
    /// </summary>
    public ID2D1Bitmap1 CreateBitmapFromDxgiSurface(IDXGISurface surface, BitmapProperties1 bitmapProperties)
    {
        var d = surface.Description;
        return new() { PixelSize = new SizeI((int)d.Width, (int)d.Height) };
    }
    /// <summary>
    /// sourceData, pitch and bitmapProperties are ignored here, whereas Direct2D copies the given
    /// pixels into the new bitmap.
    /// </summary>
    public ID2D1Bitmap1 CreateBitmap(SizeI size, nint sourceData, uint pitch, BitmapProperties1 bitmapProperties) => new() { PixelSize = size };
    public void SetDpi(float dpiX, float dpiY) { }
    public void BeginDraw() { }
    public void Clear(Color4? clearColor) { }
    public void EndDraw() { }
    public void PushLayer(LayerParameters1 layerParameters, ID2D1Layer? layer) { }
    public void PopLayer() { }
    public void FillGeometry(ID2D1Geometry geometry, ID2D1Brush brush) { }
    public void DrawGeometry(ID2D1Geometry geometry, ID2D1Brush brush, float strokeWidth) { }
    public void DrawBitmap(ID2D1Bitmap1 bitmap, RawRectF destinationRectangle, float opacity, BitmapInterpolationMode interpolationMode) { }
}

public static class D2D1
{
    public static T D2D1CreateFactory<T>(FactoryType factoryType = FactoryType.SingleThreaded) where T : ID2D1Factory1, new() => new();
}
