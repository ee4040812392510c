/*
 * Draws a world map picture on a canvas that is scaled by `scale` and shifted by `pan`, with `Img`
 * turning world lat/long into picture pixels so every overlay shares one coordinate space. A 33 ms
 * render timer runs `Frame` while the map is live. `Frame` recentres on the player when following,
 * moves the own marker, redraws the guide line and refreshes the location text. Zoom, drag and
 * resize handlers change `scale` or `pan` and then call `Relayout`, which clamps them and pushes
 * them to the transforms and marker layers. A one-second timer polls the admin endpoints. The root
 * element can be lent to another window through `Embed` and is reclaimed by `Open`.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SolriVan;

/// <summary>Interactive world map — pan/zoom, your position and heading, toggleable layers (zones and
/// points of interest), live animals / food, party members, a right-click guide marker and, for admins,
/// every player plus an admin menu. Shown as its own overlay window (click-through when not
/// interactive) or embedded in another window through Embed().
/// Callbacks: Taken (fires when an embedded map is taken back), layersChanged (after a layer toggle is saved).</summary>
public partial class MapWindow : Window
{
    /// <summary>
    /// Shared settings object: layer switches, visited zones, guide mark, server address and key;
    /// this window changes it and calls `Save` itself.
    /// </summary>
    private readonly Settings cfg;
    private readonly LiveState state;
    /// <summary>
    /// `Img` divides this by `MapData.ImgW` to turn `MapData` image coordinates into pixels of the
    /// loaded picture.
    /// </summary>
    private readonly double imgPx;          // pixel width of the map picture
    private readonly System.Action layersChanged;
    /// <summary>
    /// Set on `SourceInitialized`, or in `Open` if still zero; zero means the window has no native
    /// handle yet.
    /// </summary>
    private nint hwnd;
    /// <summary>
    /// `Open` always adds the layered and tool-window bits, and sets or clears the transparent and
    /// no-activate bits together, so the non-interactive overlay lets clicks fall through and does
    /// not take focus.
    /// </summary>
    private const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;

    [DllImport("user32.dll")] private static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint h, int i, int v);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    /// <summary>
    /// Foreground window captured by `Open` before `Show`; `Close2` hands focus back to it.
    /// </summary>
    private nint previous;

    // view: viewSize is the frame's size; the map canvas inside it is 4 px smaller.
    private Size viewSize;         // map frame size in px
    /// <summary>
    /// Multiplier from picture pixels to view pixels. `ZoomAt` keeps it between `fitScale` and ten
    /// times `fitScale`; `FitAll`, `ZoomToMe`, `Follow_Click` and `ResizeEmbedded` set it directly.
    /// </summary>
    private double scale = 1;       // current image scale
    /// <summary>
    /// Recomputed by `SetViewSize` as the smaller of the width and height ratios. Example: an 838
    /// px canvas and a 4096 px square picture give about 0.2046.
    /// </summary>
    private double fitScale = 1;    // scale that fits everything in the panel
    /// <summary>
    /// View-pixel position of the scaled picture's top-left corner. A view point v maps to picture
    /// pixel (v − pan) / scale. `Relayout` always runs it through `Clamped`.
    /// </summary>
    private System.Windows.Vector pan = new();  // canvas offset
    /// <summary>
    /// While true, `Frame` keeps the player centred and the wheel zooms about the view centre. A
    /// drag or `FitAll` clears it; `ZoomToMe` and `Follow_Click` set it.
    /// </summary>
    private bool follow = true;     // track my position
    public bool IsShown => IsVisible;
    /// <summary>
    /// Gates the wheel, drag and right-click handlers; only `Open` and `Embed` set it.
    /// </summary>
    public bool Interactive { get; private set; }
    /// <summary>
    /// Raised by `Unembed` after the root element has been put back into this window.
    /// </summary>
    public event System.Action? Taken;

    /// <summary>
    /// Drag state: `dragStart` is the mouse position in View and `panStart` the pan at press time;
    /// a move sets pan to `panStart` plus the mouse delta.
    /// </summary>
    private bool dragging;
    private Point dragStart;
    private System.Windows.Vector panStart;

    // Markers are drawn only inside drawnArea (the view plus a margin); Relayout redraws them
    // when the scale changes or the view leaves that area.
    private double drawnScale = -1;
    /// <summary>
    /// An empty rect contains nothing, so the first `Relayout` always computes a drawn area.
    /// </summary>
    private Rect drawnArea = Rect.Empty;

    /// <summary>
    /// View-pixel spot where the own marker was last placed. NaN makes the next `Frame` place it
    /// again; `Relayout` and `ZoomToMe` reset it after zoom changes.
    /// </summary>
    private Point lastMe = new(double.NaN, double.NaN);
    /// <summary>
    /// Time of the last zone lookup; `Frame` refreshes the location text at most every 250 ms.
    /// </summary>
    private DateTime zoneCheck;
    private DateTime lastFrame;          // throttles redraws while the embedding window is inactive
    /// <summary>
    /// The window's original content; it is the element moved between this window and a host.
    /// </summary>
    private readonly FrameworkElement root;
    /// <summary>
    /// Kept so `Unembed` can restore the shadow that `Embed` removes.
    /// </summary>
    private readonly System.Windows.Media.Effects.Effect plateShadow;

    private bool embedded;               // shown inside another window
    /// <summary>
    /// Null until a players poll answers; false after a 403 and true after any success. Only true
    /// opens the Alt admin menu.
    /// </summary>
    private bool? isAdmin;               // admin-only features (all players, admin menu)
    private DateTime adminRetry = DateTime.MinValue;   // re-probe once this passes after a 403
    /// <summary>
    /// Rebuilt on each successful players poll, keyed by marker title. The right-click menu looks
    /// up the nearest admin marker's name here to get the action target; two players with the same
    /// name and class share one key, and the later one wins.
    /// </summary>
    private readonly Dictionary<string, string> adminSteam = new();  // "Name (class)" → Steam id
    /// <summary>
    /// Started in the constructor and never stopped here; each poll method returns early while the
    /// map is not live.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer adminPoll =
        new() { Interval = TimeSpan.FromSeconds(1) };
    private System.Action startFrames = () => { };       // starts the live frame loop
    /// <summary>
    /// Static, so every instance shares one client. The 5 s timeout makes a stalled server surface
    /// as an exception in the callers' catch blocks.
    /// </summary>
    private static readonly HttpClient adminHttp = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Cache keys of the last visited-tick and guide drawings. The computed keys are never empty,
    /// so setting one to "" forces the next draw.
    /// </summary>
    private string visitKey = "";
    private string guideKey = "";

    /// <summary>
    /// Whether the map is on screen in its current mode: the root's visibility when embedded, the
    /// window's otherwise. The frame loop and both polls stop while it is false.
    /// </summary>
    private bool Live => embedded ? root.IsVisible : IsVisible;

    /// <summary>
    /// Owner for dialogs: the host window when embedded, falling back to this window if the root is
    /// not in any window.
    /// </summary>
    private Window Owner2 => embedded ? Window.GetWindow(root) ?? this : this;

    public MapWindow(Settings cfg, LiveState state, System.Action layersChanged)
    {
        this.cfg = cfg;
        this.state = state;
        this.layersChanged = layersChanged;
        InitializeComponent();
        // Captured before anything can set Content to null in `Embed`.
        root = (FrameworkElement)Content;
        plateShadow = Plate.Effect;
        if (cfg.FastHud) GpuWindow.Prepare(this);

        // Players are polled on every tick. Events are polled after that, only on ticks whose UTC
        // second is a multiple of five, so they refresh about every five seconds.
        adminPoll.Tick += async (_, _) =>
        {
            await PollPlayers();
            if (DateTime.UtcNow.Second % 5 == 0) await PollEvents();
        };
        adminPoll.Start();

        var picture = MapData.Picture;
        MapImg.Source = picture;
        // `MapImg` takes the picture's own size, so at scale 1 one picture pixel is one view
        // pixel.
        imgPx = picture.PixelWidth;
        MapImg.Width = picture.PixelWidth;
        MapImg.Height = picture.PixelHeight;
        // Starts as a square 78% of the primary screen height; on a 1080 px screen that is an 842
        // px frame and an 838 px canvas.
        SetViewSize(Math.Round(SystemParameters.PrimaryScreenHeight * 0.78));
        // The panel is built before the layers, and both come after `SetViewSize`, because
        // `BuildMapLayers` reads `fitScale` and calls `Relayout`.
        BuildLayerPanel();
        BuildMapLayers();
        SourceInitialized += (_, _) => hwnd = new WindowInteropHelper(this).Handle;
        FxGate.Watch(this);

        // About 30 ticks a second at render priority. It is not started here; the visibility
        // handlers and `startFrames` start it once the map is live.
        var frames = new System.Windows.Threading.DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        frames.Tick += (_, _) =>
        {
            // The timer stops itself once the map leaves the screen; the visibility handlers
            // restart it.
            if (!Live) { frames.Stop(); return; }
            if (embedded)
            {
                // Slow down while the host window is in the background (more so when minimized).
                var host = Window.GetWindow(root);
                // With the host in the background, ticks are skipped until 500 ms have passed
                // since the last frame, or 2000 ms when minimized. That gives roughly 2 or 0.5
                // frames a second instead of 30.
                if (host != null && !host.IsActive
                    && (DateTime.UtcNow - lastFrame).TotalMilliseconds < (host.WindowState == WindowState.Minimized ? 2000 : 500))
                    return;
            }
            lastFrame = DateTime.UtcNow;
            Frame();
        };
        IsVisibleChanged += (_, _) => { if (Live) frames.Start(); };
        // When an embedded root is hidden mid-drag, `StopDrag` releases the mouse capture so the
        // drag does not resume later.
        root.IsVisibleChanged += (_, _) =>
        {
            if (Live) { frames.Start(); return; }
            StopDrag();
        };
        // Losing capture, for example to another window, ends a drag that would otherwise never
        // see its MouseUp.
        View.LostMouseCapture += (_, _) => dragging = false;
        startFrames = () => { if (Live) frames.Start(); };

        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close2(); };

        View.MouseMove += (_, e) =>
        {
            // Mouse position relative to the picture's corner in view pixels; dividing by scale
            // gives picture pixels.
            var vp = e.GetPosition(View) - pan;
            var ip = new Point(vp.X / scale, vp.Y / scale);
            // Latitude runs down the picture. The picture height in picture pixels is `imgPx` ×
            // `ImgH` / `ImgW`, and the fraction of it is interpolated between `LatMin` and
            // `LatMax`, so a cursor halfway down gives their midpoint.
            double lat = MapData.LatMin + (ip.Y / (imgPx * MapData.ImgH / MapData.ImgW)) * (MapData.LatMax - MapData.LatMin);
            double lng = MapData.LongMin + (ip.X / imgPx) * (MapData.LongMax - MapData.LongMin);
            // Same point as vp; the marker layers are hit-tested in pan-removed view coordinates.
            var at = new Point(e.GetPosition(View).X - pan.X, e.GetPosition(View).Y - pan.Y);
            // Live markers win over static ones when both are near.
            var near = LiveMarks.Near(at) ?? Marks.Near(at);
            // Label-type markers contribute no name; the coordinates are always shown.
            CursorText.Text = (near != null && !near.IsLabel ? near.Name + "\n" : "") + $"เมาส์: Lat {lat:N0}  Long {lng:N0}";
        };
    }

    /// <summary>
    /// Callers put latitude in X and longitude in Y. `ToImg` returns a point in `MapData.ImgW`
    /// units, and k rescales it to the loaded picture. Example: if `ImgW` were 2048 and the picture
    /// 4096 px wide, k is 2 and (100, 50) becomes (200, 100). No view scale is applied, because the
    /// `WorldScale` transform does that.
    /// </summary>
    private Point Img(Point world)
    {
        var p = MapData.ToImg(world.X, world.Y);
        double k = imgPx / MapData.ImgW;
        return new Point(p.X * k, p.Y * k);
    }

    /// <summary>
    /// The frame keeps a 2 px border on each side, hence the canvas is 4 px smaller. Scale and pan
    /// are left alone for callers to adjust, and the drawn-area caches are reset so the next
    /// `Relayout` redraws every marker layer.
    /// </summary>
    private void SetViewSize(Size size)
    {
        viewSize = size;
        ViewFrame.Width = size.Width;
        ViewFrame.Height = size.Height;
        View.Width = size.Width - 4;
        View.Height = size.Height - 4;
        fitScale = Math.Min(View.Width / MapImg.Width, View.Height / MapImg.Height);
        drawnScale = -1;
        drawnArea = Rect.Empty;
    }

    private void SetViewSize(double square) => SetViewSize(new Size(square, square));

    /// <summary>
    /// Centres the whole picture at fit scale on both axes. It does not call `Relayout`; callers
    /// must.
    /// </summary>
    private void FitAll()
    {
        follow = false;
        scale = fitScale;
        pan = new System.Windows.Vector(View.Width - MapImg.Width * scale, View.Height - MapImg.Height * scale) / 2;
    }

    /// <summary>
    /// With a known position it zooms to three times fit and leaves centring to the next `Frame`,
    /// since follow is now on. Without one it shows the whole map.
    /// </summary>
    private void ZoomToMe()
    {
        if (state.Have)
        {
            follow = true;
            scale = fitScale * 3;
        }
        else FitAll();
        lastMe = new Point(double.NaN, double.NaN);
        Relayout();
    }

    /// <summary>
    /// Hides the overlay and detaches the root from this window only on the first call, then
    /// returns it for the caller to place in its own layout. An embedded map is always interactive
    /// and is sized to the given area.
    /// </summary>
    public FrameworkElement Embed(Size size)
    {
        if (IsVisible) Hide();
        if (!embedded)
        {
            Content = null;
            embedded = true;
        }
        root.Margin = new Thickness(0);
        root.VerticalAlignment = VerticalAlignment.Top;
        root.HorizontalAlignment = HorizontalAlignment.Left;
        Plate.Effect = null;
        Interactive = true;
        Controls.Visibility = Visibility.Visible;
        Hint.Text = "ล้อเมาส์ซูม · ลากเพื่อเลื่อน · คลิกขวา = มาร์คจุดนำทาง";
        SetViewSize(size);
        ZoomToMe();
        return root;
    }

    public void ResizeEmbedded(Size size)
    {
        // The size is unchanged when both dimensions differ by under 1 px, which ignores layout
        // rounding. `&&` binds tighter than `||`, so a non-embedded map always returns here.
        if (!embedded || Math.Abs(size.Width - viewSize.Width) < 1 && Math.Abs(size.Height - viewSize.Height) < 1) return;
        // Keep the same map point in the centre and the same zoom relative to "fit".
        var centre = (new System.Windows.Vector(View.Width / 2, View.Height / 2) - pan) / scale;
        // `centre` is the picture point at the middle of the view, and `zoom` is the zoom relative
        // to fit. Example: scale 0.4 with `fitScale` 0.2 gives zoom 2; if the new size gives
        // `fitScale` 0.3, scale becomes 0.6 and pan is set so the same point stays centred.
        double zoom = scale / fitScale;
        SetViewSize(size);
        scale = fitScale * zoom;
        pan = new System.Windows.Vector(View.Width / 2, View.Height / 2) - centre * scale;
        Relayout();
    }

    /// <summary>
    /// Takes the root out of a content control, panel or decorator parent. It then restores the
    /// standalone margin, shadow and square size before raising `Taken`.
    /// </summary>
    private void Unembed()
    {
        if (!embedded) return;
        switch (root.Parent)
        {
            case ContentControl host: host.Content = null; break;
            case Panel panel: panel.Children.Remove(root); break;
            case Decorator decorator: decorator.Child = null; break;
        }
        embedded = false;
        root.Margin = new Thickness(24);
        root.ClearValue(VerticalAlignmentProperty);
        root.ClearValue(HorizontalAlignmentProperty);
        Plate.Effect = plateShadow;
        Content = root;
        SetViewSize(Math.Round(SystemParameters.PrimaryScreenHeight * 0.78));
        Taken?.Invoke();
    }

    /// <summary>
    /// Reclaims an embedded root first. The foreground window is recorded before `Show`, so
    /// `Close2` can return focus to whatever was active.
    /// </summary>
    public void Open(bool interactive)
    {
        App.UiState["bigmap"] = "open";
        Unembed();
        Interactive = interactive;
        previous = GetForegroundWindow();
        Hint.Text = interactive
            ? cfg.MapHotkey + " หรือ Esc เพื่อปิด · ล้อเมาส์ซูม · ลากเพื่อเลื่อน · คลิกขวา = มาร์คจุดนำทาง"
            : "ปล่อย " + cfg.MapHotkey + " เพื่อปิด";
        Controls.Visibility = interactive ? Visibility.Visible : Visibility.Collapsed;
        Show();
        if (hwnd == 0) hwnd = new WindowInteropHelper(this).Handle;
        // Reads the current extended style so other bits survive; the layered and tool-window bits
        // are always added.
        int style = GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_LAYERED | WS_EX_TOOLWINDOW;
        // Interactive clears the transparent and no-activate bits so the window takes clicks and
        // focus. Otherwise both are set, making a click-through overlay.
        style = interactive ? style & ~WS_EX_TRANSPARENT & ~WS_EX_NOACTIVATE : style | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE;
        SetWindowLong(hwnd, GWL_EXSTYLE, style);
        if (cfg.FastHud) GpuWindow.AfterLayered(hwnd, 1);
        if (interactive)
        {
            // Activation and focus are needed for Esc and the wheel to reach this window.
            Activate();
            Focus();
            if (hwnd != 0) MainWindow.ForceForeground(hwnd);
        }
        // Each open resets the view to the player, or to the whole map if no position is known.
        ZoomToMe();
    }

    public void Close2()
    {
        // An embedded map is closed by its host, not here.
        if (embedded) return;
        App.UiState["bigmap"] = "closed";
        Hide();
        // A non-interactive overlay never took focus, so there is nothing to give back.
        if (!Interactive) return;
        // Give focus back to the previous window — or to the game when that was our own process.
        nint back = previous;
        // Falls back to the game window when no previous window was recorded, or when it belongs
        // to this process. `&&` binds tighter than `||`.
        if (back == 0 || GetWindowThreadProcessId(back, out uint pid) != 0 && pid == (uint)Environment.ProcessId)
        {
            // Takes the first process whose name starts with the prefix and has a main window; if
            // none matches, `back` stays zero and no window is raised.
            var procs = Process.GetProcesses();
            back = procs
                .Where(p => p.ProcessName.StartsWith("TheIsle", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.MainWindowHandle)
                .FirstOrDefault(h => h != 0);
            // Every `Process` object from the snapshot is disposed, including the ones that were
            // filtered out.
            foreach (var p in procs) p.Dispose();
        }
        if (back != 0) SetForegroundWindow(back);
    }

    /// <summary>
    /// Rebuilds static content from the enabled layers, skipping those flagged `IsNear`. Zone
    /// layers become polygons in picture-pixel coordinates; every other layer becomes markers.
    /// Resetting `drawnScale` makes `Relayout` re-apply zoom-dependent stroke widths and marker
    /// scales.
    /// </summary>
    private void BuildMapLayers()
    {
        ZoneLayer.Children.Clear();
        Marks.Marks.Clear();
        foreach (var layer in MapData.Layers.Where(l => MapData.IsOn(cfg, l) && !l.IsNear))
        {
            if (layer.IsZone)
            {
                foreach (var (zone, points) in layer.Zones)
                {
                    var poly = new Polygon
                    {
                        Stroke = new SolidColorBrush(layer.Color),
                        StrokeThickness = 2 / fitScale * 0.5,
                        ToolTip = layer.Name + ": " + zone,
                    };
                    foreach (var p in points) poly.Points.Add(Img(p));
                    ZoneLayer.Children.Add(poly);
                }
                continue;
            }
            foreach (var p in layer.Points)
                Marks.Marks.Add(new MarkerLayer.Mark(Img(p.World), p.Glyph, p.Color, p.Name, layer.IsLabel, layer.Key == "water",
                    null, null, null, null, p.Minor));
        }
        drawnScale = -1;
        Relayout();
    }

    /// <summary>
    /// Replaces all live markers with food first, then animals. Only this layer is repainted, with
    /// the current scale and the drawn area set by the last `Relayout`.
    /// </summary>
    public void SetLive(IReadOnlyList<AiFeed.Animal> animals, IReadOnlyList<MapPoint> food)
    {
        LiveMarks.Marks.Clear();
        foreach (var f in food)
            LiveMarks.Marks.Add(new MarkerLayer.Mark(Img(f.World), f.Glyph, f.Color, f.Name, false, false, null, null));
        foreach (var a in animals)
            LiveMarks.Marks.Add(new MarkerLayer.Mark(Img(new Point(a.Lat, a.Lng)), a.Glyph, a.Color, a.Cls + " (สด)", false, false, null, null));
        LiveMarks.Scale = scale;
        LiveMarks.InvalidateVisual();
    }

    /// <summary>
    /// The key is URL-escaped; `extra` is appended as given, so it must begin with "&amp;".
    /// </summary>
    private string AdminUrl(string path, string extra = "") =>
        $"{cfg.Server.TrimEnd('/')}/api/admin/{path}?token={Uri.EscapeDataString(cfg.Key)}{extra}";

    /// <summary>
    /// Skips while a 403 back-off is running, while the map is not live, or unless the key is
    /// exactly 48 lowercase hex characters. `&amp;&amp;` binds tighter than `||`.
    /// </summary>
    private async Task PollPlayers()
    {
        // Skip while rejected (re-probe after 30 s), while the map is hidden, or without a well-formed key.
        if (isAdmin == false && DateTime.UtcNow < adminRetry || !Live
            || !Regex.IsMatch(cfg.Key ?? "", @"^[0-9a-f]{48}$")) return;
        try
        {
            var response = await adminHttp.GetAsync(AdminUrl("players"));
            // A 403 marks the user as non-admin, hides the clear-bodies button, clears the player
            // markers and waits 30 s before asking again.
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                isAdmin = false;
                ClearBodies.Visibility = Visibility.Collapsed;
                adminRetry = DateTime.UtcNow.AddSeconds(30);
                AdminMarks.Marks.Clear();
                AdminMarks.InvalidateVisual();
                return;
            }
            // Other failures keep the previous markers and admin state.
            if (!response.IsSuccessStatusCode) return;
            isAdmin = true;
            ClearBodies.Visibility = Visibility.Visible;
            // A missing property or malformed JSON throws, and the empty catch ignores it until
            // the next tick.
            var all = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            AdminMarks.Marks.Clear();
            adminSteam.Clear();
            foreach (var p in all.GetProperty("players").EnumerateArray())
            {
                string name = p.GetProperty("name").GetString() ?? "";
                string cls = p.TryGetProperty("cls", out var c) ? c.GetString() ?? "" : "";
                // Any entry whose name equals the player's own is skipped, so same-named players
                // are hidden too.
                if (name == state.Name) continue;            // own dino is drawn separately
                // The server's y goes into Img's first slot and x into the second, the same order
                // `PollEvents` and `SetParty` use.
                double wlat = p.GetProperty("x").GetDouble(), wlng = p.GetProperty("y").GetDouble();
                // Label is "Name (class)"; remember the Steam id behind it for the admin menu.
                string title = $"{name} ({cls})";
                adminSteam[title] = p.GetProperty("id").GetString() ?? "";
                AdminMarks.Marks.Add(new MarkerLayer.Mark(Img(new Point(wlng, wlat)), "🦖",
                    Color.FromRgb(255, 95, 163), title, false, false, cls, name));
            }
            AdminMarks.Scale = scale; AdminMarks.InvalidateVisual();
            EventMarks.Scale = scale; EventMarks.InvalidateVisual();
            // The admin hint replaces the normal one only on an interactive map.
            Hint.Text = Interactive ? $"แอดมิน: เห็นผู้เล่นทุกคน · คลิกขวา = มาร์ค · Alt+คลิกขวา = เมนูแอดมิน · {cfg.MapHotkey} หรือ Esc เพื่อปิด" : Hint.Text;
        }
        catch { }
    }

    /// <summary>Send one admin action; shows okText on success, otherwise the server's reply.</summary>
    private async Task AdminPost(string path, string extra, string okText)
    {
        try
        {
            // Every parameter travels in the query string; the POST has no body.
            var response = await adminHttp.PostAsync(AdminUrl(path, extra), null);
            // A failed request shows the server's raw reply. Both messages sit in the cursor text
            // until the next mouse move overwrites it.
            CursorText.Text = response.IsSuccessStatusCode ? okText : await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) { CursorText.Text = "ทำไม่ได้: " + ex.Message; }
    }

    /// <summary>
    /// Nothing is sent unless the confirmation dialog returns true.
    /// </summary>
    private async Task ClearAllBodies()
    {
        if (!Confirm.Ask(Owner2, "เคลียร์ศพทุกตัวบนแมพ?",
            "ประกาศเตือนผู้เล่นตอนเหลือ 10 และ 5 นาที แล้วเคลียร์เมื่อครบ 10 นาที · " +
            "ทั้งศพไดโนผู้เล่นและศพสัตว์ (ไดโนที่ยังมีชีวิตไม่โดน)", "ตั้งเวลาเคลียร์ศพ", true, "🧹")) return;
        await AdminPost("clearbodies", "", "ตั้งเวลาแล้ว · ประกาศเตือนแล้ว จะเคลียร์ศพในอีก 10 นาที");
    }
    /// <summary>
    /// Async void because WPF event handlers must return void.
    /// </summary>
    private async void ClearBodies_Click(object sender, RoutedEventArgs e) => await ClearAllBodies();

    /// <summary>
    /// Invariant culture and no decimals, for values placed in URLs; display text uses "N0" in the
    /// current culture, which can add group separators.
    /// </summary>
    private static string Inv(double v) => v.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);

    private void View_RightClick(object sender, MouseButtonEventArgs e)
    {
        // On a click-through overlay this handler returns at once.
        if (!Interactive) return;
        // Map view → world lat/long.
        var vp = Mouse.GetPosition(View) - pan;
        // Same view-to-world conversion as the hover readout, using the mouse position at click
        // time.
        var ip = new Point(vp.X / scale, vp.Y / scale);
        double lat = MapData.LatMin + (ip.Y / (imgPx * MapData.ImgH / MapData.ImgW)) * (MapData.LatMax - MapData.LatMin);
        double lng = MapData.LongMin + (ip.X / imgPx) * (MapData.LongMax - MapData.LongMin);
        // Alt opens the admin menu only after a poll has confirmed admin rights; otherwise
        // Alt+right-click toggles the guide mark like a plain right-click.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && isAdmin == true)
        {
            // Alt + right-click = admin menu: player rows when clicked on a player, then spot rows.
            var menu = new ContextMenu { PlacementTarget = View, FontSize = 14 };
            // Swallow the Alt key so the menu stays open.
            menu.PreviewKeyDown += SwallowAlt;
            // Alt release is swallowed as well as Alt press; otherwise letting go of Alt would
            // close the menu.
            menu.PreviewKeyUp += SwallowAlt;

            // Hit-tests only the admin player markers, in pan-removed coordinates.
            var near = AdminMarks.Near(new Point(vp.X, vp.Y));
            string target = "";
            // `target` and `who` start empty. The local functions below capture them, so the
            // values assigned when a player was clicked are the ones substituted into labels and
            // queries.
            string who = "";

            /// <summary>Fills a row's placeholders: {target} {who} {x} {y} {lat} {lng}.</summary>
            string Sub(string s) => s.Replace("{target}", target).Replace("{who}", who)
                .Replace("{x}", Inv(lng)).Replace("{y}", Inv(lat))
                .Replace("{lat}", lat.ToString("N0")).Replace("{lng}", lng.ToString("N0"));

            // Special rows bypass the path: "info" opens the dino dialog and "clearbodies" runs
            // the scheduled clear. A row with a confirmation text asks first, then posts its
            // substituted query prefixed with "&".
            async Task Run(AppConfig.MenuItem it)
            {
                if (it.Special == "info") { await ShowDinoInfo(target); return; }
                if (it.Special == "clearbodies") { await ClearAllBodies(); return; }
                if (it.Confirm != "" && !Confirm.Ask(Owner2, Sub(it.Confirm), "", "ยืนยัน", true, "")) return;
                await AdminPost(it.Path, "&" + Sub(it.Query), Sub(it.Ok));
            }

            void AddRows(AppConfig.MenuItem[] rows)
            {
                foreach (var row in rows)
                {
                    // A label of "-" becomes a separator and its other fields are ignored.
                    if (row.Label == "-") menu.Items.Add(new Separator());
                    else menu.Items.Add(MenuRow(Sub(row.Label), () => Run(row)));
                }
            }

            // Player rows appear only when the nearest admin marker's title is in `adminSteam`.
            if (near != null && adminSteam.TryGetValue(near.Name, out var sid))
            {
                target = sid; who = near.Name;
                menu.Items.Add(new MenuItem
                {
                    Header = "👤  " + who, IsEnabled = false, FontWeight = FontWeights.Bold,
                });
                // Rows from `AppConfig.AdminMenu` replace the built-in arrays when it returns
                // non-null.
                AddRows(AppConfig.AdminMenu("player") ?? PlayerMenu);
                menu.Items.Add(new Separator());
            }
            AddRows(AppConfig.AdminMenu("spot") ?? SpotMenu);
            menu.IsOpen = true;
            // Handled, so no other context menu opens and the guide mark is left alone.
            e.Handled = true; return;
        }
        // This toggles the mark. Any existing two-element mark is removed wherever the click
        // lands; otherwise the clicked lat/long is stored and saved.
        bool removed = cfg.Mark is { Length: 2 };
        cfg.Mark = removed ? null : [lat, lng];
        cfg.Save();
        CursorText.Text = removed ? "ลบมาร์คแล้ว · คลิกขวาอีกครั้งเพื่อปักใหม่" : "มาร์คแล้ว · คลิกขวาอีกครั้งเพื่อลบ";
        // Clearing the cache key forces `DrawGuide` to redraw even if the computed key would
        // match.
        guideKey = "";
        DrawGuide();
        e.Handled = true;
    }

    /// <summary>Shows the server's info on one dino (species, growth, prime, stats, mutations).</summary>
    private async Task ShowDinoInfo(string target)
    {
        try
        {
            // The target is appended to the query as given.
            var response = await adminHttp.PostAsync(AdminUrl("act", "&target=" + target + "&do=info"), null);
            string json = await response.Content.ReadAsStringAsync();
            // A failed request shows the raw reply instead of the dialog.
            if (!response.IsSuccessStatusCode) { CursorText.Text = json; return; }

            var d = JsonDocument.Parse(json).RootElement;

            string muts = string.Join(", ", d.GetProperty("mutations").EnumerateArray()
                .Select(x => x.GetString()));
            // prime: 10 flags, 1=ready.
            string prime = d.GetProperty("prime").GetString() ?? "";
            // Any missing field throws and lands in the catch, which reports the message in the
            // cursor text.
            Confirm.Info(Owner2, d.GetProperty("name").GetString() ?? "",
                $"Steam ID {d.GetProperty("steam").GetString()}\n\n" +
                $"สายพันธุ์: {d.GetProperty("cls").GetString()}  ·  {d.GetProperty("gender").GetString()}\n" +
                $"Growth: {d.GetProperty("growth").GetDouble() * 100:0}%\n" +
                $"Prime: {(prime.Length == 10 ? prime.Count(ch => ch == '1') + "/10" : "–")}\n" +
                $"เลือด/พลังงาน/อาหาร/น้ำ: {d.GetProperty("stats").GetString()}\n\n" +
                $"Mutation ({d.GetProperty("mutations").GetArrayLength()}):\n" +
                (muts.Length > 0 ? muts : "ไม่มี"),
                "🦖");
        }
        catch (Exception ex) { CursorText.Text = "อ่านข้อมูลไม่ได้: " + ex.Message; }
    }

    /// <summary>Poll the active rain events and draw them on the event layer, with time left.</summary>
    private async Task PollEvents()
    {
        // Not gated on admin state; it needs only a live map.
        if (!Live) return;
        try
        {
            // `GetStringAsync` throws on a non-success status, so a failed poll leaves the
            // previous event markers on the map.
            var all = JsonDocument.Parse(await adminHttp.GetStringAsync(cfg.Server.TrimEnd('/') + "/api/events/live")).RootElement;
            EventMarks.Marks.Clear();
            foreach (var ev in all.EnumerateArray())
            {
                // Any type other than "carcass" is drawn as fruit rain.
                bool carcass = ev.GetProperty("type").GetString() == "carcass";
                double x = ev.GetProperty("x").GetDouble();
                double y = ev.GetProperty("y").GetDouble();
                long leftSec = ev.GetProperty("leftSec").GetInt64();
                // Minutes left are `leftSec` / 60 + 1 with integer division: 125 s shows 3 and 59
                // s shows 1.
                EventMarks.Marks.Add(new MarkerLayer.Mark(Img(new Point(y, x)), carcass ? "🥩" : "🥭",
                    carcass ? Color.FromRgb(225, 29, 72) : Color.FromRgb(16, 185, 129),
                    $"{(carcass ? "อีเวนต์ฝนซาก" : "อีเวนต์ฝนผลไม้")} · เหลือ {leftSec / 60 + 1} นาที",
                    false, false, null, null, null, null, false, 34, !carcass));
            }
            EventMarks.Scale = scale;
            EventMarks.InvalidateVisual();
        }
        catch { }
    }

    /// <summary>
    /// Rebuilt from scratch after every toggle, so each row's colours and switch position always
    /// reflect the saved settings.
    /// </summary>
    private void BuildLayerPanel()
    {
        LayerList.Children.Clear();
        foreach (string group in MapData.Groups)
        {
            // Groups follow `MapData.Groups` order; groups with no layers get no header.
            var layers = MapData.Layers.Where(l => l.Group == group).ToList();
            if (layers.Count == 0) continue;

            var head = new DockPanel { Margin = new Thickness(0, 8, 0, 3) };
            var allBtn = new Button
            {
                Content = "ทั้งหมด",
                Style = (Style)FindResource("Pill"),
                Height = 22,
                FontSize = 10.5,
                Padding = new Thickness(8, 0, 8, 0),
            };
            DockPanel.SetDock(allBtn, Dock.Right);
            allBtn.Click += (_, _) =>
            {
                // If every layer in the group is on, the button turns them all off; otherwise it
                // turns them all on.
                bool on = !layers.All(l => MapData.IsOn(cfg, l));
                foreach (var l in layers) cfg.Layers[l.Key] = on;
                Changed();
            };
            head.Children.Add(allBtn);
            head.Children.Add(new TextBlock
            {
                Text = group,
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 128, 151)),
                VerticalAlignment = VerticalAlignment.Center,
            });
            LayerList.Children.Add(head);

            foreach (var l in layers)
            {
                bool on = MapData.IsOn(cfg, l);
                // The badge count is zones for zone layers and points for the others.
                int count = l.IsZone ? l.Zones.Count : l.Points.Count;
                var row = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(0, 2, 0, 2),
                    Cursor = Cursors.Hand,
                    Background = new SolidColorBrush(on ? Color.FromArgb(230, 255, 255, 255) : Color.FromArgb(85, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(on ? l.Color : Color.FromArgb(0, 0, 0, 0)),
                    BorderThickness = new Thickness(1.5),
                };
                var dock = new DockPanel();
                var badge = new Border
                {
                    Width = 20,
                    Height = 20,
                    CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(l.Color),
                    BorderBrush = Brushes.White,
                    BorderThickness = new Thickness(1.5),
                    Margin = new Thickness(0, 0, 8, 0),
                    Child = new TextBlock
                    {
                        Text = l.Glyph,
                        FontFamily = new FontFamily("Segoe UI Emoji, Segoe UI Symbol"),
                        FontSize = 10,
                        Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                DockPanel.SetDock(badge, Dock.Left);
                dock.Children.Add(badge);

                var toggle = new Border
                {
                    Width = 34,
                    Height = 18,
                    CornerRadius = new CornerRadius(9),
                    Background = new SolidColorBrush(on ? Color.FromRgb(255, 128, 151) : Color.FromRgb(226, 232, 240)),
                    Child = new Ellipse
                    {
                        Width = 14,
                        Height = 14,
                        Fill = Brushes.White,
                        HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                        Margin = new Thickness(2, 0, 2, 0),
                    },
                };
                DockPanel.SetDock(toggle, Dock.Right);
                dock.Children.Add(toggle);

                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(new TextBlock
                {
                    Text = $"{l.Name}  ·  {count}",
                    FontSize = 12,
                    FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = new SolidColorBrush(on ? Color.FromRgb(51, 65, 85) : Color.FromRgb(148, 163, 184)),
                });
                if (l.Note != null)
                    text.Children.Add(new TextBlock
                    {
                        Text = l.Note,
                        FontSize = 10,
                        Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                        TextWrapping = TextWrapping.Wrap,
                    });
                dock.Children.Add(text);
                row.Child = dock;
                // A click flips this one layer against its current effective state, then saves and
                // rebuilds.
                row.MouseLeftButtonUp += (_, _) =>
                {
                    cfg.Layers[l.Key] = !MapData.IsOn(cfg, l);
                    Changed();
                };
                LayerList.Children.Add(row);
            }
        }
    }

    /// <summary>
    /// Saves the settings, rebuilds the panel and map layers, then notifies the owner through
    /// `layersChanged`.
    /// </summary>
    private void Changed()
    {
        cfg.Save();
        BuildLayerPanel();
        BuildMapLayers();
        layersChanged();
    }

    public void SetParty(IReadOnlyList<PartyMember> party)
    {
        // Skips the repaint only when there is nothing to clear and nothing to add.
        if (party.Count == 0 && PartyMarks.Marks.Count == 0) return;
        PartyMarks.Marks.Clear();
        foreach (var m in party)
            PartyMarks.Marks.Add(new MarkerLayer.Mark(Img(new Point(m.Y, m.X)), "🦖", MainWindow.PartyColor,
                m.Name + " (" + m.Cls + ") · ปาร์ตี้", false, false, m.Cls,
                (m.Leader ? "★ " : "") + m.Name + ((m.Look?.Sup ?? false) ? " 💎" : ""),
                Looks.FrameTurning(m.Look?.Frame), Looks.Name(m.Look?.Color)));
        PartyMarks.Scale = scale;
        PartyMarks.InvalidateVisual();
    }

    public void SetLook(Look? look)
    {
        // Without a frame the ring and tag border are white. A colour name switches the tag to a
        // dark background, and no colour keeps the pink one.
        var frame = Looks.FrameTurning(look?.Frame);
        MeRing.Fill = frame ?? Brushes.White;
        var name = Looks.Name(look?.Color);
        MeTag.Background = name != null
            ? new SolidColorBrush(Color.FromRgb(30, 41, 59))
            : new SolidColorBrush(Color.FromRgb(255, 128, 151));
        MeName.Foreground = name ?? Brushes.White;
        MeTag.BorderBrush = frame ?? Brushes.White;
    }

    public void VisitedChanged()
    {
        // Forces a redraw even when the scale, visited count and enabled zone layers are
        // unchanged.
        visitKey = "";
        DrawVisited();
    }

    private void DrawVisited()
    {
        // The redraw key combines scale, the number of visited entries and the keys of the enabled
        // zone layers; ticks are rebuilt only when one of these changes.
        string key = $"{scale:F5}|{cfg.Visited.Count}|{string.Join(",", MapData.Layers.Where(l => l.IsZone && MapData.IsOn(cfg, l)).Select(l => l.Key))}";
        if (key == visitKey) return;
        visitKey = key;
        VisitLayer.Children.Clear();
        foreach (string visited in cfg.Visited)
        {
            // Each entry is a zone-layer key and a zone index joined by ':'.
            string[] parts = visited.Split(':');
            var layer = MapData.Layers.FirstOrDefault(l => l.IsZone && l.Key == parts[0]);
            // Entries for unknown or disabled layers, non-numeric indexes or indexes past the zone
            // list are skipped.
            if (layer == null || !MapData.IsOn(cfg, layer) || !int.TryParse(parts[1], out int i) || i >= layer.Zones.Count) continue;
            var centre = MapData.Centre(layer.Zones[i].Item2);
            // Ticks are placed at scaled positions rather than through the world scale transform,
            // so they stay 22 px at every zoom; this is why a rescale redraws them.
            var at = ScaledImg(centre.X, centre.Y);
            var tick = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Background = new SolidColorBrush(layer.Color),
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(2.5),
                ToolTip = "ผ่านแล้ว: " + layer.Name + " · " + layer.Zones[i].Item1,
                Child = new TextBlock
                {
                    Text = "✓",
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -2, 0, 0),
                },
            };
            // The 11 px offsets centre the 22 px circle on the zone centre.
            Canvas.SetLeft(tick, at.X - 11);
            Canvas.SetTop(tick, at.Y - 11);
            VisitLayer.Children.Add(tick);
        }
    }

    /// <summary>
    /// Picture pixels times the current scale, for overlays that are drawn without the world scale
    /// transform.
    /// </summary>
    private Point ScaledImg(double lat, double lng)
    {
        var p = Img(new Point(lat, lng));
        return new Point(p.X * scale, p.Y * scale);
    }

    /// <summary>Guide marker, a dashed line from you to it and the distance.</summary>
    private void DrawGuide()
    {
        double[]? mark = cfg.Mark is { Length: 2 } m ? m : null;
        // The key rounds both ends to whole units and includes `Have` and scale. `Frame` calls
        // this on every tick, but the layer is rebuilt only when one of those changes.
        string key = mark == null ? "none" : $"{mark[0]:F0},{mark[1]:F0},{state.Lat:F0},{state.Lng:F0},{state.Have},{scale:F5}";
        if (key == guideKey) return;
        guideKey = key;
        GuideLayer.Children.Clear();
        // With no mark the layer stays empty.
        if (mark == null) return;

        var at = ScaledImg(mark[0], mark[1]);
        var pink = new SolidColorBrush(Color.FromRgb(255, 95, 163));
        if (state.Have)
        {
            var me = ScaledImg(state.Lat, state.Lng);
            // A wider, semi-transparent white line under the dashed pink one keeps the route
            // visible on any background.
            GuideLayer.Children.Add(new Line
            {
                X1 = me.X, Y1 = me.Y, X2 = at.X, Y2 = at.Y,
                Stroke = Brushes.White,
                StrokeThickness = 5,
                Opacity = 0.7,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            });
            GuideLayer.Children.Add(new Line
            {
                X1 = me.X, Y1 = me.Y, X2 = at.X, Y2 = at.Y,
                Stroke = pink,
                StrokeThickness = 3,
                StrokeDashArray = new DoubleCollection { 2, 1.5 },
                StrokeDashCap = PenLineCap.Round,
            });
        }
        var dot = new Ellipse
        {
            Width = 18,
            Height = 18,
            Fill = pink,
            Stroke = Brushes.White,
            StrokeThickness = 3,
        };
        // The 9 px offsets centre the 18 px dot on the mark.
        Canvas.SetLeft(dot, at.X - 9);
        Canvas.SetTop(dot, at.Y - 9);
        GuideLayer.Children.Add(dot);

        if (state.Have)
        {
            // Straight-line distance in world units, divided by 100 and shown as metres. Example:
            // offsets of 30000 and 40000 give 500 m, and 150000 gives 1500, which shows as "1.5
            // กม.".
            double metres = Math.Sqrt(Math.Pow(mark[0] - state.Lat, 2) + Math.Pow(mark[1] - state.Lng, 2)) / 100;
            var label = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 1, 6, 1),
                Child = new TextBlock
                {
                    Text = metres >= 1000 ? $"{metres / 1000:0.0} กม." : $"{metres:0} ม.",
                    FontWeight = FontWeights.Bold,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                },
            };
            Canvas.SetLeft(label, at.X + 12);
            Canvas.SetTop(label, at.Y - 10);
            GuideLayer.Children.Add(label);
        }
    }

    private void Relayout()
    {
        // All pans pass through here, so the picture always covers the view or is centred on an
        // axis where it is smaller.
        pan = Clamped(pan);
        WorldScale.ScaleX = WorldScale.ScaleY = scale;
        // The map, the markers and the own marker share one pan so they move together.
        WorldPan.X = MarksPan.X = MePan.X = pan.X;
        WorldPan.Y = MarksPan.Y = MePan.Y = pan.Y;

        // The visible region in the pan-removed, scaled coordinates the marker layers draw in.
        var visible = new Rect(-pan.X, -pan.Y, View.Width, View.Height);
        bool rescaled = Math.Abs(drawnScale - scale) > 1e-9;
        // Marker layers repaint only after a zoom change or once the view leaves the drawn area,
        // not on every small pan.
        if (rescaled || !drawnArea.Contains(visible))
        {
            var area = visible;
            // Growing by 0.75 of the view on each side makes the area 2.5 times the view per axis,
            // so an 838 px view gets a 2095 px area.
            area.Inflate(View.Width * 0.75, View.Height * 0.75);
            drawnArea = area;
            foreach (var layer in new[] { Marks, LiveMarks, AdminMarks, PartyMarks, EventMarks })
            {
                layer.Area = area;
                layer.InvalidateVisual();
            }
        }
        if (rescaled)
        {
            drawnScale = scale;
            // A stroke of 2.2 / scale stays about 2.2 view pixels wide at any zoom, because the
            // polygons sit under the world scale transform.
            foreach (Polygon zone in ZoneLayer.Children) zone.StrokeThickness = 2.2 / scale;
            Marks.Scale = scale;
            Marks.MinorFrom = fitScale * 2.5;
            Marks.InvalidateVisual();
            LiveMarks.Scale = scale; LiveMarks.InvalidateVisual();
            AdminMarks.Scale = scale; AdminMarks.InvalidateVisual();
            EventMarks.Scale = scale; EventMarks.InvalidateVisual();
            PartyMarks.Scale = scale; PartyMarks.InvalidateVisual();
            // Visited ticks are placed at scaled positions, so they must follow a zoom change.
            DrawVisited();
            // The own marker is also placed at scaled positions and is re-placed on the next
            // `Frame`.
            lastMe = new Point(double.NaN, double.NaN);
        }
    }

    private void Frame()
    {
        // Without a position the marker and tag are hidden and only the status text is set.
        Me.Visibility = MeTag.Visibility = state.Have ? Visibility.Visible : Visibility.Collapsed;
        if (!state.Have)
        {
            WhereText.Text = "ยังไม่ได้อยู่ในเซิร์ฟ";
            return;
        }
        var img = Img(new Point(state.Lat, state.Lng));
        // Following pauses during a drag so the user's pan is not fought on every tick.
        if (follow && !dragging)
        {
            var want = Clamped(new System.Windows.Vector(View.Width / 2 - img.X * scale, View.Height / 2 - img.Y * scale));
            // Moves smaller than 0.3 px are ignored to avoid a `Relayout` on every tick.
            if ((want - pan).Length > 0.3)
            {
                pan = want;
                Relayout();
            }
        }
        var at = new Point(img.X * scale, img.Y * scale);
        // The marker is re-placed only after it moves more than 0.2 px, or after a forced reset to
        // NaN.
        if (double.IsNaN(lastMe.X) || (at - lastMe).Length > 0.2)
        {
            lastMe = at;
            Canvas.SetLeft(Me, at.X - 15);
            Canvas.SetTop(Me, at.Y - 15);
            Canvas.SetLeft(MeTag, at.X + 16);
            Canvas.SetTop(MeTag, at.Y - 10);
        }
        DrawGuide();
        // The heading cone turns only on changes over 0.3 degrees and is hidden, not removed, when
        // no facing is known.
        if (Math.Abs(ConeRot.Angle - state.Rot) > 0.3) ConeRot.Angle = state.Rot;
        Cone.Opacity = state.HasFacing ? 1 : 0;
        if (MeName.Text != state.Name) MeName.Text = state.Name;

        // Zone lookup and text building run at most four times a second; only the first zone found
        // is named.
        if ((DateTime.UtcNow - zoneCheck).TotalMilliseconds > 250)
        {
            zoneCheck = DateTime.UtcNow;
            var zones = MapData.ZonesAt(state.Lat, state.Lng);
            WhereText.Text = $"📍 Lat {state.Lat:N0}  Long {state.Lng:N0}"
                + (zones.Count > 0 ? "\n" + zones[0].Item1.Name + ": " + zones[0].Item2 : "")
                + PrimeLines();
        }
    }

    /// <summary>Prime checklist for the side panel (empty until the 10 flags are known).</summary>
    private string PrimeLines()
    {
        string? prime = state.Prime;
        // Without exactly ten flags no checklist is shown.
        if (prime == null || prime.Length != 10) return "";
        var sb = new StringBuilder($"\n\n✦ Prime {prime.Count(c => c == '1')}/10" + (state.PrimeOk ? " · มีสิทธิ์ ✓" : ""));
        for (int i = 0; i < 10; i++)
        {
            sb.Append($"\n{(prime[i] == '1' ? "✓" : "✗")} {i + 1}. {PrimeNames[i]}");
            var zones = state.Zones;
            // Flags five and six also show progress, capped at the requirement; patrol 5 of 4
            // shows as "(4/4)".
            if (zones != null && (i == 4 || i == 5))
                sb.Append(i == 4
                    ? $" ({Math.Min(zones.Migration, zones.MigrationNeed)}/{zones.MigrationNeed})"
                    : $" ({Math.Min(zones.Patrol, zones.PatrolNeed)}/{zones.PatrolNeed})");
        }
        return sb.ToString();
    }

    /// <summary>Keeps the map covering the view; centres an axis when the map is smaller than the view.</summary>
    private System.Windows.Vector Clamped(System.Windows.Vector p)
    {
        // On an axis where the scaled map fits, it is centred. Otherwise the pan is limited to
        // between view − map and 0. Example: an 800 px view and a 2000 px map allow −1200 to 0.
        double Axis(double v, double view, double map) =>
            map <= view ? (view - map) / 2 : Math.Clamp(v, view - map, 0);
        return new System.Windows.Vector(Axis(p.X, View.Width, MapImg.Width * scale), Axis(p.Y, View.Height, MapImg.Height * scale));
    }

    private void ZoomAt(Point screen, double factor)
    {
        // The zoom stays between fit and ten times fit, so zooming further in or out at a limit
        // changes nothing.
        double next = Math.Clamp(scale * factor, fitScale, fitScale * 10);
        // The picture point under `screen` is kept fixed. Example: at scale 1 with pan (0, 0),
        // zooming by 2 at (100, 100) moves pan to (−100, −100), so picture point (100, 100) stays
        // under the cursor.
        var world = (System.Windows.Vector)(screen - pan) / scale;
        scale = next;
        pan = (System.Windows.Vector)screen - world * scale;
        Relayout();
    }

    private void View_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!Interactive) return;
        e.Handled = true;
        // While following, the zoom is anchored at the view centre, because `Frame` will recentre
        // on the player anyway.
        if (follow)
        {
            // The wheel factors 1.25 and 0.8 are reciprocals, so one notch in and one out return
            // to the same zoom unless a limit clamped it.
            ZoomAt(new Point(View.Width / 2, View.Height / 2), e.Delta > 0 ? 1.25 : 0.8);
            return;
        }
        ZoomAt(e.GetPosition(View), e.Delta > 0 ? 1.25 : 0.8);
    }

    private void View_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!Interactive || e.ChangedButton != MouseButton.Left) return;
        dragging = true;
        // Any drag ends follow mode; `Follow_Click` or `ZoomToMe` turns it back on.
        follow = false;
        dragStart = e.GetPosition(View);
        panStart = pan;
        // Capture keeps move and up events coming when the pointer leaves the view mid-drag.
        View.CaptureMouse();
    }

    private void View_MouseMove(object sender, MouseEventArgs e)
    {
        if (!dragging) return;
        // If the button was released where no MouseUp arrived, the drag ends at the next move.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            StopDrag();
            return;
        }
        // Pan is the start pan plus the total mouse offset, so rounding does not build up over
        // many moves.
        pan = panStart + (e.GetPosition(View) - dragStart);
        Relayout();
    }

    private void View_MouseUp(object sender, MouseButtonEventArgs e) => StopDrag();

    private void StopDrag()
    {
        dragging = false;
        if (View.IsMouseCaptured) View.ReleaseMouseCapture();
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e) =>
        ZoomAt(new Point(View.Width / 2, View.Height / 2), 1.4);

    /// <summary>
    /// 1 / 1.4 undoes one zoom-in step exactly, unless a limit clamped it.
    /// </summary>
    private void ZoomOut_Click(object sender, RoutedEventArgs e) =>
        ZoomAt(new Point(View.Width / 2, View.Height / 2), 1 / 1.4);

    private void Follow_Click(object sender, RoutedEventArgs e)
    {
        follow = true;
        // A zoom below 2.5 times fit jumps to 3 times fit; closer zooms are kept.
        if (scale < fitScale * 2.5) scale = fitScale * 3;
        Relayout();
    }

    private void Fit_Click(object sender, RoutedEventArgs e)
    {
        // `FitAll` does not relayout by itself, so `Relayout` follows.
        FitAll();
        Relayout();
    }

    // Player rows of the Alt right-click menu, shown only when clicked on a player.
    // {target} = that player's Steam ID, {who} = their label. A non-empty Confirm asks first.
    private static readonly AppConfig.MenuItem[] PlayerMenu =
    {
        new("📍  วาปไปหา",              "act", "target={target}&do=goto",   "กำลังวาปไปหา…"),
        new("🧲  ดึงมาหาเรา",            "act", "target={target}&do=bring",  "กำลังดึงมา…"),
        new("💖  ฮีลเต็ม (เลือด อาหาร น้ำ)",  "act", "target={target}&do=heal",   "ฮีลแล้ว"),
        new("🪨  Unstuck (ช่วยออกจากจุดที่ติด)", "act", "target={target}&do=unstuck", "กำลัง unstuck…"),
        new("ℹ️  ดูข้อมูลไดโน",            "", "", "", "", "info"),
        new("👢  เตะออกจากเซิร์ฟ",          "act", "target={target}&do=kick",  "เตะแล้ว", "เตะ {who} ออกจากเซิร์ฟ?"),
    };

    // Spot rows for the right-clicked point. "-" is a separator; the last row is the
    // "clearbodies" special (asks first, then schedules the clear).
    private static readonly AppConfig.MenuItem[] SpotMenu =
    {
        new("🌀  วาปมาที่นี่   (Lat {lat} · Long {lng})", "tp", "x={x}&y={y}", "กำลังวาป…"),
        new("🥩  อีเวนต์ฝนซากที่นี่", "event", "type=carcass&x={x}&y={y}", "เริ่มฝนซากแล้ว"),
        new("🥭  อีเวนต์ฝนผลไม้ที่นี่", "event", "type=plants&x={x}&y={y}", "เริ่มฝนผลไม้แล้ว"),
        new("-", "", "", ""),
        new("🧹  เคลียร์ศพทั้งแมพ", "", "", "", "", "clearbodies"),
    };

    // Prime requirement labels, in the order of the 10 prime flags.
    internal static readonly string[] PrimeNames =
    {
        "เข้า Sanctuary ตอน Juvenile", // sanctuary before juvenile
        "เกิดจากรังผู้เล่นอื่น", // spawned from another player's nest
        "สารอาหาร A B Y ครบ", // nutritional completion
        "ไป Mass Migration", // mass migration
        "ไป Migration 2 จุด", // two migration points
        "ไป Patrol 4 จุด", // four patrol spots
        "ไม่เป็นหมัน", // not infertile
        "ไม่ติดกล้ามเนื้อกระตุก", // no muscle spasms
        "เลี้ยงลูกถึง Subadult", // raised offspring to sub adult
        "ไดโนตัวเล็ก", // small
    };

    // Swallows a lone Alt press so the context menu stays open.
    internal static void SwallowAlt(object sender, KeyEventArgs k)
    {
        // Only a bare Alt press arrives as `Key.System` with an Alt `SystemKey`; other system keys
        // pass through.
        if (k.Key == Key.System && k.SystemKey is Key.LeftAlt or Key.RightAlt) k.Handled = true;
    }

    internal static MenuItem MenuRow(string text, Func<Task> act)
    {
        var m = new MenuItem { Header = text };
        // Each click runs the row's action in an async void handler.
        m.Click += async (_, _) => await act();
        return m;
    }
}
