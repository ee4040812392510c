using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace SolriVan;

/// <summary>A dino shown turnable in 3D from an embedded glb body, lit by an
/// ambient and three directional lights. Dragging turns it; left alone it turns
/// itself.</summary>
public sealed class DinoModelView : Grid
{
    /// <summary>
    /// Loaded bodies by model name, shared by every view; a failed load is cached as null too, so a
    /// broken model is read only once.
    /// </summary>
    private static readonly Dictionary<string, MeshGeometry3D> Cache = new();
    /// <summary>
    /// Snapshot of the embedded resource names taken once, so choosing a model never opens a
    /// stream.
    /// </summary>
    private static readonly HashSet<string> Embedded = new(
        Assembly.GetExecutingAssembly().GetManifestResourceNames());
    private static string Resource(string model) => $"models.{model}.glb";

    /// <summary>The model standing in for a species — its own, or a close
    /// relative's where it has none. Null when there is neither.</summary>
    public static string? ModelFor(string species) =>
        Embedded.Contains(Resource(species)) ? species : species switch
        {
            "Stegosaurus"   => "Kentrosaurus",
            "Compsognathus" => "Troodon",
            "Puertasaurus"  => "Camarasaurus",
            _               => null,
        };

    /// <summary>True when a model could be loaded and is shown.</summary>
    public bool HasModel { get; }

    /// <summary>True when the species' own model is the one showing rather than
    /// a relative's.</summary>
    public bool IsOwnModel { get; }

    private static MeshGeometry3D? Load(string model)
    {
        // A cached null returns here as well, and the view then shows no model.
        if (Cache.TryGetValue(model, out var cached)) return cached;
        MeshGeometry3D? mesh = null;
        try
        {
            using var s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(Resource(model));
            if (s is not null) mesh = Glb.LoadBody(s);
        }
        catch { /* an unreadable model counts as none */ }
        // Stored whether or not the load succeeded.
        Cache[model] = mesh;
        return mesh;
    }

    /// <summary>
    /// The one diffuse layer that Paint recolours; it is used both inside the front material group
    /// and alone as the back material.
    /// </summary>
    private readonly DiffuseMaterial material =
        new(Brushes.Gray);                                       // colour of the moment
    /// <summary>
    /// Turning about the vertical axis only, starting at 60 degrees; dragging and the timer both
    /// add to this angle.
    /// </summary>
    private readonly AxisAngleRotation3D spin = new(new Vector3D(0, 1, 0), 60);
    private readonly PerspectiveCamera camera = new() { FieldOfView = 30,
                                                        UpDirection = new(0, 1, 0) };
    private double reach, halfHeight;                            // the body's envelope
    /// <summary>
    /// About 30 ticks a second at 0.6 degrees each, roughly 18 degrees a second.
    /// </summary>
    private readonly DispatcherTimer turn = new()                // its own slow turn
        { Interval = System.TimeSpan.FromMilliseconds(33) };
    private Point? dragFrom;

    public DinoModelView(string species)
    {
        var model = ModelFor(species);
        MeshGeometry3D? body = model is null ? null : Load(model);
        HasModel = body is not null;
        // False when no model exists at all, since a null model never equals a species name.
        IsOwnModel = model == species;
        // Without a body the grid stays empty: no lights, handlers or timer are set up.
        if (body is null) return;

        // An ambient light and three directionals: key, fill and rim.
        var lights = new Model3DGroup();
        lights.Children.Add(new AmbientLight(Color.FromRgb(88, 88, 96)));   // shadow side
        lights.Children.Add(new DirectionalLight(Color.FromRgb(224, 220, 208),
            new Vector3D(-0.5, -1, -0.7)));                                 // key
        lights.Children.Add(new DirectionalLight(Color.FromRgb(72, 80, 96),
            new Vector3D(0.8, -0.2, 0.6)));                                 // fill
        lights.Children.Add(new DirectionalLight(Color.FromRgb(96, 96, 104),
            new Vector3D(0.2, 0.3, 1)));                                    // rim

        // This local group shadows the field: a matte layer with a faint white specular highlight
        // on top.
        var material = new MaterialGroup();
        material.Children.Add(this.material);
        material.Children.Add(new SpecularMaterial(
            new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)), 30));

        // The body sits in the same group as the lights, so one visual carries both.
        lights.Children.Add(new GeometryModel3D(body, material)
        {
            BackMaterial = this.material,
            Transform = new RotateTransform3D(spin),
        });

        var view = new Viewport3D { Camera = camera, ClipToBounds = true };
        // The envelope is the widest radius about the spin axis plus the tallest half-height, so
        // any spin angle stays inside it.
        foreach (var p in body.Positions)
        {
            reach = System.Math.Max(reach, System.Math.Sqrt(p.X * p.X + p.Z * p.Z));
            halfHeight = System.Math.Max(halfHeight, System.Math.Abs(p.Y));
        }
        // Framing waits for a real size; the first SizeChanged gives it one.
        SizeChanged += (_, _) => Frame();
        view.Children.Add(new ModelVisual3D { Content = lights });

        RenderOptions.SetEdgeMode(view, EdgeMode.Unspecified);
        Children.Add(view);

        // A transparent rather than null background lets clicks on empty space start a drag too.
        Background = Brushes.Transparent;                     // hit-testable surface
        // Capturing the mouse keeps moves and the release arriving even when the pointer leaves
        // the panel.
        MouseLeftButtonDown += (_, e) => { dragFrom = e.GetPosition(this); CaptureMouse(); };
        MouseMove += (_, e) =>
        {
            if (dragFrom is not { } from) return;
            var now = e.GetPosition(this);
            // 0.8 degrees per pixel of horizontal drag; vertical movement is ignored.
            spin.Angle += (now.X - from.X) * 0.8;
            dragFrom = now;
        };
        MouseLeftButtonUp += (_, _) => { dragFrom = null; ReleaseMouseCapture(); };
        turn.Tick += (_, _) =>    // the model turns itself between drags
        {
            // No self-turn while dragging or while hidden.
            if (dragFrom is null && IsVisible) spin.Angle += 0.6;
        };
        // The timer runs only while the view is in the tree, so an unloaded view is not kept
        // ticking.
        Loaded += (_, _) => turn.Start();
        Unloaded += (_, _) => turn.Stop();
    }

    /// <summary>Keep the whole body in frame at any panel shape: the vertical FOV
    /// is fixed, so the camera backs off until the spinning envelope fits both
    /// the vertical and the horizontal extent.</summary>
    private void Frame()
    {
        // A zero size would divide by zero below.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // Tangent of half the vertical field of view; 30 degrees gives about 0.268.
        var half = System.Math.Tan(camera.FieldOfView * System.Math.PI / 360);
        // The horizontal half-angle tangent; a 400 by 200 panel gives 0.134.
        var halfSide = half * ActualHeight / ActualWidth;
        // The first term fits the spinning radius vertically, with 8 percent margin; the second
        // fits the height across the narrower side, with 12 percent margin plus an allowance for
        // the near half of the spin.
        var dist = System.Math.Max(reach * 1.08 / half, halfHeight * 1.12 / halfSide + reach * 0.6);
        // The camera stays on the y–z plane looking at the origin from above by Pitch, where Glb
        // has centred the body.
        camera.Position = new Point3D(0, dist * System.Math.Sin(Pitch),
                                      dist * System.Math.Cos(Pitch));
        camera.LookDirection = new Vector3D(0, -System.Math.Sin(Pitch),
                                            -System.Math.Cos(Pitch));
    }

    /// <summary>The camera's downward tilt, the same for every body and every
    /// panel shape.</summary>
    private const double Pitch = System.Math.PI / 15;

    /// <summary>Wear the given colours (id → colour): body across the top, flank
    /// through the middle band, underbelly at the bottom, marking stripes along
    /// the back. The glb's UVs run along the body, so the map stretches from
    /// nose to tail.</summary>
    public void Paint(System.Func<string, Color> colourOf)
    {
        // One unit square, mapped onto the body's texture coordinates 0 to 1.
        var sheet = new DrawingGroup();
        var stripes = sheet.Children;
        // A vertical gradient, angle 90, from V 0 downward; the flat stops hold each band solid
        // and the gaps between blend.
        stripes.Add(new GeometryDrawing(new LinearGradientBrush(new GradientStopCollection
        {
            new(colourOf("BodyColor"), 0), new(colourOf("BodyColor"), 0.42),
            new(colourOf("FlankColor"), 0.58), new(colourOf("FlankColor"), 0.68),
            new(colourOf("UnderbellyColor"), 0.8), new(colourOf("UnderbellyColor"), 1),
        }, 90), null, new RectangleGeometry(new(0, 0, 1, 1))));
        var trim = new SolidColorBrush(colourOf("MarkingsColor"));
        // Fourteen stripes from 0.04 to 0.95 along the length, each 0.025 wide and reaching down
        // 0.32 from the top.
        for (double at = 0.04; at < 1; at += 0.07)
            sheet.Children.Add(new GeometryDrawing(trim, null,
                new RectangleGeometry(new(at, 0, 0.025, 0.32))));     // marking stripes
        // Absolute viewbox and viewport pin the sheet to texture space 0 to 1 rather than to each
        // mesh's bounds.
        material.Brush = new DrawingBrush(sheet)
        {
            Stretch = Stretch.Fill,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = new(0, 0, 1, 1),
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new(0, 0, 1, 1),
        };
    }
}
