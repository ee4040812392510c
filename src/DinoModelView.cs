using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace SolriVan;

/// <summary>
/// The species drawn as a 3D model from an embedded <c>models.&lt;species&gt;.glb</c> resource,
/// turned by dragging and zoomed with the wheel. It is painted from the game's skin atlases where
/// they are available, and roughly in colour bands otherwise.
/// </summary>
public sealed class DinoModelView : Grid
{
    /// <summary>
    /// Shared by every view. A failed or missing load is stored as null too, so it is never tried
    /// again.
    /// </summary>
    static readonly Dictionary<string, (MeshGeometry3D Mesh, double[] Uv)?> Cache = [];
    static readonly HashSet<string> Embedded =
        [.. typeof(DinoModelView).Assembly.GetManifestResourceNames()];

    readonly DiffuseMaterial material = new(Brushes.Gray);
    readonly AxisAngleRotation3D spin = new(new Vector3D(0, 1, 0), 60);
    readonly PerspectiveCamera camera = new() { FieldOfView = 30, UpDirection = new Vector3D(0, 1, 0) };
    double reach;
    double halfHeight;
    System.Windows.Point? dragFrom;
    readonly string species = "";
    readonly MeshGeometry3D? mesh;
    readonly double[]? uvRaw;
    readonly GeometryModel3D? body;
    MeshGeometry3D? texturedMesh;
    WriteableBitmap? skinBitmap;
    byte[]? skinPixels;
    Func<string, Color>? lastColours;
    SkinLook lastLook = new(0, false, -1);
    double zoom = 1;

    static string Resource(string model) => $"models.{model}.glb";

    public bool HasModel { get; }

    /// <summary>
    /// Whether the model drawn is the species' own.
    /// </summary>
    public bool IsOwnModel { get; }

    /// <summary>
    /// The species' model name, or <see langword="null"/> where no model for it is embedded.
    /// </summary>
    public static string? ModelFor(string species)
        => Embedded.Contains(Resource(species)) ? species : null;

    /// <returns>The mesh, and the texture coordinates, where the file holds any.</returns>
    static (MeshGeometry3D Mesh, double[] Uv)? Load(string model)
    {
        // A cached null comes back here as well.
        if (Cache.TryGetValue(model, out var hit)) return hit;
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource(model));
            return Cache[model] = stream is null ? null : Glb.LoadBody(stream);
        }
        catch { return Cache[model] = null; }
    }

    /// <param name="species">The species to draw, or <see langword="null"/> for none.</param>
    public DinoModelView(string? species)
    {
        this.species = species ?? "";
        var model = species is null ? null : ModelFor(species);
        var loaded = model is null ? null : Load(model);
        mesh = loaded?.Mesh;
        uvRaw = loaded?.Uv;
        HasModel = mesh is not null;
        // With a null species both sides are null, so this is true even though no model is drawn.
        IsOwnModel = model == species;
        // Without a mesh no viewport is built, and Paint stops at its HasModel check.
        if (mesh is null) return;

        // Three directional lights rather than one, because a single one turns a flank lit up to right
        // angles into a silhouette with nothing to say about what is on it.
        var lights = new Model3DGroup();
        lights.Children.Add(new AmbientLight(Color.FromRgb(0x58, 0x58, 0x60)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(0xe0, 0xdc, 0xd0), new(-0.5, -1.0, -0.7)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(0x48, 0x50, 0x60), new(0.8, -0.2, 0.6)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(0x60, 0x60, 0x68), new(0.2, 0.3, 1)));
        // A faint specular on top of the diffuse: without it the body reads as flat matte plastic.
        var shaded = new MaterialGroup();
        shaded.Children.Add(material);
        shaded.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)), 30));
        body = new GeometryModel3D(mesh, shaded)
        {
            // Turned about the vertical axis by the spin, which dragging drives.
            Transform = new RotateTransform3D(spin),
            // Some meshes' winding puts parts of the body on back-facing triangles; giving back faces
            // the same material paints them too.
            BackMaterial = material
        };
        lights.Children.Add(body);

        var viewport = new Viewport3D { Camera = camera, ClipToBounds = true };
        foreach (var p in mesh.Positions)
        {
            // Measured from the origin, which the camera looks at. The horizontal radius is the
            // furthest any turn about the vertical axis can swing a point sideways, and the height
            // does not change with the spin.
            reach = Math.Max(reach, Math.Sqrt(p.X * p.X + p.Z * p.Z));
            halfHeight = Math.Max(halfHeight, Math.Abs(p.Y));
        }
        // Fit the body to whatever box it is given, at any turn.
        SizeChanged += (_, _) => Frame();
        viewport.Children.Add(new ModelVisual3D { Content = lights });
        RenderOptions.SetEdgeMode(viewport, EdgeMode.Unspecified);
        Children.Add(viewport);
        // A transparent background, unlike none, makes empty parts of the grid take mouse input,
        // so a drag can start anywhere.
        Background = Brushes.Transparent;
        // Drag to turn, scroll to zoom.
        MouseLeftButtonDown += (_, e) =>
        {
            dragFrom = e.GetPosition(this);
            // Capture keeps the drag going outside the control and makes sure the button-up
            // arrives.
            CaptureMouse();
        };
        MouseMove += (_, e) =>
        {
            if (dragFrom is not { } from) return;
            var now = e.GetPosition(this);
            // Each pixel dragged turns the model by 0.8 degrees, so 100 px gives 80 degrees.
            spin.Angle += (now.X - from.X) * 0.8;
            dragFrom = now;
        };
        MouseLeftButtonUp += (_, _) => { dragFrom = null; ReleaseMouseCapture(); };
        MouseWheel += (_, e) =>
        {
            // Each notch scales by 1.12. From 1, about ten notches in reach the limit of 3, and
            // five out reach 0.6.
            zoom = Math.Clamp(zoom * (e.Delta > 0 ? 1.12 : 1 / 1.12), 0.6, 3);
            Frame();
            e.Handled = true;
        };
    }

    /// <summary>Pulls the camera back until the body fits the control, whatever angle it is seen at.</summary>
    void Frame()
    {
        // Before layout the size is zero, and SizeChanged calls this again once it is set.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // Tangent of half the horizontal field of view, in degrees. For 30 degrees this is about
        // 0.268. In a 400 by 200 box the vertical value is 0.134.
        double tan = Math.Tan(camera.FieldOfView * Math.PI / 360);
        double tanV = tan * ActualHeight / ActualWidth;
        // The farther of the horizontal and vertical fits wins. The added reach * 0.6 allows for
        // the part turned toward the camera, which sits nearer. For reach 1 and halfHeight 0.5 in
        // 400 by 200, the results are 4.03 and 4.78, giving d = 4.78 at zoom 1.
        double d = Math.Max(reach * 1.08 / tan, halfHeight * 1.12 / tanV + reach * 0.6) / zoom;
        // Seen from a little above.
        const double pitch = Math.PI / 15;
        // Places the camera distance d from the origin, raised by 12 degrees, looking straight
        // back at the origin.
        camera.Position = new Point3D(0, d * Math.Sin(pitch), d * Math.Cos(pitch));
        camera.LookDirection = new Vector3D(0, -Math.Sin(pitch), -Math.Cos(pitch));
    }

    public readonly record struct SkinLook(int Pattern, bool Female, double Growth);

    /// <param name="look">The patterned drawing - which pattern, whether like a female, and how far
    /// along to draw it. Omitted keeps the last one given.</param>
    public void Paint(Func<string, Color> colourOf, SkinLook? look = null)
    {
        lastColours = colourOf;
        // The look persists, so the repaint after a wait, which passes none, keeps it.
        if (look is { } l) lastLook = l;
        if (!HasModel) return;

        if (PaintGame(colourOf)) return;
        // Puts back the loaded mesh in place of the one built for the atlas by an earlier paint.
        if (body is not null && mesh is not null) body.Geometry = mesh;
        PaintRough(colourOf);
    }

    /// <summary>From the game's own atlases, when the species and pattern have both been baked.</summary>
    bool PaintGame(Func<string, Color> colourOf)
    {
        if (uvRaw is null || body is null || mesh is null) return false;
        var metaTask = SkinTextures.MetaFor(species);
        // Returning false draws the rough colours now. The atlas paint replaces them once the task
        // finishes.
        if (!metaTask.IsCompletedSuccessfully) { Await(metaTask); return false; }
        var meta = metaTask.Result;
        if (meta is null) return false;

        string patternName = SkinTextures.PatternName(species, meta, lastLook.Pattern, lastLook.Growth);
        var maskTask = SkinTextures.Pixels($"{species}-mask");
        var areasTask = SkinTextures.Pixels(patternName);
        if (!maskTask.IsCompletedSuccessfully || !areasTask.IsCompletedSuccessfully)
        {
            // PNG decoding on the draw thread is a hitch, so wait for both and paint again then.
            Await(Task.WhenAll(maskTask, areasTask));
            return false;
        }
        var mask = maskTask.Result;
        var areas = areasTask.Result;
        if (mask is null || areas is null) return false;

        // Built once, since the species and its mapping stay fixed for this view. For example, u
        // of 0.5 with scale 0.5 and offset 0.25 maps to 0.5.
        if (texturedMesh is null)
        {
            var uv = new System.Windows.Media.PointCollection(uvRaw.Length / 2);
            for (int i = 0; i < uvRaw.Length; i += 2)
                uv.Add(new System.Windows.Point(uvRaw[i] * meta.Scale[0] + meta.Offset[0],
                                       uvRaw[i + 1] * meta.Scale[1] + meta.Offset[1]));
            uv.Freeze();
            texturedMesh = new() { Positions = mesh.Positions, Normals = mesh.Normals, TriangleIndices = mesh.TriangleIndices, TextureCoordinates = uv };
            texturedMesh.Freeze();
        }
        // 512 by 512 at 4 bytes per pixel is 1,048,576 bytes, reused on every paint.
        skinPixels ??= new byte[SkinTextures.Size * SkinTextures.Size * 4];
        SkinTextures.Compose(mask, areas, colourOf, lastLook.Female, skinPixels);
        if (skinBitmap is null)
        {
            skinBitmap = new WriteableBitmap(SkinTextures.Size, SkinTextures.Size, 96, 96, PixelFormats.Bgr32, null);
            // Absolute units make texture coordinates 0 to 1 span the whole bitmap, however little
            // of it the mesh uses.
            material.Brush = new ImageBrush(skinBitmap)
                { ViewportUnits = BrushMappingMode.Absolute, Viewport = new(0, 0, 1, 1), Stretch = Stretch.Fill };
        }
        else if (material.Brush is not ImageBrush)
            material.Brush = new ImageBrush(skinBitmap)
                { ViewportUnits = BrushMappingMode.Absolute, Viewport = new(0, 0, 1, 1), Stretch = Stretch.Fill };
        skinBitmap.WritePixels(new Int32Rect(0, 0, SkinTextures.Size, SkinTextures.Size), skinPixels, SkinTextures.Size * 4, 0);
        body.Geometry = texturedMesh;
        return true;
    }

    bool waiting;

    /// <summary>Waits once for the given task, then repaints with whatever is current by then.</summary>
    void Await(Task t)
    {
        // Only one continuation is pending at a time. Calls while waiting are dropped, and the
        // repaint picks up the latest colours and look.
        if (waiting) return;
        waiting = true;
        // The continuation runs off the UI thread, so the repaint is sent back through the
        // dispatcher.
        t.ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            waiting = false;
            if (lastColours != null) Paint(lastColours);
        }));
    }

    void PaintRough(Func<string, Color> colourOf)
    {
        var skin = new DrawingGroup();
        var skinChildren = skin.Children;
        // These are gradient stops, not the body model field.
        var body = new GradientStopCollection();
        // At 90 degrees the bands run top to bottom. Body colour holds to 42%, flank from 58% to
        // 68%, and underbelly from 80%.
        body.Add(new GradientStop(colourOf("BodyColor"), 0));
        body.Add(new GradientStop(colourOf("BodyColor"), .42));
        body.Add(new GradientStop(colourOf("FlankColor"), .58));
        body.Add(new GradientStop(colourOf("FlankColor"), .68));
        body.Add(new GradientStop(colourOf("UnderbellyColor"), .8));
        body.Add(new GradientStop(colourOf("UnderbellyColor"), 1));
        skinChildren.Add(new GeometryDrawing(
            new LinearGradientBrush(body, 90),
            null,
            new RectangleGeometry(new(0, 0, 1, 1))));
        var stripe = new SolidColorBrush(colourOf("MarkingsColor"));
        // Fourteen stripes, from 0.04 to 0.95, each 0.025 wide, over the top 32%.
        for (double x = .04; x < 1; x += .07)
            skin.Children.Add(new GeometryDrawing(
                stripe,
                null,
                new RectangleGeometry(new(x, 0, .025, .32))));
        material.Brush = new DrawingBrush(skin)
        {
            Stretch = Stretch.Fill,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = new(0, 0, 1, 1),
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new(0, 0, 1, 1)
        };
    }
}
