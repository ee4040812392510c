/*
 * A map overlay window that shows the player's position, map layers, party, live animals and a
 * waypoint guide. The constructor loads the map picture, sizes a square view to the screen and
 * hooks a render callback that calls Frame about 30 times a second while the window is visible.
 * Open switches between click-through hold mode and interactive mode by changing Win32 extended
 * styles; Close2 hides the window and hands focus back. Zoom and pan live in scale and pan;
 * Relayout pushes them to transforms and repaints marker layers only when zoom changes or the view
 * leaves the drawn margin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace SolriVan;

/// <summary>Map overlay with the player's live position. Click-through while held, interactive when toggled.</summary>
public partial class MapWindow : Window
{
    /// <summary>
    /// Extended window styles: TRANSPARENT lets clicks pass through, TOOLWINDOW keeps the window
    /// out of Alt+Tab, NOACTIVATE stops it taking focus.
    /// </summary>
    const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x8000000;
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int GetWindowLong(nint h, int i);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int SetWindowLong(nint h, int i, int v);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetForegroundWindow(nint h);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint h, out uint pid);

    readonly Settings cfg;
    readonly LiveState state;
    readonly Action layersChanged;
    /// <summary>
    /// Pixel width of the loaded map picture; Img scales MapData coordinates by imgPx / ImgW.
    /// </summary>
    readonly double imgPx;
    /// <summary>
    /// previous is the foreground window at Open, given focus back by Close2.
    /// </summary>
    nint hwnd, previous;
    /// <summary>
    /// fitScale is the zoom at which the whole picture width fits the view; zoom limits and Fit are
    /// relative to it.
    /// </summary>
    double viewSize, scale = 1, fitScale = 1;
    Vector pan;
    /// <summary>
    /// follow keeps the player centred in Frame; dragging pauses that.
    /// </summary>
    bool follow = true, dragging;
    Point dragStart;
    Vector panStart;
    /// <summary>
    /// Timestamps that throttle the zone lookup to 250 ms and frames to 33 ms.
    /// </summary>
    DateTime zoneCheck, lastFrame;
    /// <summary>
    /// -1 never matches a real scale, so the first Relayout rescales everything.
    /// </summary>
    double drawnScale = -1;
    /// <summary>
    /// NaN forces the Me dot to be repositioned on the next frame.
    /// </summary>
    Point lastMe = new(double.NaN, double.NaN);
    /// <summary>
    /// Area already painted by the marker layers, in scaled coordinates; starts empty so the first
    /// Relayout paints.
    /// </summary>
    Rect drawnArea = Rect.Empty;

    public bool IsShown => IsVisible;
    public bool Interactive { get; private set; }

    public MapWindow(Settings cfg, LiveState state, Action layersChanged)
    {
        this.cfg = cfg; this.state = state; this.layersChanged = layersChanged;
        InitializeComponent();
        // fast HUD mode: let the GPU compose this window
        if (cfg.FastHud) GpuWindow.Prepare(this);
        // v7.4: players every second (admins only), live events every 5 s
        adminPoll.Tick += async (_, _) =>
        {
            await PollPlayers();
            // Runs after PollPlayers finishes, when the current UTC second is a multiple of 5, so
            // roughly every fifth tick.
            if (DateTime.UtcNow.Second % 5 == 0) await PollEvents(); // v7.9: อีเวนต์
        };
        adminPoll.Start();

        var src = new BitmapImage(new Uri("pack://application:,,,/Assets/minimap.jpg"));
        MapImg.Source = src;
        // Only the width is kept; heights in the coordinate math come from ImgH / ImgW.
        imgPx = src.PixelWidth;
        MapImg.Width = src.PixelWidth; MapImg.Height = src.PixelHeight;

        // centred window sized to fit entirely in view, so full zoom-out = whole map
        double screen = SystemParameters.PrimaryScreenHeight;
        // Example: a 1080-pixel screen gives viewSize 842, a 838-pixel View, and for a
        // 2048-pixel-wide picture fitScale ≈ 0.409.
        viewSize = Math.Round(screen * 0.78);
        ViewFrame.Width = ViewFrame.Height = viewSize;
        View.Width = View.Height = viewSize - 4;
        fitScale = (viewSize - 4) / imgPx;

        BuildLayerPanel();
        BuildMapLayers();

        // Stores the Win32 handle once it exists; Open also fetches it if this has not run yet.
        SourceInitialized += (_, _) => hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

        // move dots on the UI thread (cheapest), redraw only on change; skip while hidden and cap at ~30 fps
        CompositionTarget.Rendering += (_, _) =>
        {
            // About 30 frames per second; nothing runs while hidden.
            if (!IsVisible || (DateTime.UtcNow - lastFrame).TotalMilliseconds < 33) return;
            lastFrame = DateTime.UtcNow; Frame();
        };
        // Esc goes through Close2 so focus is handed back as in other closes.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close2(); };
        View.MouseMove += (_, e) =>
        {
            // Same inverse mapping as View_RightClick, showing world coordinates under the cursor;
            // live markers win over static ones, and labels add no name line.
            var p = e.GetPosition(View) - pan;
            var ip = new Point(p.X / scale, p.Y / scale);
            double lat = MapData.LatMin + ip.Y / (imgPx * MapData.ImgH / MapData.ImgW) * (MapData.LatMax - MapData.LatMin);
            double lng = MapData.LongMin + ip.X / imgPx * (MapData.LongMax - MapData.LongMin);
            var cur = e.GetPosition(View); var vp = new Point(cur.X - pan.X, cur.Y - pan.Y);
            var near = LiveMarks.Near(vp) ?? Marks.Near(vp);
            CursorText.Text = $"{(near is { IsLabel: false } ? near.Name + "\n" : "")}เมาส์: Lat {lat:N0}  Long {lng:N0}";
        };
    }

    /// <summary>World to image pixels of the loaded map picture.</summary>
    Point Img(Point world)
    {
        var v = MapData.ToImg(world.X, world.Y);
        // Example: if ImgW were 4096 and the picture 2048 pixels wide, f would be 0.5.
        var f = imgPx / MapData.ImgW; // the drawings are scaled by this
        return new Point(v.X * f, v.Y * f);
    }

    // ---------------- show / hide ----------------

    public void Open(bool interactive)
    {
        Interactive = interactive;
        // Taken before Show so the game window, not this one, is remembered.
        previous = GetForegroundWindow();
        // Each open starts at the whole map with follow off.
        follow = false; scale = fitScale; pan = new(0, 0); // show the whole map
        Hint.Text = interactive
            ? $"{cfg.MapHotkey} หรือ Esc เพื่อปิด · ล้อเมาส์ซูม · ลากเพื่อเลื่อน · คลิกขวา = มาร์คจุดนำทาง"
            : $"ปล่อย {cfg.MapHotkey} เพื่อปิด";
        Controls.Visibility = interactive ? Visibility.Visible : Visibility.Collapsed;

        // Must come first: the style change below needs the window handle.
        Show(); // create the HWND
        if (hwnd == IntPtr.Zero) hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Layered and tool-window styles are always added; only the transparent and no-activate
        // bits differ by mode.
        int ex = GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_LAYERED | WS_EX_TOOLWINDOW;
        // Interactive clears click-through and no-activate so the window gets the mouse and keys;
        // hold mode sets them so the game keeps both.
        ex = interactive ? ex & ~WS_EX_TRANSPARENT & ~WS_EX_NOACTIVATE : ex | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE;
        SetWindowLong(hwnd, GWL_EXSTYLE, ex); // alt-tab hidden; hold-mode passes the mouse through
        if (cfg.FastHud) GpuWindow.AfterLayered(hwnd);
        if (interactive) { Activate(); Focus(); } // real key/mouse focus so Esc and drag work
        Relayout();
    }

    public void Close2()
    {
        Hide();
        if (!Interactive) return; // hold mode: leave the focus alone
        // show the window hidden behind this one again
        var prev = previous;
        // When nothing was remembered or the remembered window belongs to this process, focus goes
        // to the first process named like "TheIsle*" that has a main window.
        if (prev == IntPtr.Zero || (GetWindowThreadProcessId(prev, out uint pid) != 0 && pid == Environment.ProcessId))
        {
            var procs = Process.GetProcesses();
            prev = procs.Where(p => p.ProcessName.StartsWith("TheIsle", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.MainWindowHandle).FirstOrDefault(h => h != IntPtr.Zero);
            // Every Process object from the list is disposed, not just the match.
            foreach (var p in procs) p.Dispose();
        }
        if (prev != IntPtr.Zero) SetForegroundWindow(prev);
    }

    // ---------------- drawing ----------------

    void BuildMapLayers()
    {
        // Full rebuild of zones and static marks from the layers that are on and not IsNear.
        ZoneLayer.Children.Clear(); Marks.Marks.Clear();
        foreach (var layer in MapData.Layers.Where(l => MapData.IsOn(cfg, l) && !l.IsNear))
        {
            if (layer.IsZone)
            {
                foreach (var (name, pts) in layer.Zones)
                {
                    var pg = new Polygon
                    {
                        Stroke = new SolidColorBrush(layer.Color),
                        StrokeThickness = 2.0 / fitScale * 0.5, // in image px
                        ToolTip = layer.Name + ": " + name,
                    };
                    foreach (var p in pts) pg.Points.Add(Img(p));
                    ZoneLayer.Children.Add(pg);
                }
            }
            else foreach (var p in layer.Points) Marks.Marks.Add(new(Img(p.World), p.Glyph, p.Color, p.Name, layer.IsLabel, layer.Key == "water", null, null));
        }
        drawnScale = -1; Relayout();
    }

    // ---------------- layer list ----------------

    void BuildLayerPanel()
    {
        // The panel is rebuilt from scratch on each change so rows show the new on/off state.
        LayerList.Children.Clear();
        foreach (var group in MapData.Groups)
        {
            var layers = MapData.Layers.Where(l => l.Group == group).ToList();
            if (layers.Count == 0) continue;

            // group header: name + one button for the whole group
            var head = new DockPanel { Margin = new(0, 8, 0, 3) };
            var all = new Button { Content = "ทั้งหมด", Style = (Style)FindResource("Pill"), Height = 22, FontSize = 10.5, Padding = new(8, 0, 8, 0) };
            DockPanel.SetDock(all, Dock.Right);
            all.Click += (_, _) =>
            {
                // If every layer of the group is on, the button turns them all off; otherwise it
                // turns them all on.
                bool on = !layers.All(l => MapData.IsOn(cfg, l));
                foreach (var l in layers) cfg.Layers[l.Key] = on;
                Changed();
            };
            head.Children.Add(all);
            head.Children.Add(new TextBlock { Text = group, FontSize = 12.5, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 128, 151)), VerticalAlignment = VerticalAlignment.Center });
            LayerList.Children.Add(head);

            foreach (var l in layers)
            {
                bool on = MapData.IsOn(cfg, l);
                // The count shown is zones for zone layers and points for the others.
                int count = l.IsZone ? l.Zones.Count : l.Points.Count;
                var row = new Border
                {
                    CornerRadius = new(12), Padding = new(8, 4, 8, 4), Margin = new(0, 2, 0, 2), Cursor = Cursors.Hand,
                    Background = new SolidColorBrush(on ? Color.FromArgb(230, 255, 255, 255) : Color.FromArgb(85, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(on ? l.Color : Color.FromArgb(0, 0, 0, 0)), BorderThickness = new(1.5),
                };
                var line = new DockPanel();
                var glyph = new Border
                {
                    Width = 20, Height = 20, CornerRadius = new(10), Background = new SolidColorBrush(l.Color),
                    BorderBrush = Brushes.White, BorderThickness = new(1.5), Margin = new(0, 0, 8, 0),
                    Child = new TextBlock { Text = l.Glyph, FontFamily = new FontFamily("Segoe UI Emoji, Segoe UI Symbol"), FontSize = 10,
                        Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                };
                DockPanel.SetDock(glyph, Dock.Left);
                line.Children.Add(glyph);
                // on/off switch
                var toggle = new Border
                {
                    Width = 34, Height = 18, CornerRadius = new(9),
                    Background = new SolidColorBrush(on ? Color.FromRgb(255, 128, 151) : Color.FromRgb(226, 232, 240)),
                    Child = new Ellipse { Width = 14, Height = 14, Fill = Brushes.White,
                        HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left, Margin = new(2, 0, 2, 0) },
                };
                DockPanel.SetDock(toggle, Dock.Right);
                line.Children.Add(toggle);
                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(new TextBlock { Text = $"{l.Name}  ·  {count}", FontSize = 12,
                    FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = new SolidColorBrush(on ? Color.FromRgb(51, 65, 85) : Color.FromRgb(148, 163, 184)) });
                if (l.Note != null)
                    text.Children.Add(new TextBlock { Text = l.Note, FontSize = 10,
                        Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)), TextWrapping = TextWrapping.Wrap });
                line.Children.Add(text);
                row.Child = line;
                // Clicking a row flips just that layer.
                row.MouseLeftButtonUp += (_, _) => { cfg.Layers[l.Key] = !MapData.IsOn(cfg, l); Changed(); };
                LayerList.Children.Add(row);
            }
        }
    }

    /// <summary>
    /// Saves first, then redraws the panel and map, then tells the owner so other views can follow.
    /// </summary>
    void Changed()
    {
        cfg.Save();
        BuildLayerPanel();
        BuildMapLayers();
        layersChanged();
    }

    // live AI animals and food near the player
    public void SetLive(IReadOnlyList<AiFeed.Animal> animals, IReadOnlyList<MapPoint> food)
    {
        // Markers are replaced each call, so an empty list clears the layer.
        LiveMarks.Marks.Clear();
        // food first, so animals stay on top
        foreach (var p in food) LiveMarks.Marks.Add(new(Img(p.World), p.Glyph, p.Color, p.Name, false, false, null, null));
        // Animals pass (Lat, Lng) to Img, the same order ScaledImg uses.
        foreach (var a in animals) LiveMarks.Marks.Add(new(Img(new Point(a.Lat, a.Lng)), a.Glyph, a.Color, a.Cls + " (สด)", false, false, null, null));
        LiveMarks.Scale = scale; LiveMarks.InvalidateVisual();
    }

    // ---------------- party mode (v7.4) ----------------

    public void SetParty(IReadOnlyList<PartyMember> party)
    {
        // Members pass (Y, X) to Img; the leader's short label gets a star.
        PartyMarks.Marks.Clear();
        foreach (var m in party)
            PartyMarks.Marks.Add(new(Img(new Point(m.Y, m.X)), "🦖", MainWindow.PartyColor, m.Name + " (" + m.Cls + ") · ปาร์ตี้",
                false, false, m.Cls, (m.Leader ? "★ " : "") + m.Name));
        PartyMarks.Scale = scale; PartyMarks.InvalidateVisual();
    }

    // ---------------- visited stamps ----------------

    string visitKey = "";

    /// <summary>
    /// Clearing the key makes DrawVisited rebuild even when the visited count is unchanged.
    /// </summary>
    public void VisitedChanged() { visitKey = ""; DrawVisited(); }

    void DrawVisited()
    {
        // The key changes with zoom, visited count or enabled zone layers; an entry swapped
        // without a count change needs VisitedChanged.
        var key = scale.ToString("F5") + "|" + cfg.Visited.Count + "|"
            + string.Join(",", MapData.Layers.Where(l => l.IsZone && MapData.IsOn(cfg, l)).Select(l => l.Key));
        if (key == visitKey) return;
        visitKey = key;
        VisitLayer.Children.Clear();
        foreach (var key2 in cfg.Visited)
        {
            // Entries are read as a layer key and a zone index separated by a colon; unknown or
            // disabled layers and indexes past the zone list are skipped.
            var parts = key2.Split(':');
            var layer = MapData.Layers.FirstOrDefault(l => l.IsZone && l.Key == parts[0]);
            if (layer == null || !MapData.IsOn(cfg, layer) || !int.TryParse(parts[1], out int i) || i >= layer.Zones.Count) continue;
            var c = MapData.Centre(layer.Zones[i].Pts);
            // Stamps sit in scaled coordinates, not under the world transform, so they are rebuilt
            // on every zoom change.
            var at = ScaledImg(c.X, c.Y);
            var mark = new Border
            {
                Width = 22, Height = 22, CornerRadius = new(11), Background = new SolidColorBrush(layer.Color),
                BorderBrush = Brushes.White, BorderThickness = new(2.5),
                ToolTip = "ผ่านแล้ว: " + layer.Name + " · " + layer.Zones[i].Name,
                Child = new TextBlock { Text = "✓", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, -2, 0, 0) },
            };
            Canvas.SetLeft(mark, at.X - 11); Canvas.SetTop(mark, at.Y - 11);
            VisitLayer.Children.Add(mark);
        }
    }

    /// <summary>
    /// Image pixels times zoom; pan is left to the layer transforms.
    /// </summary>
    Point ScaledImg(double lat, double lng) { var p = Img(new Point(lat, lng)); return new(p.X * scale, p.Y * scale); }

    // ---------------- navigation guide (line to destination) ----------------

    string guideKey = "";

    void DrawGuide()
    {
        // The mark counts only when it is exactly two numbers.
        var d = cfg.Mark is [double a, double b] ? (lat: a, lng: b) : ((double lat, double lng)?)null;
        // Rounded to whole units, so movement of less than one unit does not redraw the line.
        var key = d is null ? "none" : $"{d.Value.lat:F0},{d.Value.lng:F0},{state.Lat:F0},{state.Lng:F0},{state.Have},{scale:F5}";
        if (key == guideKey) return;
        guideKey = key;
        GuideLayer.Children.Clear();
        if (d is null) return;
        var dest = ScaledImg(d.Value.lat, d.Value.lng);
        var pink = new SolidColorBrush(Color.FromRgb(255, 95, 163));
        if (state.Have)
        {
            var me = ScaledImg(state.Lat, state.Lng);
            // A wider white line under the pink dashes keeps the route visible on any background.
            GuideLayer.Children.Add(new Line { X1 = me.X, Y1 = me.Y, X2 = dest.X, Y2 = dest.Y,
                Stroke = Brushes.White, StrokeThickness = 5, Opacity = 0.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
            GuideLayer.Children.Add(new Line { X1 = me.X, Y1 = me.Y, X2 = dest.X, Y2 = dest.Y,
                Stroke = pink, StrokeThickness = 3, StrokeDashArray = [2.0, 1.5], StrokeDashCap = PenLineCap.Round });
        }
        var pin = new Ellipse { Width = 18, Height = 18, Fill = pink, Stroke = Brushes.White, StrokeThickness = 3 };
        Canvas.SetLeft(pin, dest.X - 9); Canvas.SetTop(pin, dest.Y - 9);
        GuideLayer.Children.Add(pin);
        if (state.Have)
        {
            // game units to metres (100 units per metre)
            double m = Math.Sqrt(Math.Pow(d.Value.lat - state.Lat, 2) + Math.Pow(d.Value.lng - state.Lng, 2)) / 100;
            var tag = new Border { Background = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)), CornerRadius = new(8), Padding = new(6, 1, 6, 1),
                Child = new TextBlock { Text = m >= 1000 ? $"{m/1000:0.0} กม." : $"{m:0} ม.", FontWeight = FontWeights.Bold, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)) } };
            Canvas.SetLeft(tag, dest.X + 12); Canvas.SetTop(tag, dest.Y - 10);
            GuideLayer.Children.Add(tag);
        }
    }

    void Relayout()
    {
        WorldScale.ScaleX = WorldScale.ScaleY = scale;
        // Only transforms move on pan, so pans do not rebuild vectors.
        WorldPan.X = MarksPan.X = MePan.X = pan.X; // pan lives on transforms only: never re-layout vectors per pan
        WorldPan.Y = MarksPan.Y = MePan.Y = pan.Y;
        // Visible area in scaled coordinates: the pan is undone by negating it.
        var area = new Rect(-pan.X, -pan.Y, View.Width, View.Height);
        if (Math.Abs(drawnScale - scale) > 1e-9 || !drawnArea.Contains(area))
        {
            // redraw only what changed: a new zoom, or a pan past the drawn margin
            var drawn = area; drawn.Inflate(View.Width * 0.75, View.Height * 0.75);
            drawnArea = drawn;
            foreach (var ml in new[] { Marks, LiveMarks, AdminMarks, PartyMarks, EventMarks })
            { ml.Area = drawn; ml.InvalidateVisual(); }
        }
        if (Math.Abs(drawnScale - scale) > 1e-9)
        {
            drawnScale = scale;
            // Dividing by scale keeps zone borders about 2.2 screen pixels wide at any zoom.
            foreach (Polygon pg in ZoneLayer.Children) pg.StrokeThickness = 2.2 / scale;
            Marks.Scale = scale; Marks.InvalidateVisual();
            LiveMarks.Scale = scale; LiveMarks.InvalidateVisual();
            AdminMarks.Scale = scale; AdminMarks.InvalidateVisual();
            EventMarks.Scale = scale; EventMarks.InvalidateVisual();
            PartyMarks.Scale = scale; PartyMarks.InvalidateVisual();
            DrawVisited();
            // Forces the Me dot to move to its position at the new zoom.
            lastMe = new(double.NaN, double.NaN);
        }
    }

    void Frame()
    {
        Me.Visibility = MeTag.Visibility = state.Have ? Visibility.Visible : Visibility.Collapsed;
        // Shown when no live position is known; the dot, tag and guide updates are skipped.
        if (!state.Have) { WhereText.Text = "ยังไม่ได้อยู่ในเซิร์ฟ"; return; }
        var p = Img(new Point(state.Lat, state.Lng));

        if (follow && !dragging)
        {
            // Pan that puts the player at the centre of the view; changes under 0.3 pixels are
            // ignored to avoid relayouts.
            var want = new Vector(View.Width / 2 - p.X * scale, View.Height / 2 - p.Y * scale);
            if ((want - pan).Length > 0.3) { pan = want; Relayout(); }
        }

        var pw = new Point(p.X * scale, p.Y * scale);
        // The dot moves only after more than 0.2 pixels of travel.
        if (double.IsNaN(lastMe.X) || (pw - lastMe).Length > 0.2)
        {
            lastMe = pw;
            Canvas.SetLeft(Me, pw.X - 15); Canvas.SetTop(Me, pw.Y - 15);
            Canvas.SetLeft(MeTag, pw.X + 16); Canvas.SetTop(MeTag, pw.Y - 10);
        }
        DrawGuide();

        if (Math.Abs(ConeRot.Angle - state.Rot) > 0.3) ConeRot.Angle = state.Rot;
        Cone.Opacity = state.HasFacing ? 1 : 0;
        if (MeName.Text != state.Name) MeName.Text = state.Name;

        // zone under the player + prime list (a point-in-polygon per zone; keep it on a timer)
        if ((DateTime.UtcNow - zoneCheck).TotalMilliseconds > 250)
        {
            zoneCheck = DateTime.UtcNow;
            var zons = MapData.ZonesAt(state.Lat, state.Lng);
            WhereText.Text = $"📍 Lat {state.Lat:N0}  Long {state.Lng:N0}"
                + (zons.Count > 0 ? "\n" + zons[0].Layer.Name + ": " + zons[0].Name : "")
                + PrimeLines();
        }
    }

    /// <summary>
    /// Prime as 10 lines with a check or a cross.
    /// </summary>
    string PrimeLines()
    {
        var p = state.Prime;
        // Prime needs exactly ten characters; '1' means met and any other character shows a cross.
        if (p == null || p.Length != 10) return "";
        var sb = new System.Text.StringBuilder(
            $"\n\n✦ Prime {p.Count(c => c == '1')}/10{(state.PrimeOk ? " · มีสิทธิ์ ✓" : "")}");
        for (int i = 0; i < 10; i++)
            sb.Append($"\n{(p[i] == '1' ? "✓" : "✗")} {i + 1}. {PrimeNames[i]}");
        return sb.ToString();
    }

    // ---------------- interaction ----------------

    void ZoomAt(Point screen, double factor)
    {
        // Zoom stays between 0.9 and 10 times fitScale. Example: scale 1, pan 0, cursor (100,100),
        // factor 1.25 gives anchor (100,100) and pan (-25,-25), so the point under the cursor
        // stays put.
        double ns = Math.Clamp(scale * factor, fitScale * 0.9, fitScale * 10);
        var anchor = (Vector)(screen - pan) / scale; // keep the point under the cursor
        scale = ns;
        pan = (Vector)screen - anchor * scale;
        Relayout();
    }

    void View_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!Interactive) return;
        if (follow)
        { // following the player: zoom about their dot
            // While following, zoom about the centre, where Frame keeps the player.
            ZoomAt(new(View.Width / 2, View.Height / 2), e.Delta > 0 ? 1.25 : 0.8);
            return;
        }
        ZoomAt(e.GetPosition(View), e.Delta > 0 ? 1.25 : 0.8);
    }

    void View_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!Interactive) return;
        // Pressing on the map stops following so the drag is not undone by Frame.
        dragging = true; follow = false;
        dragStart = e.GetPosition(View); panStart = pan;
        View.CaptureMouse();
    }

    void View_MouseMove(object sender, MouseEventArgs e)
    {
        if (!dragging) return;
        // Pan is the start pan plus the mouse travel since the press.
        pan = panStart + (e.GetPosition(View) - dragStart);
        Relayout();
    }

    void View_MouseUp(object sender, MouseButtonEventArgs e) { dragging = false; View.ReleaseMouseCapture(); }

    void ZoomIn_Click(object sender, RoutedEventArgs e) => ZoomAt(new(View.Width / 2, View.Height / 2), 1.4);
    void ZoomOut_Click(object sender, RoutedEventArgs e) => ZoomAt(new(View.Width / 2, View.Height / 2), 1 / 1.4);

    void Follow_Click(object sender, RoutedEventArgs e)
    {
        follow = true;
        // Following at low zoom jumps to 3 times fitScale; anything from 2.5 times up is kept.
        if (scale < fitScale * 2.5) scale = fitScale * 3;
        Relayout();
    }

    /// <summary>
    /// Back to the whole-map view, as on Open.
    /// </summary>
    void Fit_Click(object sender, RoutedEventArgs e) { follow = false; scale = fitScale; pan = new(0, 0); Relayout(); }
}
