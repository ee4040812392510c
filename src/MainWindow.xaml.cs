/*
 * Main HUD overlay window. LiveFeed snapshots reach OnMe on the dispatcher thread. OnMe fills the
 * bars, gauges, pills and the minimap target. A 33 ms frame timer eases the pin toward that
 * target, scrolls the minimap layers, and repaints through D2DHud when that path is on. A
 * one-second presence timer treats a snapshot seen within 6 s as "in server", which shows or hides
 * the HUD and allows voice. Global hotkeys use RegisterHotKey or a fallback hook, and FocusPoll
 * decides when game-only keys are bound. The launcher and big map are created lazily, one each,
 * and share cfg and State.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SolriVan;

public partial class MainWindow : Window
{
    /// <summary>
    /// Read-only view of inServer, which UpdatePresence flips when snapshots start or stop arriving
    /// within the 6 s window.
    /// </summary>
    public bool InServer => inServer;
    /// <summary>
    /// One (stat key, setter) pair per gauge built by BuildGauges. The list is cleared on every
    /// rebuild, so only setters for the gauges now on screen are called.
    /// </summary>
    private readonly List<(string key, Action<double> set)> gaugeSetters = new();
    private Panel gaugePanel;   // rings/blocks/segments row: MapColumn (below the minimap) or StatsColumn (below Bars)

    /// <summary>
    /// Loaded once and handed to the feeds, voice, launcher and child windows as `() =&gt; cfg`, so
    /// they all read this same object; cfg.Save() writes it back.
    /// </summary>
    private readonly Settings cfg = Settings.Load();
    public readonly LiveState State = new LiveState();
    private readonly LiveFeed feed;
    private readonly AiFeed aiFeed;
    private readonly VoiceClient voice;
    private readonly SanctuaryWarning sanctWarn = new SanctuaryWarning();
    private readonly ToastWindow questToasts = new ToastWindow(true);

    /// <summary>
    /// Every 500 ms: re-asserts click-through, polls animals while something shows them, and
    /// (second handler) polls food on every tenth tick.
    /// </summary>
    private readonly DispatcherTimer aiPoll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Update check cadence; CheckUpdate also runs once at load.
    /// </summary>
    private readonly DispatcherTimer update = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Drives UpdatePresence, WatchGameClosed and the DiscordRpc feed.
    /// </summary>
    private readonly DispatcherTimer presence = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Started only when the map key is in "hold" mode; PollHold samples the physical key state at
    /// this rate.
    /// </summary>
    private readonly DispatcherTimer holdPoll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
    /// <summary>
    /// Started by the first ApplyHotkeys call and never stopped; FocusPoll re-binds keys only when
    /// the foreground verdict changes.
    /// </summary>
    private readonly DispatcherTimer focusPoll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Render priority at about 30 fps; Animate and RenderD2D each apply their own throttles on top
    /// of this interval.
    /// </summary>
    private readonly DispatcherTimer frameTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };

    /// <summary>
    /// Starts true so the first UpdatePresence, with no snapshot yet, sees a change and hides the
    /// HUD.
    /// </summary>
    private bool inServer = true;
    /// <summary>
    /// Time of the last non-null snapshot; "in game" means within 6 s of this.
    /// </summary>
    private DateTime lastInGame = DateTime.MinValue;
    /// <summary>
    /// Time of the last GhostSeen event; keeps voice allowed for 6 s even without a snapshot.
    /// </summary>
    private DateTime lastGhost = DateTime.MinValue;
    /// <summary>
    /// HUD hidden by the user (hotkey or tray); the HUD shows only when inServer &amp;&amp;
    /// !userHidden.
    /// </summary>
    private bool userHidden;
    /// <summary>
    /// Set on entering the server and cleared by WatchGameClosed, so the launcher reappears once
    /// per session end.
    /// </summary>
    private bool wasInGame;
    private bool voiceOn;
    private nint hwnd;
    private TrayIcon tray;
    /// <summary>
    /// Toggled by Ctrl+F8: click-through off, window draggable, and the position saved when it
    /// turns off.
    /// </summary>
    private bool moveMode;
    private KeyHintWindow hints;
    /// <summary>
    /// Set by the HUD toggle key; reset on each server entry except the first after an update.
    /// </summary>
    private bool hintsDismissed;
    private PartyWindow partyWin;
    /// <summary>
    /// Latest party from the snapshot; replaced with an empty array rather than null when the
    /// snapshot has none.
    /// </summary>
    private IReadOnlyList<PartyMember> partyNow = Array.Empty<PartyMember>();
    private D2DHud d2d;

    /// <summary>
    /// Previous prime string, dino key and PrimeOk, diffed by CheckPrimeQuests against the next
    /// snapshot.
    /// </summary>
    private string lastPrime;
    private string lastPrimeDino;
    private bool lastPrimeOk;

    /// <summary>
    /// Per stat: the fill border whose Width is animated, its percent text, and the track whose
    /// ActualWidth sets the full width.
    /// </summary>
    private readonly Dictionary<string, (Border fill, TextBlock pct, Border track)> bars = new();
    private readonly List<TextBlock> barLabels = new();

    // Smoothed player position/heading on the minimap.
    private double fromLat, fromLng, toLat, toLng;
    /// <summary>
    /// Heading in degrees the cone turns toward: camera yaw + 90, or the direction of travel;
    /// Animate eases State.Rot to it.
    /// </summary>
    private double targetRot;
    /// <summary>
    /// Position where the travel heading was last taken; a new heading needs more than 2 image
    /// pixels of movement from here.
    /// </summary>
    private (double lat, double lng) moveAnchor;
    private DateTime lastMove;
    /// <summary>
    /// Interval between the last two distinct samples, clamped to 16–1000 ms in OnMe.
    /// </summary>
    private double gapMs = 100;
    private DateTime sampleT = DateTime.UtcNow;
    private DateTime lastFrame = DateTime.UtcNow;
    /// <summary>
    /// NaN so the first Animate comparison never matches (NaN == NaN is false) and the first frame
    /// always positions the layers.
    /// </summary>
    private double lastOx = double.NaN, lastOy = double.NaN;

    /// <summary>
    /// -1 means unknown; PollOnline resets both to -1 on any failure.
    /// </summary>
    private int onlineNow = -1, onlineMax = -1;
    /// <summary>
    /// Species whose icon is loaded; null means the round logo is shown.
    /// </summary>
    private string iconFor;
    /// <summary>
    /// lookApplied makes the first ApplyLook run even when the incoming look equals the initial
    /// null lastLook.
    /// </summary>
    private Look lastLook;
    private bool lookApplied;

    /// <summary>
    /// Stat table: key, Thai label, badge/icon colour, fill colour, SVG path for the icon. The
    /// order here is the order of bars and gauges.
    /// </summary>
    private static readonly (string key, string label, string icon, string fill, string geom)[] BarDefs =
    {
        ("health", "พลังชีวิต", "#FF6FA8", "#FF6FA8", "M12 20s-7-4.4-7-10a4 4 0 0 1 7-2.6A4 4 0 0 1 19 10c0 5.6-7 10-7 10z"),
        ("stamina", "พลังงาน", "#A78BFA", "#A78BFA", "M13 3L5 13h6l-1 8 8-10h-6z"),
        ("hunger", "อาหาร", "#FFA36C", "#FFA36C", "M15.5 3.5a5 5 0 0 1 5 5c0 3-2.6 5.4-5.5 5.4H13l-4.2 4.2a2 2 0 1 1-2.6 2.6 2 2 0 1 1-2.6-2.6 2 2 0 1 1 2.6-2.6L10.4 11V9a5.4 5.4 0 0 1 5.1-5.5z"),
        ("thirst", "น้ำ", "#47B3F0", "#47B3F0", "M12 3s6 6.6 6 11a6 6 0 0 1-12 0c0-4.4 6-11 6-11z"),
        ("growth", "เติบโต", "#3DBF7E", "#6FD3A0", "M12 21v-9 M12 12c0-4 3-6.5 7-6.5 0 4-3 6.5-7 6.5z M12 14c0-3.2-2.4-5.2-5.6-5.2 0 3.2 2.4 5.2 5.6 5.2z"),
    };
    /// <summary>
    /// Launcher pages captured in promo mode, in file order (app-01-home.png, app-02-server.png,
    /// …).
    /// </summary>
    private static readonly string[] PromoPages = { "home", "server", "map", "skin", "storage", "prime", "looks", "stats", "hud", "roles", "news", "help" };
    /// <summary>
    /// Class-name substrings, matched case-insensitively, that never raise the sanctuary warning.
    /// </summary>
    private static readonly string[] SanctuaryExempt = { "Troodon", "Hypsilophodon", "Beipiaosaurus", "Dryosaurus" };
    /// <summary>
    /// Eight Thai travel-direction labels, clockwise from north in 45° steps, indexed by
    /// round(heading / 45) % 8.
    /// </summary>
    private static readonly string[] Dirs = { "↑ เหนือ", "↗ ตอ.เฉียงเหนือ", "→ ตะวันออก", "↘ ตอ.เฉียงใต้", "↓ ใต้", "↙ ตต.เฉียงใต้", "← ตะวันตก", "↖ ตต.เฉียงเหนือ" };
    public static readonly Color PartyColor = Color.FromRgb(46, 196, 122);
    /// <summary>
    /// Same clockwise 45° order as Dirs, used for the camera-heading readout.
    /// </summary>
    private static readonly string[] Compass = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

    public MainWindow()
    {
        if (Environment.GetCommandLineArgs().Contains("--updated")) Thread.Sleep(1500);
        // Any App.ShowRequested opens the launcher on its home page.
        App.ShowRequested += () => ShowLauncher("home");

        voice = new VoiceClient(() => cfg);
        // Voice events are marshalled with BeginInvoke so UI elements are only touched on the
        // dispatcher thread.
        voice.StateChanged += () => Dispatcher.BeginInvoke(() => ShowVoiceState());
        voice.Failed += msg => Dispatcher.BeginInvoke(() => Mode.Text = "เสียง: " + msg);
        // Device changes come in bursts — restart the voice client once they have settled.
        var devicesSettled = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // Debounce: every DevicesChanged restarts this 1.5 s timer, so the tick fires once after
        // the last change. It restarts voice unless voice is not allowed or this is a HUD preview.
        devicesSettled.Tick += (_, _) =>
        {
            devicesSettled.Stop();
            if (!voice.Allowed || App.HudPreview) return;
            voice.StartInBackground();
        };
        voice.DevicesChanged += () => Dispatcher.BeginInvoke(() =>
        {
            devicesSettled.Stop();
            devicesSettled.Start();
        });

        Reporter.Start(() => cfg);
        Updater.CleanupOld();
        Installer.EnsureDesktopShortcutOnce(cfg);
        InitializeComponent();
        // The layered GPU window path is prepared only when the D2D HUD is off.
        if (GpuHud && !UseD2D) GpuWindow.Prepare(this);
        MapData.Load();
        UiScale.ScaleX = UiScale.ScaleY = cfg.Scale;
        if (!GpuHud && !UseD2D) Opacity = cfg.Opacity;
        // Ratio of minimap JPEG pixels to MapData image units. For example, a 2048 px JPEG over an
        // ImgW of 4096 gives 0.5.
        mmScale = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/minimap.jpg"), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).PixelWidth / MapData.ImgW;
        // The order matters: ApplyHudLayout hides the labels BuildBars created and inserts gauges
        // next to Bars, so both builds come first.
        SetHudPicture();
        BuildMinimapLayers();
        BuildBars();
        ApplyHudLayout();

        feed = new LiveFeed(() => cfg);
        aiFeed = new AiFeed(() => cfg);
        aiFeed.Updated += () => Dispatcher.BeginInvoke(() => DrawLiveAnimals());
        // The stopwatch measures the awaited poll too. Animals are fetched only while the HUD or
        // the big map is showing.
        aiPoll.Tick += async (_, _) =>
        {
            Perf.Run("clickthrough", KeepClickThrough);
            long t0 = Stopwatch.GetTimestamp();
            if (HudShown || bigMap?.IsShown == true) await aiFeed.Poll();
            Perf.Add("aipoll(await)", Stopwatch.GetTimestamp() - t0);
        };
        // Second handler on the same 500 ms timer; it counts ticks to poll food every 5 s.
        aiPoll.Tick += LiveFoodTick;

        // Only a timestamp; UpdatePresence reads it on the next presence tick.
        feed.GhostSeen += () => lastGhost = DateTime.UtcNow;
        // Snapshots arrive off the UI thread and are processed by OnMe on the dispatcher.
        feed.Changed += me => Dispatcher.BeginInvoke(() => Perf.Run("onme", () => OnMe(me)));
        // Captured by the Warp handler below, so it persists across calls.
        string lastWarpKind = "";
        feed.Warp += t => Dispatcher.BeginInvoke(() =>
        {
            // Only a change of warp kind (digits stripped) is announced, not every countdown tick.
            string kind = t == null ? "" : Regex.Replace(t, "[0-9]+", "");
            if (t != null && kind != lastWarpKind)
            {
                // ✨-prefixed texts play the teleport preview when the announce volume is above
                // zero. Any other text pings, with false passed when it starts with ❌.
                if (t.StartsWith("✨"))
                {
                    if (cfg.AnnounceVolume > 0) Announcer.Preview("teleport", cfg.AnnounceVolume);
                }
                else Announcer.Ping(cfg.AnnounceVolume, !t.StartsWith("❌"));
            }
            // A null text resets the kind to "", so the next message of any kind is announced
            // again.
            lastWarpKind = kind;
            WarpText.Text = t ?? "";
            var vis = t == null ? Visibility.Collapsed : Visibility.Visible;
            // Only a visibility flip changes the layout, so only then is a fast-rate repaint
            // requested.
            if (WarpPill.Visibility != vis) HudDirty();
            WarpPill.Visibility = vis;
        });
        feed.Role += role => Dispatcher.BeginInvoke(() => launcher?.ApplyRole(role));
        // Green dot when connected, red when not; on loss the class line shows a retry message
        // until the next snapshot replaces it.
        feed.Connection += up => Dispatcher.BeginInvoke(() =>
        {
            Dot.Fill = new SolidColorBrush(up ? Color.FromRgb(16, 185, 129) : Color.FromRgb(244, 63, 94));
            if (!up) Cls.Text = "เชื่อมต่อเซิร์ฟไม่ได้ กำลังลองใหม่…";
        });

        SoftRender.Use(this);
        Loaded += OnLoaded;
        // On the WPF path the window has a real ActualWidth only after its first render, so
        // placement waits for that.
        ContentRendered += (_, _) => PlaceWindow();
        frameTimer.Tick += (_, _) =>
        {
            Perf.Run("animate", Animate);
            Perf.Run("render", () => RenderD2D(false));
        };
        frameTimer.Start();
    }

    /// <summary>
    /// D2D is used when configured, and always in HUD preview.
    /// </summary>
    private bool UseD2D => cfg.D2DHud || App.HudPreview;

    /// <summary>
    /// On the WPF path Show raises Loaded, which runs OnLoaded. The D2D path never shows this
    /// window, so it creates the handle itself and calls OnLoaded directly for the hook, hotkeys
    /// and timers.
    /// </summary>
    public void Start()
    {
        if (!UseD2D) { Show(); return; }
        new WindowInteropHelper(this).EnsureHandle();
        d2d = new D2DHud(VisualTreeHelper.GetDpi(this).DpiScaleX);
        // The D2D window reports its own drags; these coordinates are what move mode saves.
        d2d.Moved += (l, t) => { hudLeft = l; hudTop = t; };
        Closed += (_, _) => d2d.Dispose();
        OnLoaded(this, new RoutedEventArgs());
        PlaceWindow();
        // Promo mode returns before showing the HUD; TakePromoShots renders the visuals to files
        // itself.
        if (App.PromoDir != null) { TakePromoShots(App.PromoDir); return; }
        if (App.HudPreview) SetHudShown(true);
    }

    /// <summary>
    /// The WPF path uses the window's visibility; the D2D path keeps its own flag.
    /// </summary>
    private bool HudShown => d2d == null ? IsVisible : hudShown;

    /// <summary>
    /// The WPF path only changes Visibility; its hint and party windows follow via the
    /// IsVisibleChanged handler added in OnLoaded. The D2D path syncs them here.
    /// </summary>
    private void SetHudShown(bool on)
    {
        if (d2d == null) { Visibility = on ? Visibility.Visible : Visibility.Hidden; return; }
        hudShown = on;
        // Forced paint before showing, so the window appears with current content instead of the
        // last frame.
        if (on) RenderD2D(true);
        d2d.Show(on);
        SyncHints();
        SyncParty();
    }

    /// <summary>
    /// Within 400 ms of motion it paints at most every 33 ms, otherwise at most every 500 ms. force
    /// skips both the throttle and the hidden check. Errors go to the Mode line instead of escaping
    /// the timer.
    /// </summary>
    private void RenderD2D(bool force = false)
    {
        if (d2d == null || (!hudShown && !force)) return;
        var now = DateTime.UtcNow;
        double gap = (now - lastMotion).TotalMilliseconds < 400 ? 33 : 500;
        if (!force && (now - lastD2D).TotalMilliseconds < gap) return;
        lastD2D = now;
        try { d2d.Render(Root, cfg.Opacity); }
        catch (Exception e) { Mode.Text = "HUD: " + e.Message; }
    }

    // full / compact — the level bars themselves. rings / blocks / segments are gauges built here;
    // any other style shows no bars at all.
    private void BuildGauges(string style)
    {
        // Removes the previous gauge row from whichever column holds it, before any new one is
        // built.
        if (gaugePanel?.Parent is Panel oldP) oldP.Children.Remove(gaugePanel);
        gaugePanel = null;
        gaugeSetters.Clear();
        if (style != "rings" && style != "blocks" && style != "segments") return;

        // Rings/blocks have two homes: under the map they sit centred below it and are scaled down;
        // otherwise they go into the stats column right after the bars.
        bool home = style is "rings" or "blocks" && cfg.GaugePlace == "under" && cfg.MapStyle != "hidden";
        // Under the map everything shrinks to 62%; for example, a ring goes from 50 px to 31 px.
        double k = home ? 0.62 : 1;

        // Segments stack one row per stat vertically; rings and blocks sit side by side.
        gaugePanel = style == "segments"
            ? new StackPanel()
            : new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = home ? new Thickness(0, 8, 0, 0) : new Thickness(0, 0, 0, 6),
                HorizontalAlignment = home ? HorizontalAlignment.Center : HorizontalAlignment.Left
            };
        foreach (var (key, _, icon, hex, geom) in BarDefs)
        {
            var brush = new SolidColorBrush(Hex(hex));
            if (style == "rings") gaugePanel.Children.Add(Ring(key, geom, Hex(icon), brush, k));
            else if (style == "blocks") gaugePanel.Children.Add(Block(key, geom, Hex(icon), brush, k));
            else gaugePanel.Children.Add(Segments(key, geom, Hex(icon), brush));
        }
        // Under the map the gauges become MapColumn's second child; otherwise they sit directly
        // after Bars in StatsColumn.
        if (home) MapColumn.Children.Insert(1, gaugePanel);
        else StatsColumn.Children.Insert(StatsColumn.Children.IndexOf(Bars) + 1, gaugePanel);
    }

    // The bars report every change here too, so the gauges follow them.
    private void SetGauges(string key, double v)
    {
        // Linear scan; each build adds one setter per stat, so one call per key.
        foreach (var (k, set) in gaugeSetters) if (k == key) set(v);
    }

    private static readonly Brush Navy = new SolidColorBrush(Color.FromRgb(35, 50, 92));   // outlines
    private static readonly Brush TrackFill = new SolidColorBrush(Color.FromArgb(89, 255, 255, 255));

    private static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Shared icon path, stretched uniformly into a size × size square with round caps and joins.
    /// </summary>
    private static System.Windows.Shapes.Path Glyph(string geometry, double size, Brush stroke) => new System.Windows.Shapes.Path
    {
        Data = Geometry.Parse(geometry),
        Stroke = stroke,
        StrokeThickness = 3,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        Stretch = Stretch.Uniform,
        Width = size,
        Height = size,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Bold white centred label with the window's Outline effect; the static Pct(double) near the
    /// end formats bar values instead.
    /// </summary>
    private TextBlock Pct(string text, double size) => new TextBlock
    {
        Text = text,
        FontSize = size,
        FontWeight = FontWeights.Bold,
        Foreground = Brushes.White,
        Effect = (Effect)Resources["Outline"],
        HorizontalAlignment = HorizontalAlignment.Center
    };

    // Ring: a donut whose arc is the stat — track ring + arc ring + icon, outlined navy.
    // The arc sweeps clockwise from 12 o'clock as the stat fills. k scales the whole ring.
    private UIElement Ring(string key, string geometry, Color icon, Brush fill, double k = 1)
    {
        // At k = 1, S = 50 and T = 6, so in the setter rr = (50 - 6) / 2 - 1.5 = 20.5 and the
        // centre c = 25.
        double S = 50 * k, T = 6 * k;      // ring size / arc stroke, px
        var panel = new StackPanel { Margin = new Thickness(0, 0, k < 1 ? 3 : 10, 0) };
        var stack = new Grid { Width = S, Height = S };
        // Back to front: navy outline ring (3 px wider than the arc), translucent track ring, arc,
        // icon.
        stack.Children.Add(new Ellipse { Stroke = Navy, StrokeThickness = T + 3, Fill = new SolidColorBrush(Color.FromArgb(85, 35, 50, 92)) });
        stack.Children.Add(new Ellipse { Stroke = TrackFill, StrokeThickness = T, Margin = new Thickness(1.5) });
        var arc = new System.Windows.Shapes.Path { Stroke = fill, StrokeThickness = T, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        stack.Children.Add(arc);
        stack.Children.Add(Glyph(geometry, 18 * k, new SolidColorBrush(icon)));
        panel.Children.Add(stack);
        var lbl = Pct("–", k < 1 ? 9.5 : 11);
        lbl.Margin = new Thickness(0, 2, 0, 0);
        panel.Children.Add(lbl);

        gaugeSetters.Add((key, v =>
        {
            // Worked example: v = 0.25 gives a = π/2, pt = (25 + 20.5, 25), the 3 o'clock point,
            // drawn as a small arc from 12 o'clock.
            double rr = (S - T) / 2 - 1.5, c = S / 2;
            // At 99.9% or more a whole ellipse is drawn; at 0.1% or less nothing is.
            if (v >= 0.999) arc.Data = new EllipseGeometry(new Point(c, c), rr, rr);   // a 360° arc segment cannot close
            else if (v <= 0.001) arc.Data = Geometry.Empty;
            else
            {
                double a = v * 2 * Math.PI;                    // sweep CLOCKWISE from 12
                var pt = new Point(c + rr * Math.Sin(a), c - rr * Math.Cos(a));
                var fig = new PathFigure { StartPoint = new Point(c, c - rr), IsClosed = false };
                // The large-arc flag is set past half, so v = 0.75 takes the 270° path, not the
                // 90° one.
                fig.Segments.Add(new ArcSegment(pt, new Size(rr, rr), 0, v > .5, SweepDirection.Clockwise, true));
                arc.Data = new PathGeometry { Figures = { fig } };
            }
            // Rounded to whole percent, e.g. 0.456 shows 46%.
            lbl.Text = $"{v * 100:0}%";
        }));
        return panel;
    }

    // Block: a rounded card with a navy border that fills from the bottom, with the stat's icon and
    // percentage over it.
    private UIElement Block(string key, string geometry, Color icon, Brush fill, double k = 1)
    {
        // Level height = (S - 5) × v; at k = 1 and v = 0.5 that is 43 × 0.5 = 21.5 px.
        double S = 48 * k;                                 // card size, px
        var panel = new StackPanel { Margin = new Thickness(0, 0, k < 1 ? 3 : 10, 0) };
        var stack = new Grid { Width = S, Height = S };
        // Anchored to the bottom with rounded lower corners; the card's ClipToBounds trims it to
        // the card's outline.
        var level = new Border { VerticalAlignment = VerticalAlignment.Bottom, Height = 0, Background = fill, CornerRadius = new CornerRadius(0, 0, 9, 9) };
        var card = new Border
        {
            CornerRadius = new CornerRadius(12 * k), BorderBrush = Navy, BorderThickness = new Thickness(2.5),
            Background = TrackFill, ClipToBounds = true, Child = new Grid { Children = { level } }
        };
        stack.Children.Add(card);
        stack.Children.Add(Glyph(geometry, 18 * k, Brushes.White));
        panel.Children.Add(stack);
        var lbl = Pct("–", k < 1 ? 9.5 : 11);
        lbl.Margin = new Thickness(0, 2, 0, 0);
        panel.Children.Add(lbl);

        gaugeSetters.Add((key, v =>
        {
            level.Height = Math.Max(0, (S - 5) * v);      // inner height (S less the 2.5px border each side)
            lbl.Text = $"{v * 100:0}%";
        }));
        return panel;
    }

    // Segments: 10 cells, each lit once the stat has reached its tenth — the partial last one fades.
    private UIElement Segments(string key, string geometry, Color icon, Brush fill)
    {
        // Worked example, v = 0.47: filled = 4.7. Cells 0–3 are full at opacity 1. Cell 4 gets the
        // fill colour at opacity 0.55 + 0.45 × 0.7 = 0.865. Cells 5–9 keep the track at opacity 1.
        const int n = 10;
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var tile = new Border
        {
            Width = 20, Height = 20, CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(icon),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(2), Margin = new Thickness(0, 0, 8, 0),
            Child = Glyph(geometry, 10, Brushes.White)
        };
        DockPanel.SetDock(tile, Dock.Left);
        row.Children.Add(tile);
        var pct = Pct("–", 12);
        pct.Width = 40;
        pct.TextAlignment = TextAlignment.Right;
        pct.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(pct, Dock.Right);
        row.Children.Add(pct);
        var frame = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var segs = new List<Border>();
        for (var i = 0; i < n; i++)
        {
            var seg = new Border { Width = 18, Height = 12, Margin = new Thickness(0, 0, 3, 0), CornerRadius = new CornerRadius(3), BorderBrush = Navy, BorderThickness = new Thickness(1.5), Background = TrackFill };
            segs.Add(seg);
            frame.Children.Add(seg);
        }
        row.Children.Add(frame);

        gaugeSetters.Add((key, v =>
        {
            double filled = v * n;
            for (var i = 0; i < n; i++)
            {
                // A cell is full once filled reaches its upper edge; cell i covers filled values i
                // to i+1.
                segs[i].Background = filled >= i + 1 ? fill : TrackFill;
                segs[i].Opacity = filled >= i + 1 || filled <= i ? 1 : 0.55 + 0.45 * (filled - i);
                if (filled > i && filled < i + 1) segs[i].Background = fill;   // the partial last one
            }
            pct.Text = $"{v * 100:0}%";
        }));
        return row;
    }

    // App.PromoDir: waits 10 s for the map data, then saves the HUD and each launcher page as its own
    // PNG and quits.
    private async void TakePromoShots(string dir)
    {
        // Waits a fixed 10 s. Any exception is written to error.txt. The app shuts down either
        // way.
        System.IO.Directory.CreateDirectory(dir);
        await Task.Delay(10_000);
        try
        {
            // The HUD gets its own layout pass; launcher pages are captured at their on-screen
            // size.
            SaveVisual(Root, System.IO.Path.Combine(dir, "hud.png"), true);
            var i = 1;
            foreach (var page in PromoPages)
            {
                ShowLauncher(page);
                // Map and skin pages get 5 s, the others 3 s.
                await Task.Delay(page is "map" or "skin" ? 5000 : 3000);   // map textures / variant art
                // i advances only when a file is written, so numbering has no gaps.
                if (launcher != null) SaveVisual(launcher, System.IO.Path.Combine(dir, $"app-{i++:00}-{page}.png"), false);
            }
        }
        catch (Exception e) { System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "error.txt"), e.ToString()); }
        Application.Current.Shutdown();
    }

    // false for a window: it is already laid out at the size it is showing.
    private static void SaveVisual(FrameworkElement v, string path, bool layout)
    {
        if (layout)
        {
            v.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            v.Arrange(new Rect(v.DesiredSize));
            v.UpdateLayout();
        }
        var w = layout ? v.DesiredSize.Width : v.ActualWidth;
        var h = layout ? v.DesiredSize.Height : v.ActualHeight;
        // Rendered at 192 dpi, twice the pixel size; a 300 × 120 visual becomes a 600 × 240 PNG.
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(w * 2), (int)Math.Ceiling(h * 2), 192, 192, PixelFormats.Pbgra32);
        bmp.Render(v);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = System.IO.File.Create(path);
        enc.Save(fs);
    }

    private void ShowVoiceState()
    {
        // The pill shows only when voice is enabled in settings and the client is connected.
        VoicePill.Visibility = (cfg.VoiceEnabled && voice.Connected) ? Visibility.Visible : Visibility.Collapsed;
        bool manual = cfg.VoiceMode != "auto";
        // Text priority: talking, then push-to-talk with the bound key's label for any non-"auto"
        // mode, then open-mic.
        VoiceText.Text = voice.Talking ? "🎙 กำลังพูด"
            : manual ? "🎙 กด " + VoiceClient.KeyLabel(cfg.VoiceKey) + " เพื่อพูด"
            : "🎙 เปิดไมค์อัตโนมัติ";
        VoicePill.Background = new SolidColorBrush(voice.Talking
            ? Color.FromRgb(255, 111, 168)
            : Color.FromArgb(153, 43, 58, 85));
        // Passes hudShown as force, so a visible D2D HUD repaints at once and a hidden one is
        // skipped.
        RenderD2D(hudShown);
    }

    private LauncherWindow launcher;
    /// <summary>
    /// Only one launcher exists at a time; Closed clears the field, so the next call builds a fresh
    /// one with the same callbacks.
    /// </summary>
    private LauncherWindow Launcher()
    {
        if (launcher != null) return launcher;
        launcher = new LauncherWindow(cfg, State, () => ShowSetup(), voice)
        {
            MapProvider = () => BigMap(),
            HudApply = () => ApplyHudSettings(),
            HudSnapshot = () => HudSnapshot(),
        };
        launcher.Closed += (_, _) => launcher = null;
        launcher.HotkeysChanged += ApplyHotkeys;
        // While the launcher records a new key, the current global keys must not fire.
        launcher.HotkeyCapture += listening =>
        {
            if (keys != null) keys.Paused = listening;
            if (listening)
            {
                foreach (var id in new[] { HK_SETUP, HK_TOGGLE, HK_MAP }) UnregisterHotKey(hwnd, id);
                return;
            }
            ApplyHotkeys();
        };
        return launcher;
    }

    // One window for everything; the big map closes first.
    private void ShowLauncher(string page)
    {
        // Closes a visible big map first, so the map key shows only one map surface at a time.
        if (bigMap is { IsShown: true }) bigMap.Close2();

        // Reuses or creates the launcher, switches page, and restores it if hidden or minimised.
        var lw = Launcher();
        lw.ShowPage(page);
        if (!lw.IsVisible) lw.Show();
        if (lw.WindowState == WindowState.Minimized) lw.WindowState = WindowState.Normal;
        // A shortcut press has to win over whatever holds foreground right now (usually the game).
        // Show() alone does not reliably move focus.
        lw.Topmost = true;
        lw.Activate();
        lw.Topmost = false;
        ForceForeground(new WindowInteropHelper(lw).Handle);
    }

    // SetForegroundWindow alone silently fails for a background process, and the game keeps focus unless
    // Windows is convinced we are the foreground app. Attaching our input to the window that currently
    // owns foreground is the documented way to let that call succeed.
    public static void ForceForeground(nint target)
    {
        // A zero handle does nothing. fgThread is 0 when there is no foreground window, and
        // attaching is skipped then or when it is already this thread.
        if (target == nint.Zero) return;
        var fg = GetForegroundWindow();
        if (fg == target) return;                      // already ours
        var fgThread = GetWindowThreadProcessId(fg, out _);
        var mine = GetCurrentThreadId();
        var attached = fgThread != 0 && fgThread != mine && AttachThreadInput(fgThread, mine, true);
        try
        {
            BringWindowToTop(target);
            SetForegroundWindow(target);
        }
        finally
        {
            // The input queues stay joined only around the two calls.
            if (attached) AttachThreadInput(fgThread, mine, false);   // detach again, success or not
        }
    }

    // Toasts for prime quests the current dino has just completed.
    private void CheckPrimeQuests(Me me)
    {
        // Prime is a 10-character string with '1' for each completed quest; any other length is
        // ignored and leaves the baseline untouched.
        string prime = me.Prime;
        if (prime == null || prime.Length != 10) return;
        // Name|class identifies the dino, so switching dinos starts a fresh baseline without
        // toasts.
        string dino = me.Name + "|" + me.Cls;
        // Toasts only when the done count has not fallen by more than one. For example, 6 to 5 is
        // still compared, while 6 to 4 is only stored as the new baseline.
        if (lastPrimeDino == dino && lastPrime != null && prime.Count(c => c == '1') >= lastPrime.Count(c => c == '1') - 1)
        {
            int done = prime.Count(c => c == '1');
            bool any = false;
            for (var i = 0; i < 10; i++)
            {
                // One toast per quest that went 0 → 1, numbered from 1, with the name from
                // MapWindow.PrimeNames and the new total.
                if (lastPrime[i] == '0' && prime[i] == '1')
                {
                    questToasts.Add("prime", $"✓ {i + 1}. {MapWindow.PrimeNames[i]}  ·  สำเร็จ {done}/10");
                    any = true;
                }
            }
            // PrimeOk's rising edge adds one more toast; a single sound covers all toasts of this
            // snapshot.
            if (me.PrimeOk && !lastPrimeOk)
            {
                questToasts.Add("prime", "🎉 ครบเงื่อนไขแล้ว ไดโนตัวนี้มีสิทธิ์เป็น Prime");
                any = true;
            }
            if (any) Sounds.Play("prime");
        }
        // Always stored, so the first snapshot of a dino sets the baseline silently.
        lastPrime = prime;
        lastPrimeDino = dino;
        lastPrimeOk = me.PrimeOk;
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")] static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong")] static extern int SetWindowLong(nint h, int i, int v);
    [DllImport("user32.dll", EntryPoint = "RegisterHotKey")] static extern bool RegisterHotKey(nint h, int id, uint mod, uint vk);
    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)] static extern int GetClassName(nint h, StringBuilder s, int n);
    [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint h, StringBuilder s, int n);
    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")] static extern bool UnregisterHotKey(nint h, int id);
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")] static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")] static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")] static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll", EntryPoint = "BringWindowToTop")] static extern bool BringWindowToTop(nint h);
    [DllImport("user32.dll", EntryPoint = "AttachThreadInput")] static extern bool AttachThreadInput(uint a, uint b, bool attach);
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")] static extern uint GetCurrentThreadId();

    /// <summary>
    /// WM_STYLECHANGING's lParam points at a STYLESTRUCT, read in WndProc.
    /// </summary>
    private const int WM_HOTKEY = 0x0312, WM_STYLECHANGING = 0x007C;
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    /// <summary>
    /// Ids passed to RegisterHotKey and to the hook; OnHotkey switches on them.
    /// </summary>
    private const int HK_TOGGLE = 1, HK_MOVE = 2, HK_QUIT = 3, HK_SETUP = 4, HK_MAP = 6;
    /// <summary>
    /// Extended-style bits WndProc forces on every restyle; TRANSPARENT is in it only while
    /// click-through is on.
    /// </summary>
    private int keepEx = WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT;  // starts click-through
    // HUD visibility used to be WPF's own. The Direct2D path draws into its own window and never touches
    // WPF visibility, so it has to have its own source of truth.
    private bool hudShown;
    // Left/Top move the Direct2D window directly — the WPF window props are never the ones on screen then.
    private double hudLeft, hudTop;
    /// <summary>
    /// Time of the last D2D paint, for RenderD2D's throttle.
    /// </summary>
    private DateTime lastD2D = DateTime.MinValue;
    // < 400 ms since the last motion: render at ~30 fps. Otherwise a 2 fps idle repaint is enough.
    private DateTime lastMotion = DateTime.MinValue;

    // ---- world-to-minimap ----------------------------------------------------------------------
    // mmScale is the minimap JPEG's pixel width over MapData.ImgW; MapZoom scales the result.
    private double mmScale;
    /// <summary>
    /// World → MapData image units → JPEG pixels → zoomed. For example, an image point (400, 200)
    /// with mmScale 0.5 and MapZoom 1.2 becomes (240, 120).
    /// </summary>
    private System.Windows.Point ToMini(double lat, double lng)
    {
        var p = MapData.ToImg(lat, lng);
        return new System.Windows.Point(p.X * mmScale * cfg.MapZoom, p.Y * mmScale * cfg.MapZoom);
    }

    /// <summary>
    /// Animate, the warp pill and the cone call this; RenderD2D then uses the 33 ms cadence for 400
    /// ms.
    /// </summary>
    public void HudDirty() { lastMotion = DateTime.UtcNow; }   // something moved — render at ~30 fps for a while

    /// <summary>
    /// Rebuilds the static zone and point layers from the enabled layers, with zones as outlined
    /// polygons and label layers skipped. Called at start, after HUD settings change, and from the
    /// big map's callback.
    /// </summary>
    public void BuildMinimapLayers()
    {
        ZoneLayer.Children.Clear();
        PointLayer.Children.Clear();
        // "Near" layers are not drawn here — DrawLiveAnimals draws their points within range.
        foreach (var layer in MapData.Layers.Where(l => MapData.IsOn(cfg, l) && !l.IsNear))
        {
            if (layer.IsZone)
                foreach (var (_, pts) in layer.Zones)
                {
                    var poly = new Polygon { Stroke = new SolidColorBrush(layer.Color), StrokeThickness = 1.6 };
                    // Zone points carry (lat, lng) in (X, Y), the same order ToMini takes.
                    foreach (var p in pts) poly.Points.Add(ToMini(p.X, p.Y));
                    ZoneLayer.Children.Add(poly);
                }
            else if (!layer.IsLabel)
                foreach (var m in layer.Points)
                {
                    var p = ToMini(m.World.X, m.World.Y);
                    // Static markers are drawn at size 18; live ones use 26.
                    var mark = MarkerLayer.Element(m.Glyph, m.Color, 18);
                    Canvas.SetLeft(mark, p.X);
                    Canvas.SetTop(mark, p.Y);
                    PointLayer.Children.Add(mark);
                }
        }
    }

    private void DrawLiveAnimals() => Perf.Run("animals", DrawLiveAnimals0);

    /// <summary>
    /// Clears and rebuilds the whole live layer each call. Children are added in draw order: mark
    /// line, near points, party, then animals on top.
    /// </summary>
    private void DrawLiveAnimals0()
    {
        LiveLayer.Children.Clear();
        var live = MapData.Layers.First(l => l.IsLive);
        // Animals need the live layer enabled and a known position; both lists keep only points
        // within InRange.
        var animals = MapData.IsOn(cfg, live) && State.Have
            ? aiFeed.Animals.Where(a => InRange(a.Lat, a.Lng)).ToList()
            : new List<AiFeed.Animal>();
        var near = State.Have
            ? MapData.Layers.Where(l => l.IsNear && MapData.IsOn(cfg, l)).SelectMany(l => l.Points).Where(p => InRange(p.World.X, p.World.Y)).ToList()
            : new List<MapPoint>();

        // The player's own mark: a dashed line from the player to it, and a dot on it.
        if (State.Have && cfg.Mark is { Length: 2 } mark)
        {
            var from = ToMini(State.Lat, State.Lng);
            var to = ToMini(mark[0], mark[1]);
            var pink = new SolidColorBrush(Color.FromRgb(255, 95, 163));
            // A wide translucent white line under a dashed pink one keeps the route visible on any
            // map colour.
            LiveLayer.Children.Add(new Line { X1 = from.X, Y1 = from.Y, X2 = to.X, Y2 = to.Y, Stroke = Brushes.White, StrokeThickness = 4, Opacity = 0.7 });
            LiveLayer.Children.Add(new Line { X1 = from.X, Y1 = from.Y, X2 = to.X, Y2 = to.Y, Stroke = pink, StrokeThickness = 2.2, StrokeDashArray = new DoubleCollection { 2, 1.5 } });
            var dot = new Ellipse { Width = 12, Height = 12, Fill = pink, Stroke = Brushes.White, StrokeThickness = 2 };
            // Offset by half the 12 px size so the dot centres on the mark.
            Canvas.SetLeft(dot, to.X - 6);
            Canvas.SetTop(dot, to.Y - 6);
            LiveLayer.Children.Add(dot);
        }

        foreach (var p in near) AddLiveMarker(p.Glyph, p.Color, p.World.X, p.World.Y);

        if (State.Have)
        {
            foreach (var m in partyNow)
            {
                // Party coordinates use Y as lat and X as lng, as the player's own snapshot does.
                var at = ToMini(m.Y, m.X);
                var frame = Looks.Frame(m.Look?.Frame);
                var dot = new Ellipse
                {
                    Width = 12, Height = 12, Fill = new SolidColorBrush(PartyColor),
                    Stroke = frame ?? Brushes.White, StrokeThickness = frame != null ? 3 : 2
                };
                Canvas.SetLeft(dot, at.X - 6);
                Canvas.SetTop(dot, at.Y - 6);
                LiveLayer.Children.Add(dot);
                var tag = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(176, 30, 41, 59)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(3, 0, 3, 0),
                    Child = new TextBlock
                    {
                        Text = m.Name.Length > 10 ? m.Name.Substring(0, 10) : m.Name,
                        FontSize = 8.5,
                        Foreground = Looks.Name(m.Look?.Color) ?? Brushes.White
                    }
                };
                Canvas.SetLeft(tag, at.X + 7);
                Canvas.SetTop(tag, at.Y - 7);
                LiveLayer.Children.Add(tag);
            }
        }

        foreach (var a in animals) AddLiveMarker(a.Glyph, a.Color, a.Lat, a.Lng);
        // The big map receives the same filtered lists, so both maps show the same set.
        bigMap?.SetLive(animals, near);
    }

    // Within 50,000 world units of the player.
    private bool InRange(double lat, double lng) =>
        (lat - State.Lat) * (lat - State.Lat) + (lng - State.Lng) * (lng - State.Lng) <= 2.5e9;

    private void AddLiveMarker(string glyph, Color color, double lat, double lng)
    {
        var p = ToMini(lat, lng);
        var mark = MarkerLayer.Element(glyph, color, 26);
        Canvas.SetLeft(mark, p.X);
        Canvas.SetTop(mark, p.Y);
        LiveLayer.Children.Add(mark);
    }

    internal static Color HexColor(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Applies map shape, bar style and side. The 164 × 164 clip is a radius-82 circle when round,
    /// or a rounded square with 21 px corners.
    /// </summary>
    private void ApplyHudLayout()
    {
        bool round = cfg.MapStyle == "round";
        bool hidden = cfg.MapStyle == "hidden";
        bool right = cfg.MapSide == "right";
        MapColumn.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
        MapRim.CornerRadius = MapFrame.CornerRadius = new CornerRadius(round ? 88 : 24);
        MapRim.Background = new LinearGradientBrush(Color.FromRgb(255, 123, 181), Color.FromRgb(127, 184, 255), 45);
        Geometry clip = round
            ? new EllipseGeometry(new Point(82, 82), 82, 82)
            : new RectangleGeometry(new Rect(0, 0, 164, 164), 21, 21);
        clip.Freeze();
        MapClipBox.Clip = clip;

        // Only full and compact use the bar rows; other styles hide them, and BuildGauges adds
        // rings, blocks or segments.
        Bars.Visibility = cfg.BarsStyle is "full" or "compact" ? Visibility.Visible : Visibility.Collapsed;
        BuildGauges(cfg.BarsStyle);
        foreach (var label in barLabels)
            label.Visibility = cfg.BarsStyle == "compact" ? Visibility.Collapsed : Visibility.Visible;
        // The stats column narrows to 254 when compact or when the gauges sit under the map;
        // otherwise it is 310.
        StatsColumn.Width = cfg.BarsStyle == "compact"
            || (cfg.BarsStyle is "rings" or "blocks" && cfg.GaugePlace == "under" && !hidden) ? 254 : 310;

        // MapColumn is removed and reinserted at index 0 for left or 1 for right, so repeated
        // calls keep one copy.
        HudRow.Children.Remove(MapColumn);
        HudRow.Children.Insert(right ? 1 : 0, MapColumn);
        // The 16 px gap goes on the side facing the map; with no map there is no gap.
        StatsColumn.Margin = hidden ? new Thickness(0) : right ? new Thickness(0, 0, 16, 0) : new Thickness(16, 0, 0, 0);
    }

    // One row per stat: icon badge, label, the level bar and its percentage.
    private void BuildBars()
    {
        var outline = (Effect)Resources["Outline"];
        foreach (var (key, label, icon, fill, geom) in BarDefs)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var glyph = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(geom),
                Stroke = Brushes.White,
                StrokeThickness = 3.2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.Uniform,
                Width = 9,
                Height = 9
            };
            var badge = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = new SolidColorBrush(HexColor(icon)),
                BorderBrush = Brushes.White, BorderThickness = new Thickness(2), Margin = new Thickness(0, 0, 8, 0), Child = glyph
            };
            DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);

            var name = new TextBlock { Text = label, Width = 56, FontSize = 11.5, Foreground = Brushes.White, Effect = outline, VerticalAlignment = VerticalAlignment.Center };
            barLabels.Add(name);
            DockPanel.SetDock(name, Dock.Left);
            row.Children.Add(name);

            var pct = new TextBlock
            {
                Text = "–", Width = 40, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                Effect = outline, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(pct, Dock.Right);
            row.Children.Add(pct);

            // Width starts at 0 and OnMe animates it; the 2 px translucent child draws a highlight
            // along the top edge.
            var level = new Border
            {
                CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = 0,
                Background = new SolidColorBrush(HexColor(fill)),
                Child = new Border
                {
                    CornerRadius = new CornerRadius(4, 4, 0, 0), Height = 2, VerticalAlignment = VerticalAlignment.Top,
                    Background = new SolidColorBrush(Color.FromArgb(115, 255, 255, 255))
                }
            };
            // The 2 px border on each side is why OnMe subtracts 4 from the track's ActualWidth.
            var track = new Border
            {
                Height = 9, CornerRadius = new CornerRadius(4.5), Background = new SolidColorBrush(Color.FromArgb(89, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(HexColor("#23325C")), BorderThickness = new Thickness(2),
                VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true, Child = level
            };
            row.Children.Add(track);
            Bars.Children.Add(row);
            // OnMe looks rows up by stat key.
            bars[key] = (level, pct, track);
        }
    }

    // ============================ clamped placement ============================
    private void PlaceWindow()
    {
        var area = SystemParameters.WorkArea;
        double w = ActualWidth, h = ActualHeight;
        if (d2d != null)
        {
            // On the D2D path the WPF window is never shown, so its ActualWidth stays 0; the root
            // content is measured instead.
            Root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            w = Root.DesiredSize.Width;
            h = Root.DesiredSize.Height;
        }
        // An empty HudCorner means "custom" if a saved Left exists (>= 0), else bottom-left.
        string corner = cfg.HudCorner is { Length: > 0 } c ? c : cfg.Left >= 0 ? "custom" : "bl";
        // Example: a 1920 × 1040 work area, a 500 × 260 HUD and "br" give left = 1412 and top =
        // 772.
        double left = corner == "custom" ? cfg.Left
            : corner is "br" or "tr" ? area.Right - w - 8 : area.Left + 8;
        double top = corner == "custom" ? cfg.Top
            : corner is "tl" or "tr" ? area.Top + 8 : area.Bottom - h - 8;
        // Math.Max covers a HUD larger than the work area: it is pinned to the left or top edge.
        left = Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - w));
        top = Math.Clamp(top, area.Top, Math.Max(area.Top, area.Bottom - h));
        if (d2d != null)
        {
            hudLeft = left;
            hudTop = top;
            // The D2D window moves instead of this one; hudLeft and hudTop mirror it for move
            // mode.
            d2d.SetPosition(left, top);
            return;
        }
        Left = left;
        Top = top;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The handle exists by now (shown, or EnsureHandle in Start); WndProc receives WM_HOTKEY
        // and guards style changes.
        hwnd = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(hwnd).AddHook(WndProc);
        // A test map key forces toggle mode, so it is registered as a normal hotkey.
        if (App.TestMapKey != null)
        {
            cfg.MapHotkey = App.TestMapKey;
            cfg.MapKeyMode = "toggle";
        }
        RegisterHotKey(hwnd, HK_MOVE, 0x2, 0x77);   // Ctrl+F8: move mode
        RegisterHotKey(hwnd, HK_QUIT, 0x6, 0x77);   // Ctrl+Shift+F8: quit
        // gameFront is still false here, so claimed keys (HUD, map and any bare key) stay unbound
        // until FocusPoll sees the game in front.
        ApplyHotkeys();
        holdPoll.Tick += (_, _) => PollHold();
        SetClickThrough(true);
        hints = new KeyHintWindow(cfg);
        partyWin = new PartyWindow(cfg);
        // WPF-path visibility changes keep the hint and party windows in step.
        IsVisibleChanged += (_, _) => { SyncHints(); SyncParty(); };
        SyncHints();

        // Without both Key and SteamId the settings page opens and the modal setup runs before
        // anything else continues.
        if (string.IsNullOrWhiteSpace(cfg.Key) || string.IsNullOrWhiteSpace(cfg.SteamId))
        {
            ShowLauncher("settings");
            ShowSetup();
        }
        else if (!Environment.GetCommandLineArgs().Contains("--updated")) ShowLauncher("home");

        // Tray actions: open the launcher at its current page, open the map, toggle the HUD, check
        // for updates, quit. Toggling here does not dismiss the key hints, unlike the hotkey.
        tray = new TrayIcon(
            () => ShowLauncher(launcher?.CurrentPage ?? "home"),
            () => ShowLauncher("map"),
            () =>
            {
                userHidden = !userHidden;
                SetHudShown(inServer && !userHidden);
            },
            () => _ = CheckUpdate(),
            () => Application.Current.Shutdown());

        // --quiet shows the new-version line for 8 s; it is cleared only if that line is still
        // showing.
        if (Environment.GetCommandLineArgs().Contains("--quiet"))
        {
            Mode.Text = "✨ อัปเดตเป็น v" + Updater.Display + " แล้ว";
            var clear = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            clear.Tick += (_, _) =>
            {
                clear.Stop();
                if (Mode.Text.StartsWith("✨")) Mode.Text = moveMode ? "ลากเพื่อย้าย" : "";
            };
            clear.Start();
        }
        else if (Environment.GetCommandLineArgs().Contains("--updated"))
            tray.Notify("อัปเดตเสร็จแล้ว ✨", "Coral Haven v" + Updater.Display + " พร้อมใช้งาน");

        feed.Restart();
        aiPoll.Start();
        if (!App.HudPreview) voice.StartInBackground();
        // The kill feed uses the same 6 s "in game" rule as UpdatePresence.
        killFeed = new KillFeed(() => cfg, () => (DateTime.UtcNow - lastInGame).TotalSeconds < 6);
        // Once a second: presence first, then the game-closed check, then the status feed with the
        // freshly updated inServer.
        presence.Tick += (_, _) => Perf.Run("presence", () =>
        {
            UpdatePresence();
            WatchGameClosed();
            DiscordRpc.Feed(inServer, State.Cls, State.Growth, onlineNow, onlineMax);
        });
        presence.Start();
        if (!App.HudPreview) DiscordRpc.Start(cfg.DiscordStatus);
        killFeed.Restart();
        SetDinoIcon(null);

        AppConfig.Changed += () => launcher?.ConfigChanged();
        // Refreshed once now (not awaited) and then every 5 minutes; the launcher is told on each
        // change.
        _ = AppConfig.Refresh(cfg.Server);
        var configPoll = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        configPoll.Tick += async (_, _) => await AppConfig.Refresh(cfg.Server);
        configPoll.Start();

        // Online count now and every 15 s; failures show a dash.
        _ = PollOnline();
        var onlinePoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        onlinePoll.Tick += async (_, _) => await PollOnline();
        onlinePoll.Start();

        // Build the big map once the app is idle, then compact the heap once.
        Dispatcher.BeginInvoke(() => BigMap(), DispatcherPriority.ApplicationIdle);
        Dispatcher.BeginInvoke(() =>
        {
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
        }, DispatcherPriority.ContextIdle);

        // Checked now and every minute; a non-null result from the updater shuts the app down.
        _ = CheckUpdate();
        update.Tick += async (_, _) => await CheckUpdate();
        update.Start();
    }

    // ============================== focus-following hotkeys ===============================
    private HotkeyHook keys;
    private readonly Dictionary<int, Hotkey> boundKeys = new();
    private Hotkey mapKey;
    private bool gameFront;
    private uint frontPid;
    private bool frontOk;

    /// <summary>
    /// Counts aiPoll ticks for LiveFoodTick.
    /// </summary>
    private int foodTick;

    // The food layer changes slowly, so it is polled on every tenth 500 ms tick (every 5 s), and only
    // while the HUD or the big map is showing.
    private async void LiveFoodTick(object sender, EventArgs e)
    {
        // Ticks 10, 20, 30… poll, so the first food poll comes 5 s after start. A failed fetch
        // changes nothing.
        if (++foodTick % 10 != 0 || (!HudShown && bigMap?.IsShown != true)) return;
        var (got, food) = await aiFeed.PollFood();
        if (!got) return;
        MapData.SetLiveFood(food);
        DrawLiveAnimals();
    }

    // No modifier and not a function key — such a key would also be typed into other apps.
    private static bool Bare(Hotkey k) => k.Mods == ModifierKeys.None && (k.Key < Key.F1 || k.Key > Key.F24);

    // Polled every 250 ms: is the game (or our own map page) in front? That decides whether the
    // claimed keys are registered.
    private void FocusPoll()
    {
        // Result is cached per foreground process id: the name check runs once per new PID, and
        // the class/title check runs only when the process cannot be read.
        nint fg = GetForegroundWindow();
        if (fg == 0) return;                       // could not read focus — keep the last decision
        GetWindowThreadProcessId(fg, out uint pid);
        if (pid != frontPid)
        {
            frontPid = pid;
            frontOk = false;
            if ((int)pid != Environment.ProcessId)
            {
                bool cheap = false;
                // Reading another process can throw (access denied, exited); that leaves cheap
                // false and falls to the window check.
                try { frontOk = Process.GetProcessById((int)pid).ProcessName.StartsWith("TheIsleClient", StringComparison.OrdinalIgnoreCase); cheap = true; }
                catch { }
                if (!cheap)                                      // process not readable:
                {                                                // one class+title check, cached with the PID
                    var cls = new StringBuilder(64); GetClassName(fg, cls, 64);
                    var title = new StringBuilder(128); GetWindowText(fg, title, 128);
                    frontOk = cls.ToString() == "UnrealWindow" && title.ToString().Contains("Isle", StringComparison.OrdinalIgnoreCase);
                    if (!frontOk) frontPid = 0;                  // retry on a later tick — a title can arrive late
                }
            }
        }
        HwndSource src = null;
        // A window of another process has no HwndSource here, leaving root null.
        try { src = HwndSource.FromHwnd(fg); } catch { }
        Visual root = src?.RootVisual;
        // Our own foreground counts as the game only on the launcher's map page; any other of our
        // windows except setup keeps the keys too.
        bool front = (int)pid != Environment.ProcessId
            ? frontOk
            : root is LauncherWindow lw ? lw.CurrentPage == "map"
                : root is not SetupWindow;
        // ApplyHotkeys runs only when the verdict changes, not every 250 ms.
        if (front == gameFront) return;
        gameFront = front;
        ApplyHotkeys();
    }

    /// <summary>
    /// Records the binding, then drops both the registration and any hook entry for this id, so a
    /// key never lives in both. Mouse binds always go through the hook.
    /// </summary>
    private void Reg(int id, Hotkey k)
    {
        boundKeys[id] = k;
        UnregisterHotKey(hwnd, id);
        keys?.Remove(id);
        // Hook callbacks are marshalled to the dispatcher and re-checked with KeyAllowedNow before
        // OnHotkey.
        if (k.Mouse != 0) { (keys ??= new HotkeyHook(hid => Dispatcher.BeginInvoke(() => { if (KeyAllowedNow(hid)) OnHotkey(hid); }))).Set(id, k, true); return; }

        // HK_TOGGLE and HK_MAP are always claimed, like bare typing keys. A
        // claimed key is registered only while the game is in front. FocusPoll calls ApplyHotkeys
        // on every change, which registers or drops it.
        bool claimed = Bare(k) || id is HK_TOGGLE or HK_MAP;    // typing keys, and the HUD and map keys
        if (claimed && !gameFront) return;
        // RegisterHotKey fails when the combination is already taken; only then is the hook used.
        if (RegisterHotKey(hwnd, id, k.Win32Mods, k.Vk)) return;

        // Another process holds the key — fall back to the low-level hook.
        (keys ??= new HotkeyHook(hid => Dispatcher.BeginInvoke(() => { if (KeyAllowedNow(hid)) OnHotkey(hid); }))).Set(id, k, true);
    }

    // Same gate as Reg, for a key that arrives through the hook.
    private bool KeyAllowedNow(int id)
    {
        // Unknown ids pass. Unclaimed keys always pass; claimed ones follow the foreground.
        if (!boundKeys.TryGetValue(id, out var k)) return true;
        bool claimed = Bare(k) || id is HK_TOGGLE or HK_MAP;
        if (!claimed) return true;
        GetWindowThreadProcessId(GetForegroundWindow(), out uint p);
        // In another process the cached FocusPoll verdict decides.
        if ((int)p != Environment.ProcessId) return gameFront;
        // In our own windows a key typed into a text box stays text.
        return System.Windows.Input.Keyboard.FocusedElement is not (System.Windows.Controls.Primitives.TextBoxBase or PasswordBox);
    }

    private void ApplyHotkeys()
    {
        // Defaults when unset or unparsable: F4 for the launcher, F8 for the HUD.
        var ksh = Hotkey.Parse(cfg.LauncherHotkey, new Hotkey(ModifierKeys.None, Key.F4, 0));
        var khud = Hotkey.Parse(cfg.HudHotkey, new Hotkey(ModifierKeys.None, Key.F8, 0));
        Reg(HK_SETUP, ksh);
        Reg(HK_TOGGLE, khud);
        // IsEnabled guards against adding a second Tick handler on later calls.
        if (!focusPoll.IsEnabled)
        {
            focusPoll.Tick += (_, _) => Perf.Run("focus", FocusPoll);
            focusPoll.Start();
        }
        ApplyMapKey();
        hints?.Refresh();                              // relabel the on-screen key row from the new config
    }

    // Map bind + mode: "hold" is polled, "toggle" is a normal hotkey.
    private void ApplyMapKey()
    {
        // Default Alt+M. Both the hook entry and the registration are dropped first, so switching
        // between hold and toggle leaves no leftover binding.
        mapKey = Hotkey.Parse(cfg.MapHotkey, new Hotkey(ModifierKeys.Alt, Key.M, 0));
        keys?.Remove(HK_MAP);
        UnregisterHotKey(hwnd, HK_MAP);
        holdPoll.Stop();
        if (cfg.MapKeyMode == "hold") holdPoll.Start();
        else Reg(HK_MAP, mapKey);
    }

    private bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;  // high bit = held right now

    private void PollHold()   // GetAsyncKeyState wants the real VK
    {
        // Modifiers must match exactly (Alt 0x12, Ctrl 0x11, Shift 0x10); Alt+M held with Ctrl
        // also down does not count.
        bool pressed = Down((int)mapKey.Vk)
            && Down(0x12) == mapKey.Mods.HasFlag(ModifierKeys.Alt)
            && Down(0x11) == mapKey.Mods.HasFlag(ModifierKeys.Control)
            && Down(0x10) == mapKey.Mods.HasFlag(ModifierKeys.Shift);
        // Outside the server nothing happens; UpdatePresence has already closed the map on
        // leaving.
        if (!inServer) return;
        // A bare key only counts while the game is in front.
        if (pressed && Bare(mapKey) && !gameFront) pressed = false;
        var win = BigMap();
        // Opens non-interactive on press and closes on release, unless the map was made
        // interactive meanwhile.
        if (pressed && !win.IsShown) win.Open(false);
        else if (!pressed && win.IsShown && !win.Interactive) win.Close2();   // keep it if promoted to interactive
    }

    private MapWindow bigMap;
    /// <summary>
    /// Created once. The callback refreshes the minimap's static and live layers, and the current
    /// look is passed at creation.
    /// </summary>
    private MapWindow BigMap()
    {
        if (bigMap != null) return bigMap;
        bigMap = new MapWindow(cfg, State, () => { BuildMinimapLayers(); DrawLiveAnimals(); });
        bigMap.SetLook(lastLook);
        return bigMap;
    }

    private async Task CheckUpdate()
    {
        if (App.HudPreview) return;
        try
        {
            // Progress text goes to the Mode line. On any exception the line falls back to the
            // move hint or blank.
            if (await Updater.CheckAndApply(cfg.Server, t => Mode.Text = t, true) != null)
                Application.Current.Shutdown();
        }
        catch { Mode.Text = moveMode ? "ลากเพื่อย้าย" : ""; }
    }

    #region HUD layout: picture pipeline and live settings

    /// <summary>
    /// Decodes the minimap JPEG at the resolution the screen needs, while the displayed size stays
    /// iw × MapZoom. That matches ToMini, whose mmScale × MapZoom maps to the same JPEG-pixel
    /// space.
    /// </summary>
    private void SetHudPicture()
    {
        var uri = new Uri("pack://application:,,,/Assets/minimap.jpg");
        var frame = BitmapFrame.Create(uri, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        var iw = frame.PixelWidth;
        var ih = frame.PixelHeight;
        var dpi = VisualTreeHelper.GetDpi(this);
        // Decode at the size the screen needs, but never above the JPEG's native size.
        var target = Math.Min(1.0, cfg.MapZoom * cfg.Scale * dpi.DpiScaleX);
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.UriSource = uri;
        bi.DecodePixelWidth = Math.Max(256, (int)Math.Round(iw * target));
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.EndInit();
        // OnLoad plus Freeze loads the pixels at EndInit and makes the bitmap immutable.
        bi.Freeze();
        MapImg.Source = bi;
        MapImg.Width = iw * cfg.MapZoom;           // fixed, whatever the picture decodes at
        MapImg.Height = ih * cfg.MapZoom;
    }

    // Live HUD-settings apply: no restart, no overlay recreation.
    public void ApplyHudSettings()
    {
        // Order: layout and gauges, scale, then the picture and layers that depend on MapZoom.
        // UpdateLayout comes before PlaceWindow, so the new size is used for clamping.
        ApplyHudLayout();
        UiScale.ScaleX = UiScale.ScaleY = cfg.Scale;
        if (!GpuHud && !UseD2D) Opacity = cfg.Opacity;
        SetHudPicture();                          // bitmap decode is here (settings only), never per frame
        BuildMinimapLayers();
        DrawLiveAnimals();
        Root.UpdateLayout();
        PlaceWindow();
        RenderD2D(true);                          // everything above swaps element properties — one repaint
    }

    // The live HUD rendered to a frozen bitmap for the launcher's preview.
    public BitmapSource HudSnapshot()
    {
        try
        {
            Root.UpdateLayout();
            var w = Root.ActualWidth;
            var h = Root.ActualHeight;
            if (w < 2 || h < 2)
            {
                Root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Root.Arrange(new Rect(Root.DesiredSize));
                w = Root.ActualWidth;
                h = Root.ActualHeight;
            }
            var rtb = new RenderTargetBitmap((int)Math.Ceiling(w), (int)Math.Ceiling(h), 96, 96, PixelFormats.Pbgra32);
            rtb.Render(Root);
            rtb.Freeze();
            return rtb;
        }
        catch { return null; }         // the preview keeps its fallback art
    }

    #endregion

    /// <summary>
    /// Modal. Only an OK result re-applies the map key and HUD settings and restarts the feed and
    /// voice.
    /// </summary>
    private void ShowSetup()
    {
        var sw = new SetupWindow(cfg);
        if (sw.ShowDialog() == true)
        {
            ApplyMapKey();
            ApplyHudSettings();
            feed.Restart();
            if (!App.HudPreview) voice.StartInBackground();
            ShowVoiceState();
            // Clearing Have makes the next snapshot snap the pin to the position instead of easing
            // from the old one.
            State.Have = false;
        }
    }

    // ============================ click-through ============================
    private KillFeed killFeed;

    // Keep the window click-through while the HUD stays out of the way (the poll makes that robust against
    // any re-style that might drop the transparent bit).
    private void KeepClickThrough()
    {
        // The D2D window keeps its own style. On the WPF path, both LAYERED and TRANSPARENT must
        // be set or the style is rewritten.
        if (moveMode || hwnd == 0) return;     // move mode: the window must be draggable
        if (d2d == null && (GetWindowLong(hwnd, GWL_EXSTYLE) & (WS_EX_LAYERED | WS_EX_TRANSPARENT)) != (WS_EX_LAYERED | WS_EX_TRANSPARENT))
            SetClickThrough(true);
        hints?.KeepClickThrough();             // separate windows — each keeps its own click-through
        partyWin?.KeepClickThrough();
    }

    /// <summary>
    /// Requires both FastHud and GpuHud.
    /// </summary>
    private bool GpuHud => cfg.FastHud && cfg.GpuHud;  // layered-window stack only

    private void SetClickThrough(bool on)
    {
        if (d2d != null) { d2d.SetClickThrough(on); return; }
        // LAYERED, TOOLWINDOW and NOACTIVATE are always set. Only TRANSPARENT follows on, and it
        // is cleared from the current style before keepEx is ORed in.
        keepEx = WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | (on ? WS_EX_TRANSPARENT : 0);
        SetWindowLong(hwnd, GWL_EXSTYLE, (GetWindowLong(hwnd, GWL_EXSTYLE) & ~WS_EX_TRANSPARENT) | keepEx);
        if (GpuHud) GpuWindow.AfterLayered(hwnd, cfg.Opacity);
    }

    #region Per-dino visit memory

    // Zones the current dino has set foot in.
    private double visitGrowth = -1;

    // A different dino, or a growth drop of more than 0.2 (a new life), starts the list over.
    private void TrackVisited(Me me)
    {
        // Example: growth 0.75 then 0.50 resets (0.50 < 0.55); 0.75 then 0.60 does not.
        string key = me.Name + "|" + me.Cls;
        bool reset = cfg.VisitedDino != key || (visitGrowth >= 0 && me.Growth < visitGrowth - 0.2);
        visitGrowth = me.Growth;
        bool dirty = false;
        if (reset)
        {
            cfg.VisitedDino = key;
            cfg.Visited.Clear();
            dirty = true;
        }
        // Zone lookup in (lat, lng) = (Y, X) order; each id is added once.
        foreach (var id in MapData.ZoneIdsAt(me.Y, me.X))
            if (!cfg.Visited.Contains(id)) { cfg.Visited.Add(id); dirty = true; }
        if (dirty) { cfg.Save(); bigMap?.VisitedChanged(); }   // disk write on zone crossings only
    }

    #endregion

    // Show the party window only while the HUD itself is up and there is a party.
    private void SyncParty()
    {
        if (partyWin == null) return;
        // Shown only while the HUD is shown, the setting is on, and the party is not empty.
        bool want = HudShown && cfg.ShowParty && partyNow.Count > 0;
        if (want && !partyWin.IsVisible) partyWin.Show();
        else if (!want && partyWin.IsVisible) partyWin.Hide();
    }

    private void SyncHints()
    {
        if (hints == null) return;
        // Shown only while the HUD is shown, the setting is on, and the hints were not dismissed.
        bool want = HudShown && cfg.ShowKeyHints && !hintsDismissed;
        if (want && !hints.IsVisible) hints.Show();
        else if (!want && hints.IsVisible) hints.Hide();
    }

    // ============================ drag, hotkeys ============================
    private nint WndProc(nint h, int msg, nint w, nint l, ref bool handled)
    {
        // STYLESTRUCT is { styleOld, styleNew }, so offset 4 is styleNew. TRANSPARENT is taken
        // from keepEx and the other keepEx bits are forced on, whoever restyles the window.
        if (msg == WM_STYLECHANGING && w.ToInt32() == GWL_EXSTYLE)
        {
            // STYLESTRUCT.styleNew: whoever restyles us keeps our extended bits.
            int was = Marshal.ReadInt32(l, 4);
            int want = (was & ~WS_EX_TRANSPARENT) | keepEx;
            if (want != was) Marshal.WriteInt32(l, 4, want);
            return nint.Zero;
        }
        if (msg != WM_HOTKEY) return nint.Zero;
        // RegisterHotKey messages carry the id in wParam; they are not re-gated, because Reg only
        // registers when allowed.
        OnHotkey(w.ToInt32());
        handled = true;
        return nint.Zero;
    }

    private void OnHotkey(int id)
    {
        switch (id)
        {
            case HK_TOGGLE:
                // Pressing the HUD key also dismisses the key hints until the next server entry.
                hintsDismissed = true;
                userHidden = !userHidden;
                SetHudShown(inServer && !userHidden);
                break;
            case HK_MOVE:
                moveMode = !moveMode;
                SetClickThrough(!moveMode);
                Mode.Text = moveMode ? "ลากเพื่อย้าย" : "";
                Card.BorderBrush = moveMode ? new SolidColorBrush(Color.FromRgb(255, 128, 151)) : Brushes.Transparent;
                Card.Background = moveMode ? new SolidColorBrush(Color.FromArgb(64, 255, 183, 201)) : Brushes.Transparent;
                // Leaving move mode saves the position: hudLeft/hudTop for D2D, the window's
                // Left/Top otherwise. HudCorner becomes "custom" so PlaceWindow uses it.
                if (!moveMode)
                {
                    cfg.Left = d2d != null ? hudLeft : Left;
                    cfg.Top = d2d != null ? hudTop : Top;
                    cfg.HudCorner = "custom";
                    cfg.Save();
                }
                hints?.SetMove(moveMode);
                partyWin?.SetMove(moveMode);
                break;
            case HK_QUIT:
                Close();
                break;
            case HK_SETUP:
            {
                var lw = launcher;
                // Acts as a toggle: hides a visible, active, non-minimised launcher. Otherwise it
                // shows the launcher at its current page, or at home if it was hidden.
                if (lw != null && lw.IsVisible && lw.IsActive && lw.WindowState != WindowState.Minimized)
                {
                    lw.Hide();
                    return;
                }
                ShowLauncher(launcher != null && launcher.IsVisible ? launcher.CurrentPage : "home");
                break;
            }
            case HK_MAP:
            {
                var lw = launcher;
                // Hides only when the launcher is already on the map page; from any other page it
                // switches to the map.
                if (lw != null && lw.IsVisible && lw.IsActive && lw.CurrentPage == "map" && lw.WindowState != WindowState.Minimized)
                {
                    lw.Hide();
                    return;
                }
                ShowLauncher("map");
                break;
            }
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // In move mode the left button drags the WPF window.
        if (moveMode) DragMove();
    }

    protected override void OnClosed(EventArgs e)
    {
        DiscordRpc.Stop();
        tray?.Dispose();
        hints?.Close();
        // Unregisters every id by hand; the hook is disposed after.
        foreach (var id in new[] { HK_TOGGLE, HK_MOVE, HK_QUIT, HK_SETUP, HK_MAP }) UnregisterHotKey(hwnd, id);
        keys?.Dispose();
        Application.Current.Shutdown();
        base.OnClosed(e);
    }

    /// <summary>
    /// Math.Round rounds midpoints to even, so 0.125 shows 12% and 0.456 shows 46%.
    /// </summary>
    private static string Pct(double v) => $"{Math.Round(v * 100)}%";

    private void SetDinoIcon(string species)
    {
        // Skipped when the species is unchanged and an image is set. A missing or unreadable asset
        // falls back to the round logo.
        if (iconFor == species && DinoIcon.Source != null) return;
        iconFor = species;
        BitmapImage img = null;
        if (species != null)
        {
            var uri = new Uri("pack://application:,,,/Assets/dinos/" + species + ".png");
            try
            {
                if (Application.GetResourceStream(uri) != null) img = new BitmapImage(uri);
            }
            catch { }
        }
        DinoIcon.Source = img ?? new BitmapImage(new Uri("pack://application:,,,/Assets/ui/logo-round.png"));
    }

    private async Task PollOnline()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // "online" is required; a missing or non-integer "max" gives -1. A new client with a 5
            // s timeout is used per call.
            var root = JsonDocument.Parse(await http.GetStringAsync(cfg.Server.TrimEnd('/') + "/api/public")).RootElement;
            onlineNow = root.GetProperty("online").GetInt32();
            onlineMax = root.TryGetProperty("max", out var max) && max.TryGetInt32(out var m) ? m : -1;
            OnlineText.Text = $"{onlineNow} ออนไลน์";
        }
        catch
        {
            OnlineText.Text = "– ออนไลน์";
            onlineNow = onlineMax = -1;
        }
    }

    // ============================ presence ============================
    private bool quietStart = Environment.GetCommandLineArgs().Contains("--updated");  // first in-server pass after an update: hints stay dismissed

    private void UpdatePresence()
    {
        // Runs every second and on every snapshot. Voice is allowed while in game or within 6 s of
        // a ghost sighting, and is started or stopped only on a change.
        bool inGame = (DateTime.UtcNow - lastInGame).TotalSeconds < 6;
        bool wantVoice = inGame || (DateTime.UtcNow - lastGhost).TotalSeconds < 6;
        if (wantVoice != voiceOn)
        {
            voiceOn = wantVoice;
            voice.Allowed = wantVoice;
            if (wantVoice)
            {
                if (!App.HudPreview) voice.StartInBackground();
            }
            else voice.StopInBackground();
        }
        // Everything below runs only when in-server flips.
        if (inGame == inServer) return;
        inServer = inGame;
        if (inServer)
        {
            // The first entry after an update keeps hints dismissed; every later entry shows them
            // again.
            if (quietStart)
            {
                quietStart = false;
                hintsDismissed = true;
            }
            else hintsDismissed = false;
        }
        SetHudShown(inServer && !userHidden);
        // Leaving closes the big map and the sanctuary warning; entering marks the session for
        // WatchGameClosed.
        if (!inServer && bigMap is { IsShown: true }) bigMap.Close2();
        if (!inServer) sanctWarn.SetActive(false);
        if (inServer) wasInGame = true;
    }

    private static bool GameRunning()
    {
        // Either process name counts; every Process object returned is disposed.
        foreach (var name in new[] { "TheIsleClient-Win64-Shipping", "TheIsleClient" })
        {
            var procs = Process.GetProcessesByName(name);
            bool found = procs.Length != 0;
            foreach (var p in procs) p.Dispose();
            if (found) return true;
        }
        return false;
    }

    // The game closed after a session: bring the launcher back.
    private void WatchGameClosed()
    {
        // Once per session: the session ended, the game process is gone, so the launcher comes
        // back.
        if (inServer || !wasInGame || GameRunning()) return;
        wasInGame = false;
        ShowLauncher("home");
    }

    private void ApplyLook(Look look)
    {
        // Skipped when the look equals the last one (==), except on the first call.
        if (lookApplied && look == lastLook) return;
        lookApplied = true;
        lastLook = look;
        var frame = Looks.Frame(look?.Frame);
        MePin.Stroke = frame ?? new SolidColorBrush(Color.FromRgb(35, 50, 92));
        MePin.StrokeThickness = frame != null ? 4 : 2.5;
        Who.Foreground = Looks.Name(look?.Color) ?? Brushes.White;
        bigMap?.SetLook(look);
    }

    private void OnMe(Me me)
    {
        // Refreshing lastInGame before UpdatePresence makes the first snapshot show the HUD at
        // once, not on the next second tick.
        if (me != null) lastInGame = DateTime.UtcNow;
        UpdatePresence();
        if (me == null)
        {
            Who.Text = "";
            Cls.Text = "Coral Haven";
            sanctWarn.SetActive(false);
            GenderPill.Visibility = PrimePill.Visibility = ZonePill.Visibility = Visibility.Collapsed;
            NorthLetter.Visibility = Visibility.Collapsed;
            LatLong.Text = "ยังไม่ได้อยู่ในเซิร์ฟ";
            SetDinoIcon(null);
            State.Have = false;
            // Each bar's animation is removed first, so the local Width = 0 takes effect instead
            // of the last animated value.
            foreach (var (fill, pct, _) in bars.Values)
            {
                fill.BeginAnimation(FrameworkElement.WidthProperty, null);
                fill.Width = 0;
                pct.Text = "–";
            }
            return;
        }

        State.Deposit = me.Deposit;
        DepositPill.Visibility = Visibility.Collapsed;
        // A negative Deposit hides the countdown, 0 shows ✓ and the switching text, and a positive
        // value shows its seconds.
        MapCountdown.Visibility = me.Deposit >= 0 ? Visibility.Visible : Visibility.Collapsed;
        if (me.Deposit >= 0)
        {
            MapCountdownNum.Text = me.Deposit <= 0 ? "✓" : me.Deposit.ToString();
            MapCountdownText.Text = me.Deposit > 0 ? "ยืนนิ่ง (วินาที)" : "กำลังเปลี่ยนตัว…";
        }

        Who.Text = me.Look?.Sup == true ? me.Name + " 💎" : me.Name;
        State.Name = me.Name;
        State.Cls = me.Cls;
        State.Growth = me.Growth;
        ApplyLook(me.Look);
        Cls.Text = me.Cls;
        SetDinoIcon(me.Cls);
        CheckPrimeQuests(me);

        // An absent party becomes empty. The party window gets positions relative to the player
        // only when someone is in it.
        partyNow = me.Party ?? Array.Empty<PartyMember>();
        if (partyNow.Count > 0) partyWin?.Update(partyNow, me.X, me.Y);
        SyncParty();
        bigMap?.SetParty(partyNow);
        TrackVisited(me);

        State.Prime = me.Prime;
        State.PrimeOk = me.PrimeOk;
        State.Zones = me.Zones;
        PrimePill.Visibility = me.Prime != null ? Visibility.Visible : Visibility.Collapsed;
        if (me.Prime != null)
        {
            int done = me.Prime.Count(ch => ch == '1');
            PrimeText.Text = $"Prime {done}/10" + (me.PrimeOk ? " ✓" : "");
            PrimePill.Background = new SolidColorBrush(me.PrimeOk ? Color.FromRgb(61, 191, 126) : Color.FromRgb(255, 123, 181));
        }

        bool male = me.Gender == "Male";
        GenderPill.Visibility = Visibility.Visible;
        GenderText.Text = male ? "Male" : "Female";
        GenderIcon.Text = male ? "♂" : "♀";
        GenderPill.Background = new SolidColorBrush(male ? Color.FromRgb(71, 179, 240) : Color.FromRgb(255, 111, 168));

        // Example: a track 200 px wide has 196 px inside, so v = 0.5 animates to 98 px over 250
        // ms. Changes of 0.5 px or less do not start a new animation.
        foreach (var (key, raw) in new[] { ("health", me.Health), ("stamina", me.Stamina), ("hunger", me.Hunger), ("thirst", me.Thirst), ("growth", me.Growth) })
        {
            double v = Math.Clamp(raw, 0, 1);
            var (fill, pct, track) = bars[key];
            double w = Math.Max(0, (track.ActualWidth - 4) * v);
            if (Math.Abs(fill.Width - w) > 0.5 || double.IsNaN(fill.Width))
                fill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(w, TimeSpan.FromMilliseconds(250)));
            pct.Text = Pct(v);
            // Survival stats under 25% turn the percentage red; growth never does.
            pct.Foreground = key != "growth" && v < 0.25 ? new SolidColorBrush(Color.FromRgb(255, 138, 138)) : Brushes.White;
            SetGauges(key, v);
        }

        double lat = me.Y, lng = me.X;
        LatLong.Text = $"Lat {lat:N0} · Long {lng:N0}";
        var zones = MapData.ZonesAt(lat, lng);
        // Warns only for a non-exempt class that is alive, above 0.401 growth, and inside any
        // sanctuary zone.
        bool exempt = SanctuaryExempt.Any(s => me.Cls.Contains(s, StringComparison.OrdinalIgnoreCase));
        sanctWarn.SetActive(!exempt && me.Health > 0 && me.Growth > 0.401 && zones.Any(z => z.Item1.Key == "sanctuary"));
        ZonePill.Visibility = zones.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NorthLetter.Visibility = Visibility.Collapsed;
        if (zones.Count > 0)
        {
            // The first zone found fills the pill; any layer other than sanctuary or migration is
            // labelled Patrol.
            var (layer, name) = zones[0];
            ZoneText.Text = (layer.Key switch
            {
                "sanctuary" => "Sanctuary",
                "migration" => "Migration",
                _ => "Patrol"
            }) + " " + name;
            ZonePill.Background = new SolidColorBrush(layer.Key switch
            {
                "sanctuary" => Color.FromRgb(61, 191, 126),
                "migration" => Color.FromRgb(255, 123, 181),
                _ => Color.FromRgb(255, 107, 107)
            });
        }

        if (me.Cam is double cam)
        {
            // Example: cam 0 gives 90 → "E 90°"; a heading of -30 normalises to 330, 330/45 = 7.33
            // rounds to 7 → NW.
            targetRot = cam + 90;
            State.HasFacing = true;
            double deg = (targetRot % 360 + 360) % 360;
            Heading.Text = $"{Compass[(int)Math.Round(deg / 45) % 8]} {deg:0}°";
        }

        var now = DateTime.UtcNow;
        // The first sample snaps everything. A new position eases from the currently displayed
        // one. An identical sample returns early and leaves sampleT unchanged.
        if (!State.Have)
        {
            State.Lat = fromLat = toLat = lat;
            State.Lng = fromLng = toLng = lng;
            moveAnchor = (lat, lng);
            State.Have = true;
        }
        else if (lat != toLat || lng != toLng)
        {
            gapMs = Math.Clamp((now - sampleT).TotalMilliseconds, 16, 1000);
            fromLat = State.Lat;
            fromLng = State.Lng;
            toLat = lat;
            toLng = lng;
        }
        else return;
        sampleT = now;

        // Without a camera heading, face the direction of travel.
        if (me.Cam == null)
        {
            // Travel heading in image space: atan2(dx, -dy) puts 0° up and 90° right, because
            // image y grows downward. Moving 10 px right gives 90°.
            var a = MapData.ToImg(moveAnchor.lat, moveAnchor.lng);
            var b = MapData.ToImg(lat, lng);
            if ((b - a).Length > 2)
            {
                targetRot = Math.Atan2(b.X - a.X, -(b.Y - a.Y)) * 180 / Math.PI;
                moveAnchor = (lat, lng);
                lastMove = now;
                State.HasFacing = State.Moving = true;
                Heading.Text = "ไปทาง " + Dirs[(int)Math.Round((targetRot % 360 + 360) % 360 / 45) % 8];
                return;
            }
            // After 3 s without a move of more than 2 px, the heading line reads as stopped.
            if (State.Moving && (now - lastMove).TotalSeconds > 3)
            {
                State.Moving = false;
                Heading.Text = "หยุดอยู่";
            }
        }
    }

    // Per frame: ease position and heading toward the latest sample and scroll the minimap under the pin.
    private void Animate()
    {
        var now = DateTime.UtcNow;
        // dt is capped at 0.1 s, so one late frame moves at most the full step.
        if ((now - lastFrame).TotalMilliseconds < 33) return;
        double dt = Math.Min(0.1, (now - lastFrame).TotalSeconds);
        lastFrame = now;
        if (!State.Have) { Cone.Opacity = 0; return; }

        // At a 33 ms frame t ≈ 0.46: each frame closes about 46% of the remaining distance. The
        // turn factor dt × 28 reaches about 0.92.
        double t = Math.Min(1, dt * 14);
        State.Lat += (toLat - State.Lat) * t;
        State.Lng += (toLng - State.Lng) * t;
        // Example: target 10, current 350: ((-340) % 360 + 540) % 360 - 180 = 20, a 20° turn
        // through north.
        double turn = ((targetRot - State.Rot) % 360 + 540) % 360 - 180;   // shortest way round
        State.Rot = ((State.Rot + turn * Math.Min(1, dt * 28)) % 360 + 360) % 360;
        targetRot = (targetRot % 360 + 360) % 360;

        var p = ToMini(State.Lat, State.Lng);
        // Layers move by whole pixels so the pin stays centred over the player's point without
        // sub-pixel blur.
        double ox = Math.Round(MapCanvas.Width / 2 - p.X);
        double oy = Math.Round(MapCanvas.Height / 2 - p.Y);
        // Turns above 0.8° update the cone and keep the fast render cadence going.
        if (Math.Abs(ConeRot.Angle - State.Rot) > 0.8)
        {
            ConeRot.Angle = State.Rot;
            lastMotion = now;
        }
        Cone.Opacity = State.HasFacing ? 1 : 0;
        // With unchanged offsets no layout properties are written this frame.
        if (ox == lastOx && oy == lastOy) return;
        lastOx = ox;
        lastOy = oy;
        lastMotion = now;
        Canvas.SetLeft(MapImg, ox);
        Canvas.SetTop(MapImg, oy);
        Canvas.SetLeft(ZoneLayer, ox);
        Canvas.SetTop(ZoneLayer, oy);
        Canvas.SetLeft(PointLayer, ox);
        Canvas.SetTop(PointLayer, oy);
        Canvas.SetLeft(LiveLayer, ox);
        Canvas.SetTop(LiveLayer, oy);
        Canvas.SetLeft(Me, MapCanvas.Width / 2 - 12);
        Canvas.SetTop(Me, MapCanvas.Height / 2 - 12);
        ConeRot.Angle = State.Rot;
    }
}
