/*
 * Runs a click-through overlay HUD that shows the player's stats, a minimap that scrolls under a
 * fixed player dot, zone and Prime progress pills, party members, and animals and points within
 * range. LiveFeed samples reach OnMe on the UI thread. OnMe updates the widgets and sets target
 * coordinates and heading, and Animate, run on each render frame, eases the shared LiveState
 * toward those targets and shifts the map layers. AiFeed is polled every 500 ms and redraws the
 * live layer, and a one-second presence timer hides the HUD and stops voice once no character data
 * has arrived for 6 seconds. Global hotkeys can only be registered after OnLoaded has obtained the
 * window handle; their presses come back through WndProc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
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
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using SColor = System.Windows.Media.Color;

namespace SolriVan;

public partial class MainWindow : Window
{
    // ---- Win32 ----
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint h, int i);
    /// <summary>
    /// SetWindowLong writes back the extended style read by GetWindowLong. RegisterHotKey and
    /// UnregisterHotKey manage system-wide keys whose presses arrive as WM_HOTKEY. GetAsyncKeyState
    /// is sampled to tell whether the hold-mode map key is down.
    /// </summary>
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint h, int i, int v);
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint h, int id, uint mod, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint h, int id);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);

    /// <summary>
    /// Standard Win32 message posted to the registering window; its wParam carries the id passed to
    /// RegisterHotKey.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_LAYERED = 0x80000;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    /// <summary>
    /// Ids given to RegisterHotKey for this window; WndProc matches the WM_HOTKEY wParam against
    /// them.
    /// </summary>
    private const int HK_TOGGLE = 1, HK_MOVE = 2, HK_QUIT = 3, HK_SETUP = 4, HK_MAP = 6;
    // กำลังอยู่ในเซิร์ฟหรือไม่ — ใช้ซ่อนการ์ดเวลาไม่ได้เล่นเกมอยู่
    public bool InServer => inServer;
    /// <summary>
    /// Loaded once and handed to feeds and child windows as a getter or reference, so they read the
    /// current values after the setup dialog edits them.
    /// </summary>
    private readonly Settings cfg = Settings.Load();
    private readonly LiveFeed feed;
    private readonly AiFeed aiFeed;
    /// <summary>
    /// Besides polling animals, each tick re-applies the click-through style.
    /// </summary>
    private readonly DispatcherTimer aiPoll = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer update = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// The HUD is visible only when inServer is true and userHidden is false; the toggle hotkey and
    /// tray flip this flag.
    /// </summary>
    private bool userHidden;
    /// <summary>
    /// Starts true so the first presence check, which sees no data yet, counts as a transition and
    /// runs the leave-server branch that hides the HUD and stops voice.
    /// </summary>
    private bool inServer = true;
    /// <summary>
    /// Lets the launcher reopen on leaving a server only after a real session, not at startup.
    /// </summary>
    private bool wasInGame;
    // เวลาที่ได้ข้อมูลตัวละครล่าสุด — ห่างเกิน 6 วิ ถือว่าออกจากเซิร์ฟแล้ว
    private DateTime lastInGame = DateTime.MinValue;
    /// <summary>
    /// Drives UpdatePresence, so leaving is noticed even when the feed stops sending samples.
    /// </summary>
    private DispatcherTimer presence = new() { Interval = TimeSpan.FromSeconds(1) };

    // ---- State ----
    public readonly LiveState State = new();
    /// <summary>
    /// Created lazily by BigMap() and then reused.
    /// </summary>
    private MapWindow? bigMap;
    private LauncherWindow? launcher;

    // หน้าต่างหลักของแอป — สร้างครั้งเดียวแล้วใช้ซ้ำ
    private LauncherWindow Launcher()
    {
        // Creates the window once; the callbacks and event handlers below are attached only on
        // that first creation.
        if (launcher != null) return launcher;
        launcher = new LauncherWindow(cfg, State, () => ShowSetup(), voice);
        launcher.HotkeysChanged += ApplyHotkeys;
        // While the launcher records a new key combination, the customizable hotkeys are
        // unregistered so the press reaches the launcher instead of firing a hotkey. When capture
        // ends, ApplyHotkeys registers them again from cfg.
        launcher.HotkeyCapture += on =>
        {
            if (on) foreach (int id in new[] { HK_SETUP, HK_TOGGLE, HK_MAP })
                    UnregisterHotKey(hwnd, id);
            else ApplyHotkeys();
        };
        return launcher;
    }

    private void ShowLauncher(string page)
    {
        var w = Launcher();
        w.ShowPage(page);
        if (!w.IsVisible) w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;

        // ดึงหน้าต่างขึ้นหน้าสุดแล้วให้โฟกัส
        w.Topmost = true;
        // Making the window topmost for the Activate call lifts it above other windows, and
        // clearing Topmost afterwards returns it to normal stacking.
        w.Activate();
        w.Topmost = false;
    }

    /// <summary>
    /// Keyed by stat name ("health", "stamina", …). Fill is the animated bar, Val the percent text,
    /// and Bg the track whose ActualWidth sets the full length.
    /// </summary>
    private readonly Dictionary<string, (System.Windows.Controls.Border Fill, System.Windows.Controls.TextBlock Val, System.Windows.Controls.Border Bg)> bars = new();
    /// <summary>
    /// From/to pairs are the display start and the latest sample target; gapMs holds the clamped
    /// time between the last two differing samples.
    /// </summary>
    private double fromLat, fromLng, toLat, toLng, gapMs = 100;          // ค่อย ๆ ไหลจากตำแหน่งเดิมไปตำแหน่งใหม่
    private DateTime sampleT = DateTime.UtcNow;
    /// <summary>
    /// Degrees; Animate turns State.Rot toward it by the shortest way.
    /// </summary>
    private double targetRot;
    /// <summary>
    /// Heading is only recomputed once the position has moved more than 2 image pixels from this
    /// anchor.
    /// </summary>
    private (double X, double Y) moveAnchor;                              // ตำแหน่งตอนเลี้ยวครั้งก่อน
    private DateTime lastMove;
    private DateTime lastFrame = DateTime.UtcNow;
    /// <summary>
    /// Species matched by case-insensitive substring of the class name; they never trigger the
    /// sanctuary warning.
    /// </summary>
    static readonly string[] SanctuaryExempt = { "Troodon", "Hypsilophodon", "Beipiaosaurus", "Dryosaurus" };
    /// <summary>
    /// Set by the updater's restart flag so that the first server entry keeps the key hints
    /// dismissed.
    /// </summary>
    private bool quietStart = Environment.GetCommandLineArgs().Contains("--updated");
    private readonly SanctuaryWarning sanctWarn = new();
    private readonly ToastWindow questToasts = new(true);
    /// <summary>
    /// Indexed by the heading rounded to 45° steps, clockwise from north; Compass uses the same
    /// order.
    /// </summary>
    static readonly string[] Dirs = { "↑ เหนือ", "↗ ตอ.เฉียงเหนือ", "→ ตะวันออก", "↘ ตอ.เฉียงใต้", "↓ ใต้", "↙ ตต.เฉียงใต้", "← ตะวันตก", "↖ ตต.เฉียงเหนือ" };
    static readonly string[] Compass = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
    readonly VoiceClient voice;
    /// <summary>
    /// Assigned in OnLoaded; the null-forgiving initializer only covers the time before that.
    /// </summary>
    KillFeed killFeed = null!;

    public MainWindow()
    {
        // Pauses the UI thread for 1.5 s when started by the updater.
        if (Environment.GetCommandLineArgs().Contains("--updated"))
            System.Threading.Thread.Sleep(1500);   // รอโปรเซสเก่าปิดตัวให้เสร็จ

        // เปิดแอปซ้ำตอนรันอยู่ → โฟกัสหน้าต่างเดิม ไม่ใช่สร้างใหม่
        App.ShowRequested += () => ShowLauncher("home");
        voice = new VoiceClient(() => cfg);
        voice.StateChanged += () => Dispatcher.BeginInvoke(ShowVoiceState);
        Updater.CleanupOld();            // เก็บเศษ .old / .new ของอัปเดตก่อน
        Installer.EnsureDesktopShortcutOnce(cfg);   // สร้างไอคอนบนหน้าจอให้ครั้งเดียว
        InitializeComponent();
        // Must run before the mmScale line, which divides by MapData.ImgW.
        MapData.Load();
        UiScale.ScaleX = UiScale.ScaleY = cfg.Scale;
        Opacity = cfg.Opacity;

        var bmp = new BitmapImage(new Uri("pack://application:,,,/Assets/minimap.jpg"));
        var source = bmp;
        MapImg.Source = source;
        // Converts map-image coordinates to bitmap pixels; for example, a 2048-px bitmap over a
        // 4096-unit image gives 0.5.
        mmScale = source.PixelWidth / MapData.ImgW;                 // ขนาดจริง → ขนาดบนจอ
        // The image is scaled by MapZoom; ToMini applies the same factor so markers line up with
        // it.
        MapImg.Width = source.PixelWidth * cfg.MapZoom;
        MapImg.Height = source.PixelHeight * cfg.MapZoom;
        BuildMinimapLayers();
        BuildBars();

        feed = new LiveFeed(() => cfg);
        aiFeed = new AiFeed(() => cfg);
        aiFeed.Updated += () => Dispatcher.BeginInvoke(DrawLiveAnimals);
        // Animals are fetched only while the HUD or the big map is showing, but click-through is
        // re-checked on every tick regardless.
        aiPoll.Tick += async (_, _) =>
        {
            KeepClickThrough();
            if (IsVisible || (bigMap?.IsShown ?? false))
                await aiFeed.Poll();
        };
        // Feed events are wrapped in BeginInvoke so the handlers touch WPF elements on the UI
        // thread, whatever thread raised them.
        feed.Changed += me => Dispatcher.BeginInvoke(() => OnMe(me));
        feed.Connection += up => Dispatcher.BeginInvoke(() =>
        {
            // The connection dot is green while connected and red otherwise; only a lost
            // connection overwrites the class line.
            Dot.Fill = new SolidColorBrush(up ? Color.FromRgb(0x10, 0xB9, 0x81) : Color.FromRgb(0xF4, 0x3F, 0x5E));
            if (!up) Cls.Text = "เชื่อมต่อเซิร์ฟไม่ได้ กำลังลองใหม่…";
        });
        Loaded += OnLoaded;
        // Placement waits for ContentRendered because it needs ActualWidth and ActualHeight, which
        // are zero before layout.
        ContentRendered += (_, _) => PlaceWindow();
        // Fires on every render frame; Animate throttles itself to about 30 fps.
        CompositionTarget.Rendering += (_, _) => Animate();
    }

    /// <summary>
    /// A negative saved Left or Top means no saved position, so the window defaults to 8 px from
    /// the work area's left and bottom edges. The clamps then keep it fully on screen. Math.Max
    /// keeps the clamp's upper bound from falling below the lower one when the window is larger
    /// than the work area, since Math.Clamp throws in that case.
    /// </summary>
    private void PlaceWindow()
    {
        var wa = SystemParameters.WorkArea;
        Left = cfg.Left >= 0 ? cfg.Left : wa.Left + 8;
        Top = cfg.Top >= 0 ? cfg.Top : (wa.Bottom - ActualHeight - 8);
        Left = Math.Clamp(Left, wa.Left, Math.Max(wa.Left, wa.Right - ActualWidth));
        Top = Math.Clamp(Top, wa.Top, Math.Max(wa.Top, wa.Bottom - ActualHeight));
    }

    private nint hwnd;
    private TrayIcon tray = null!;
    private bool moveMode;
    private KeyHintWindow? hints;
    private PartyWindow? partyWin;
    private IReadOnlyList<PartyMember> partyNow = Array.Empty<PartyMember>();
    private string? lastPrime;
    private string? lastPrimeDino;
    private bool lastPrimeOk;
    private bool hintsDismissed;
    private Hotkey mapKey;
    private string? iconFor;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The handle exists only after the window is loaded; the hook routes WM_HOTKEY to WndProc.
        hwnd = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(hwnd).AddHook(WndProc);

        // Move (Ctrl+F8) and quit (Ctrl+Shift+F8) are fixed; the remaining keys come from cfg
        // through ApplyHotkeys.
        RegisterHotKey(hwnd, HK_MOVE, (uint)ModifierKeys.Control, (uint)KeyInterop.VirtualKeyFromKey(Key.F8));
        RegisterHotKey(hwnd, HK_QUIT, (uint)(ModifierKeys.Control | ModifierKeys.Shift), (uint)KeyInterop.VirtualKeyFromKey(Key.F8));
        ApplyHotkeys();
        // Subscribing after ApplyHotkeys has already started the timer is harmless, because no
        // tick can run until this handler returns to the dispatcher.
        holdPoll.Tick += (_, _) => PollHold();

        SetClickThrough(true);                       // ไม่บังการคลิกเกม (Ctrl+F8 เพื่อย้าย)
        hints = new KeyHintWindow(cfg);
        partyWin = new PartyWindow(cfg);
        // Keeps the hint and party windows shown or hidden together with the HUD.
        IsVisibleChanged += (_, _) => { SyncHints(); SyncParty(); };
        SyncHints();
        // Without both credentials the settings page and the modal setup dialog open together.
        if (string.IsNullOrWhiteSpace(cfg.Key) || string.IsNullOrWhiteSpace(cfg.SteamId))
        {
            ShowLauncher("settings");   // ยังไม่ได้ตั้ง Key/SteamID — เปิดหน้าตั้งค่า
            ShowSetup();
        }
        else if (!Environment.GetCommandLineArgs().Contains("--updated"))
        {
            ShowLauncher("home");       // เปิดหน้าหลักตอนเริ่มแอป
        }

        // Tray callbacks, in order: open the launcher on its current page, toggle the HUD, check
        // for updates, and quit.
        tray = new TrayIcon(() =>
        {
            ShowLauncher(launcher?.IsVisible == true ? launcher.CurrentPage : "home");
        }, () => ToggleHud(), () => CheckUpdate(), () => System.Windows.Application.Current.Shutdown());

        // Shows the update note for 8 s. The timer clears it only if the text still starts with
        // the sparkle, so a message written in the meantime is kept.
        if (Environment.GetCommandLineArgs().Contains("--quiet"))
        {
            Mode.Text = $"✨ อัปเดตเป็น v{Updater.Display} แล้ว";
            var clear = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            clear.Tick += (_, _) => { clear.Stop(); if (Mode.Text.StartsWith("✨")) Mode.Text = moveMode ? "ลากเพื่อย้าย" : ""; };
            clear.Start();
        }
        else if (Environment.GetCommandLineArgs().Contains("--updated"))
        {
            ShowLauncher("home");           // เปิดหน้าหลักให้ดูว่าได้อะไรใหม่
            launcher?.ShowUpdated();
            tray.Notify("อัปเดตเสร็จแล้ว ✨", $"Unicorn Island v{Updater.Display} พร้อมใช้งาน");
        }
        feed.Restart();
        aiPoll.Start();
        try { voice.Start(); } catch (Exception ex) { Mode.Text = "เสียง: " + ex.Message; }
        // Passes the same 6-second in-game test used by presence tracking.
        killFeed = new KillFeed(() => cfg, () => (DateTime.UtcNow - lastInGame).TotalSeconds < 6);
        presence.Tick += (_, _) => UpdatePresence();
        presence.Start();
        killFeed.Restart();
        // Null shows the round logo until a species is known.
        SetDinoIcon(null);
        // Fetches the online count once now and then every 15 seconds.
        _ = PollOnline();
        var onl = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        onl.Tick += async (_, _) => await PollOnline();
        onl.Start();

        // preload — สร้างแผนที่ใหญ่ไว้ก่อนตอนว่าง ไม่ต้องรอตอนกดครั้งแรก
        _ = Dispatcher.BeginInvoke(new Func<MapWindow>(BigMap), DispatcherPriority.ApplicationIdle);

        // Checks for updates immediately and then on the one-minute timer.
        _ = CheckUpdate();
        update.Tick += async (_, _) => await CheckUpdate();
        update.Start();
    }

    /// ติ๊กความคืบหน้าไปที่ Prime ตามการ์ด — นับว่าผ่านเงื่อนไขกี่ข้อ และแจ้งข้อใหม่ที่เพิ่งผ่าน
    void CheckPrimeQuests(Me me)
    {
        // Prime is a 10-character string of '0'/'1', one character per condition; any other
        // length, or null, is ignored and leaves the baseline untouched.
        var p = me.Prime;
        if (p == null || p.Length != 10) return;

        // เปลี่ยนไดโน = เริ่มใหม่ ไม่ใช่ล้มเหลว — แยก state ต่อตัว
        var pKey = me.Name + "|" + me.Cls;
        // A drop of two or more met conditions resets the baseline without toasts. For example,
        // "1110000000" (3) to "1000000000" (1) gives 1 < 2, which counts as regressed; a drop of
        // one (2 < 2) does not.
        bool regressed = lastPrimeDino == pKey && lastPrime != null
                      && p.Count(c => c == '1') < lastPrime.Count(c => c == '1') - 1;

        if (lastPrimeDino == pKey && lastPrime != null && !regressed)
        {
            int done = p.Count(c => c == '1');
            bool any = false;
            // Toasts every index that went from '0' to '1'. For example, going from "1000000000"
            // to "1100000000" toasts condition 2 with "2/10".
            for (int i = 0; i < 10; i++)
                if (lastPrime[i] == '0' && p[i] == '1')
                {
                    questToasts.Add("prime", $"✓ {i + 1}. {MapWindow.PrimeNames[i]}  ·  สำเร็จ {done}/10");
                    any = true;
                }
            if (me.PrimeOk && !lastPrimeOk)
            { questToasts.Add("prime", "🎉 ครบเงื่อนไขแล้ว ไดโนตัวนี้มีสิทธิ์เป็น Prime"); any = true; }
            // Plays one sound per sample however many toasts were added.
            if (any) Sounds.Play("prime");
        }
        // The baseline is replaced on every accepted sample, including the first one for a
        // dinosaur and regressions, so later comparisons are against this sample.
        lastPrime = p;
        lastPrimeDino = pKey;
        lastPrimeOk = me.PrimeOk;
    }

    /// <summary>
    /// The second Parse argument is the fallback combination: F4 for the launcher and F8 for the
    /// HUD. Unregistering first removes the previous combination when the user changes a key.
    /// </summary>
    private void ApplyHotkeys()
    {
        var up = Hotkey.Parse(cfg.LauncherHotkey, new Hotkey(ModifierKeys.None, Key.F4));
        var hk = Hotkey.Parse(cfg.HudHotkey, new Hotkey(ModifierKeys.None, Key.F8));
        UnregisterHotKey(hwnd, HK_SETUP); UnregisterHotKey(hwnd, HK_TOGGLE);
        RegisterHotKey(hwnd, HK_SETUP, up.Win32Mods, up.Vk);
        RegisterHotKey(hwnd, HK_TOGGLE, hk.Win32Mods, hk.Vk);
        ApplyMapKey();
        hints?.Refresh();
    }

    /// <summary>
    /// A 30 ms poll keeps hold-to-show responsive; it runs only in hold mode.
    /// </summary>
    DispatcherTimer holdPoll = new() { Interval = TimeSpan.FromMilliseconds(30) };

    /// <summary>
    /// Stopping the timer and unregistering before choosing a mode means a switch in either
    /// direction leaves only one mechanism active.
    /// </summary>
    private void ApplyMapKey()
    {
        // โหมด "hold" ไม่ลงทะเบียนฮอตคีย์ — ใช้ตรวจปุ่มค้างแทน
        mapKey = Hotkey.Parse(cfg.MapHotkey, new Hotkey(ModifierKeys.Alt, Key.M));
        UnregisterHotKey(hwnd, HK_MAP);
        holdPoll.Stop();
        if (cfg.MapKeyMode == "hold") { holdPoll.Start(); return; }
        RegisterHotKey(hwnd, HK_MAP, mapKey.Win32Mods, mapKey.Vk);
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is physically down.
    /// </summary>
    private static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    private void PollHold()
    {
        // 0x12, 0x11 and 0x10 are the Win32 virtual-key codes for Alt, Ctrl and Shift. Each
        // modifier's state must equal whether the combination includes it, so for Alt+M, holding
        // Ctrl as well keeps the map closed.
        bool want = Down((int)mapKey.Vk)
                    && Down(0x12) == mapKey.Mods.HasFlag(ModifierKeys.Alt)
                    && Down(0x11) == mapKey.Mods.HasFlag(ModifierKeys.Control)
                    && Down(0x10) == mapKey.Mods.HasFlag(ModifierKeys.Shift);
        // Outside a server, a held key neither opens nor closes the map.
        if (!inServer) return;
        var mw = BigMap();
        // Release closes the map only while its Interactive flag is false, so a map opened with
        // the toggle key stays open.
        if (want && !mw.IsShown) mw.Open(false);
        else if (!want && mw.IsShown && !mw.Interactive) mw.Close2();
    }

    /// <summary>
    /// The callback lets the map window rebuild the minimap layers and the live layer.
    /// </summary>
    MapWindow BigMap() => bigMap ??= new MapWindow(cfg, State, () => { BuildMinimapLayers(); DrawLiveAnimals(); });

    /// <summary>
    /// In-game status is passed on, and progress text goes to Mode. A non-null result shuts this
    /// process down. Any exception restores Mode to its idle text.
    /// </summary>
    private async Task CheckUpdate()
    {
        try
        {
            bool inGame = (DateTime.UtcNow - lastInGame).TotalSeconds < 6;
            var r = await Updater.CheckAndApply(cfg.Server, t => Mode.Text = t, inGame);
            if (r != null) System.Windows.Application.Current.Shutdown();      // เปิดตัวใหม่แล้ว
        }
        catch { Mode.Text = moveMode ? "ลากเพื่อย้าย" : ""; }
    }

    /// <summary>
    /// Modal; on OK, everything that was read from cfg at startup is applied again without
    /// restarting.
    /// </summary>
    private void ShowSetup()
    {
        var win = new SetupWindow(cfg);
        if (win.ShowDialog() == true)                // เซฟ + รีเฟรชในตัว ไม่ปิดแอป
        {
            ApplyMapKey();
            UiScale.ScaleX = UiScale.ScaleY = cfg.Scale;
            // The cast relies on the constructor having assigned a BitmapImage.
            MapImg.Width = ((BitmapImage)MapImg.Source).PixelWidth * cfg.MapZoom;
            MapImg.Height = ((BitmapImage)MapImg.Source).PixelHeight * cfg.MapZoom;
            BuildMinimapLayers();
            DrawLiveAnimals();
            feed.Restart();
            try { voice.Start(); } catch (Exception ex) { Mode.Text = "เสียง: " + ex.Message; }
            ShowVoiceState();
            // Clearing Have makes the next sample snap to its position instead of gliding from the
            // old one.
            State.Have = false;
        }
    }

    /// <summary>
    /// The pill shows only when voice is both enabled and connected. The talking state takes
    /// priority over the mode label.
    /// </summary>
    private void ShowVoiceState()
    {
        bool on = cfg.VoiceEnabled && voice.Connected;
        VoicePill.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Any mode other than "auto" gets the push-to-talk label.
        bool toggle = cfg.VoiceMode != "auto";
        VoiceText.Text = voice.Talking ? "🎙 กำลังพูด"
                       : toggle ? $"🎙 กด {VoiceClient.KeyLabel(cfg.VoiceKey)} เพื่อพูด"
                       : "🎙 เปิดไมค์อัตโนมัติ";
        VoicePill.Background = new SolidColorBrush(voice.Talking
            ? Color.FromRgb(0xFF, 0x6F, 0xA8)
            : Color.FromArgb(0x99, 0x2B, 0x3A, 0x55));
    }

    /// <summary>
    /// Skipped in move mode, so dragging keeps working, and before the handle exists. Otherwise it
    /// restores click-through if either of its two style bits was lost.
    /// </summary>
    private void KeepClickThrough()
    {
        if (moveMode || hwnd == 0) return;
        int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        if ((ex & (WS_EX_TRANSPARENT | WS_EX_LAYERED)) != (WS_EX_TRANSPARENT | WS_EX_LAYERED))
            SetClickThrough(true);
        hints?.KeepClickThrough();
        partyWin?.KeepClickThrough();
    }

    private void SetClickThrough(bool on)
    {
        // Layered, tool-window and no-activate are always kept, so the window stays out of the
        // taskbar and Alt+Tab and never takes focus. Only WS_EX_TRANSPARENT, which together with
        // layered lets clicks pass through, is toggled.
        int ex = GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
        ex = on ? ex | WS_EX_TRANSPARENT : ex & ~WS_EX_TRANSPARENT;
        SetWindowLong(hwnd, GWL_EXSTYLE, ex);
    }

    /// <summary>
    /// -1 means no previous growth sample, so the first sample cannot count as a new body.
    /// </summary>
    double visitGrowth = -1;
    private void TrackVisited(Me me)
    {
        string key = me.Name + "|" + me.Cls;
        // ชื่อ+สายพันธุ์เดิมอาจเป็นตัวใหม่ก็ได้ — เช็กความโตที่ลดลงด้วย (เกิน 0.2 ถือว่าเกิดใหม่)
        bool freshBody = visitGrowth >= 0 && me.Growth < visitGrowth - 0.2;
        visitGrowth = me.Growth;
        bool changed = cfg.VisitedDino != key || freshBody;
        cfg.VisitedDino = key;
        if (changed) cfg.Visited.Clear();
        // Adds zone ids at the current position; the settings are saved and the big map notified
        // only when something changed.
        foreach (var id in MapData.ZoneIdsAt(me.Y, me.X))
            if (!cfg.Visited.Contains(id)) { cfg.Visited.Add(id); changed = true; }
        if (changed) { cfg.Save(); bigMap?.VisitedChanged(); }
    }

    private void SyncHints()
    {
        if (hints == null) return;
        // Hints show only while the HUD is visible, hints are enabled in cfg, and no hotkey has
        // dismissed them.
        bool show = IsVisible && cfg.ShowKeyHints && !hintsDismissed;
        if (show && !hints.IsVisible) hints.Show();
        else if (!show && hints.IsVisible) hints.Hide();
    }

    private void SyncParty()
    {
        if (partyWin == null) return;
        // The party window hides whenever the party is empty.
        bool show = IsVisible && cfg.ShowParty && partyNow.Count > 0;
        if (show && !partyWin.IsVisible) partyWin.Show();
        else if (!show && partyWin.IsVisible) partyWin.Hide();
    }

    private nint WndProc(nint h, int msg, nint w, nint l, ref bool handled)
    {
        // Every WM_HOTKEY is marked handled, including ids not listed below.
        if (msg == WM_HOTKEY)
        {
            switch (w.ToInt32())
            {
                // Toggling the HUD also dismisses the hints until the next server entry resets the
                // flag.
                case HK_TOGGLE: hintsDismissed = true; ToggleHud(); break;
                case HK_MOVE:   // Ctrl+F8 — สลับโหมดย้ายตำแหน่ง
                    moveMode = !moveMode;
                    // Click-through is turned off while moving so the mouse can grab the window.
                    SetClickThrough(!moveMode);
                    Mode.Text = moveMode ? "ลากเพื่อย้าย" : "";
                    Card.BorderBrush = moveMode ? new SolidColorBrush(Color.FromRgb(0xFF, 0x80, 0x97)) : Brushes.Transparent;
                    Card.Background = moveMode ? new SolidColorBrush(Color.FromArgb(64, 0xFF, 0xB7, 0xC9)) : Brushes.Transparent;
                    if (!moveMode)
                    {
                        // The position is saved when move mode ends; PlaceWindow uses it on the
                        // next start.
                        cfg.Left = Left; cfg.Top = Top; cfg.Save();
                    }
                    hints?.SetMove(moveMode);
                    partyWin?.SetMove(moveMode);
                    break;
                case HK_QUIT:   // Ctrl+Shift+F8 — ปิดแอป
                    Close();
                    break;
                case HK_SETUP:  // ปุ่มลัดที่กำหนดเอง — ขึ้น/ซ่อนหน้าแอป
                    // Hides only when the launcher is visible, focused and not minimized; in any
                    // other case it is brought forward on its current or home page.
                    if (launcher is { } lw && lw.IsVisible && lw.IsActive && lw.WindowState != WindowState.Minimized)
                        lw.Hide();              // เปิดและโฟกัสอยู่ → ซ่อน
                    else
                        ShowLauncher(launcher?.IsVisible == true ? launcher.CurrentPage : "home");
                    break;
                case HK_MAP:
                    if (inServer)   // แมพใหญ่เฉพาะตอนอยู่ในเซิร์ฟ
                    {
                        var mw = BigMap();
                        if (mw.IsShown) mw.Close2();
                        else mw.Open(true);
                    }
                    break;
            }
            handled = true;
        }
        return 0;
    }
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // Dragging happens only in move mode; otherwise the window is click-through and receives
        // no clicks.
        if (moveMode) DragMove();
    }

    protected override void OnClosed(EventArgs e)
    {
        tray?.Dispose();
        hints?.Close();
        foreach (var id in new[] { HK_TOGGLE, HK_MOVE, HK_QUIT, HK_SETUP, HK_MAP })
            UnregisterHotKey(hwnd, id);
        // Shuts down the whole application, including the launcher and the other windows.
        System.Windows.Application.Current.Shutdown();
        base.OnClosed(e);
    }

    // ================= rendering =================
    internal static Color Hex(string s) => (Color)System.Windows.Media.ColorConverter.ConvertFromString(s);
    /// <summary>
    /// For example, 0.456 gives "46%".
    /// </summary>
    static string Pct(double v) => $"{Math.Round(v * 100)}%";   // ปัดเป็นจำนวนเต็ม

    /// <summary>
    /// Outside a server the flag still flips, but the HUD stays hidden until presence returns.
    /// </summary>
    private void ToggleHud()
    {
        userHidden = !userHidden;
        Visibility = inServer && !userHidden ? Visibility.Visible : Visibility.Hidden;
    }

    private void SetDinoIcon(string? species)
    {
        // The cached species avoids reloading the same image on every sample; the null check
        // forces a first load.
        if (iconFor == species && DinoIcon.Source != null) return;
        iconFor = species;
        BitmapImage? img = null;
        if (species != null)
        {
            var uri = new Uri("pack://application:,,,/Assets/dinos/" + species + ".png");
            try
            {
                // Checking the resource stream first lets a species without an image fall back to
                // the logo; any exception does the same.
                if (System.Windows.Application.GetResourceStream(uri) != null)
                    img = new BitmapImage(uri);
            }
            catch { }
        }
        DinoIcon.Source = img ?? new BitmapImage(new Uri("pack://application:,,,/Assets/ui/logo-round.png"));
    }

    private async Task PollOnline()
    {
        try
        {
            // A client with a 5-second timeout is created per poll and disposed afterwards.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var json = await http.GetStringAsync(cfg.Server.TrimEnd('/') + "/api/public");
            using var doc = JsonDocument.Parse(json);
            // Expects an integer "online" property; any network or parse failure shows a dash
            // instead.
            OnlineText.Text = $"{doc.RootElement.GetProperty("online").GetInt32()} ออนไลน์";
        }
        catch { OnlineText.Text = "– ออนไลน์"; }
    }

    /// <summary>
    /// Called from the one-second timer and from every sample. The early return means the actions
    /// below run only when in-server status changes.
    /// </summary>
    private void UpdatePresence()
    {
        bool now = (DateTime.UtcNow - lastInGame).TotalSeconds < 6;
        if (now == inServer) return;
        inServer = now;
        if (inServer)
        {
            // The first entry after an updater restart keeps the hints dismissed; every later
            // entry shows them again.
            if (quietStart) { quietStart = false; hintsDismissed = true; }
            else hintsDismissed = false;
        }
        Visibility = inServer && !userHidden ? Visibility.Visible : Visibility.Hidden;
        if (!inServer && bigMap?.IsShown == true) bigMap.Close2();
        if (!inServer) sanctWarn.SetActive(false);
        voice.Allowed = inServer;
        if (inServer)
        {
            try { voice.Start(); } catch (Exception ex) { Mode.Text = "เสียง: " + ex.Message; }
        }
        else voice.Stop();
        // Brings back the launcher when a session ends, but not at startup.
        if (!inServer && wasInGame) ShowLauncher("home");
        if (inServer) wasInGame = true;
    }

    /// <summary>
    /// Each definition is a key, label, icon colour, fill tint, and SVG path data for the icon.
    /// </summary>
    private void BuildBars()
    {
        var defs = new[]
        {
            ("health",  "พลังชีวิต", "#FF6FA8", "#FF6FA8", "M12 20s-7-4.4-7-10a4 4 0 0 1 7-2.6A4 4 0 0 1 19 10c0 5.6-7 10-7 10z"),
            ("stamina", "พลังงาน",   "#A78BFA", "#A78BFA", "M13 3L5 13h6l-1 8 8-10h-6z"),
            ("hunger",  "อาหาร",     "#FFA36C", "#FFA36C", "M15.5 3.5a5 5 0 0 1 5 5c0 3-2.6 5.4-5.5 5.4H13l-4.2 4.2a2 2 0 1 1-2.6 2.6 2 2 0 1 1-2.6-2.6 2 2 0 1 1 2.6-2.6L10.4 11V9a5.4 5.4 0 0 1 5.1-5.5z"),
            ("thirst",  "น้ำ",       "#47B3F0", "#47B3F0", "M12 3s6 6.6 6 11a6 6 0 0 1-12 0c0-4.4 6-11 6-11z"),
            ("growth",  "เติบโต",    "#3DBF7E", "#6FD3A0", "M12 21v-9 M12 12c0-4 3-6.5 7-6.5 0 4-3 6.5-7 6.5z M12 14c0-3.2-2.4-5.2-5.6-5.2 0 3.2 2.4 5.2 5.6 5.2z"),
        };
        var effect = (Effect)Resources["Outline"];
        foreach (var (key, label, c, tintHex, icon) in defs)
        {
            // The icon and label dock left and the value docks right; the track is added last, so
            // it fills the remaining width.
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var tip = new Path
            {
                Data = Geometry.Parse(icon), Stroke = Brushes.White, StrokeThickness = 3.2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, Stretch = Stretch.Uniform, Width = 9, Height = 9
            };
            var icon_border = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(Hex(c)),
                BorderBrush = Brushes.White, BorderThickness = new Thickness(2),
                Margin = new Thickness(0, 0, 8, 0), Child = tip
            };
            DockPanel.SetDock(icon_border, Dock.Left);
            row.Children.Add(icon_border);
            var lbl = new TextBlock { Text = label, Width = 56, FontSize = 11.5, Foreground = Brushes.White, Effect = effect, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(lbl, Dock.Left);
            row.Children.Add(lbl);
            var val = new TextBlock { Text = "–", Width = 40, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Effect = effect, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(val, Dock.Right);
            row.Children.Add(val);
            // The fill starts at width 0; its 2-px child draws a light highlight along the top
            // edge.
            var fill = new Border { CornerRadius = new CornerRadius(4), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Width = 0, Background = new SolidColorBrush(Hex(tintHex)), Child = new Border {
                CornerRadius = new CornerRadius(4, 4, 0, 0), Height = 2, VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(Color.FromArgb(115, 255, 255, 255))} };
            // ClipToBounds keeps the animated fill inside the rounded track.
            var bg = new Border
            {
                Height = 9, CornerRadius = new CornerRadius(4.5),
                Background = new SolidColorBrush(Color.FromArgb(89, 255, 255, 255)), // bg-white ทึบ 35%
                BorderBrush = new SolidColorBrush(Hex("#23325C")), BorderThickness = new Thickness(2), VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true,
                Child = fill
            };
            row.Children.Add(bg);
            Bars.Children.Add(row);
            // OnMe looks bars up by this key, so the keys must match the names used there.
            bars[key] = (fill, val, bg);
        }
    }

    private void OnMe(Me? me)
    {
        // Only real samples refresh lastInGame; null samples let the 6-second window run out.
        if (me is not null) lastInGame = DateTime.UtcNow;
        UpdatePresence();

        // A null sample resets the widgets to placeholders and clears Have, so the next real
        // sample snaps into place.
        if (me is null)
        {
            (Who.Text, Cls.Text) = ("", "Unicorn Island");
            sanctWarn.SetActive(false);
            (PrimePill.Visibility, ZonePill.Visibility, FacingPill.Visibility, GenderPill.Visibility) =
                (Visibility.Collapsed, Visibility.Collapsed, Visibility.Collapsed, Visibility.Collapsed);
            NorthLetter.Visibility = Visibility.Collapsed;
            LatLong.Text = "ยังไม่ได้อยู่ในเซิร์ฟ";
            SetDinoIcon(null);
            State.Have = false;
            foreach (var (Fill, Val, Bg) in bars.Values)
            { Fill.Width = 0; Val.Text = "–"; }
            return;
        }

        State.Deposit = me.Deposit;
        DepositPill.Visibility = Visibility.Collapsed;   // ตัวเลขนับถอยหลังแสดงบนแผนที่แล้ว
        // A negative Deposit hides the countdown, zero shows a check mark, and a positive value
        // shows seconds.
        MapCountdown.Visibility = me.Deposit >= 0 ? Visibility.Visible : Visibility.Collapsed;
        if (me.Deposit >= 0)
        {
            MapCountdownNum.Text = me.Deposit > 0 ? me.Deposit.ToString() : "✓";
            MapCountdownText.Text = me.Deposit > 0 ? "ยืนนิ่ง (วินาที)" : "กำลังเปลี่ยนตัว…";
        }
        Who.Text = me.Name; State.Name = me.Name;
        Cls.Text = me.Cls;
        SetDinoIcon(me.Cls);
        CheckPrimeQuests(me);
        // A null party is treated as empty, which hides the party window.
        partyNow = me.Party ?? Array.Empty<PartyMember>();
        if (partyNow.Count > 0) partyWin?.Update(partyNow, me.X, me.Y);
        SyncParty();
        bigMap?.SetParty(partyNow);

        TrackVisited(me);

        State.Prime = me.Prime; State.PrimeOk = me.PrimeOk;
        PrimePill.Visibility = me.Prime != null ? Visibility.Visible : Visibility.Collapsed;
        if (me.Prime != null)
        {
            int done = me.Prime.Count(c => c == '1');
            PrimeText.Text = $"Prime {done}/10{(me.PrimeOk ? " ✓" : "")}";
            PrimePill.Background = new SolidColorBrush(me.PrimeOk
                ? Color.FromRgb(0x3D, 0xBF, 0x7E)
                : Color.FromRgb(0xFF, 0x7B, 0xB5));
        }

        // Any value other than "Male" is shown as Female.
        bool male = me.Gender == "Male";
        GenderPill.Visibility = Visibility.Visible;
        GenderText.Text = male ? "Male" : "Female";
        GenderIcon.Text = male ? "♂" : "♀";
        GenderPill.Background = new SolidColorBrush(male
            ? Color.FromRgb(0x47, 0xB3, 0xF0)
            : Color.FromRgb(0xFF, 0x6F, 0xA8));

        foreach (var (k, val) in new[] { ("health", me.Health), ("stamina", me.Stamina), ("hunger", me.Hunger), ("thirst", me.Thirst), ("growth", me.Growth) })
        {
            // The target width is the track width minus its two 2-px borders, times the clamped
            // value. For example, a 124-px track at 0.5 gives 60.
            double v = Math.Clamp(val, 0, 1);
            var (Fill, Val, Bg) = bars[k];
            double target = Math.Max(0, (Bg.ActualWidth - 4) * v);
            // Animates only when the change exceeds half a pixel, or when Width is NaN.
            if (Math.Abs(Fill.Width - target) > 0.5 || double.IsNaN(Fill.Width))
                Fill.BeginAnimation(WidthProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(250)));
            Val.Text = Pct(v);
            // Values under 25% turn red for every bar except growth.
            Val.Foreground = k != "growth" && v < 0.25 ? new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x8A)) : Brushes.White;
        }

        // Y is used as latitude and X as longitude, consistent with the other MapData and ToMini
        // calls in this class.
        double lat = me.Y, lng = me.X;
        LatLong.Text = $"Lat {lat:N0} · Long {lng:N0}";
        var zones = MapData.ZonesAt(lat, lng);
        // True when the species is one of the exempt ones.
        bool inSanct = SanctuaryExempt.Any(s => me.Cls.Contains(s, StringComparison.OrdinalIgnoreCase));
        // Warns only a living, non-exempt dinosaur with growth above 0.401 that stands inside any
        // sanctuary zone.
        sanctWarn.SetActive(!inSanct && me.Health > 0 && me.Growth > 0.401
            && zones.Any(z => z.Layer.Key == "sanctuary"));
        ZonePill.Visibility = zones.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NorthLetter.Visibility = Visibility.Collapsed;
        if (zones.Count > 0)
        {
            // Only the first zone found at the position is shown in the pill.
            var (layer, zone) = zones[0];
            string prefix = layer.Key switch { "sanctuary" => "Sanctuary", "migration" => "Migration", _ => "Patrol" };
            ZoneText.Text = $"{prefix} {zone}";
            ZonePill.Background = new SolidColorBrush(layer.Key switch
            {
                "sanctuary" => Color.FromRgb(0x3D, 0xBF, 0x7E),
                "migration" => Color.FromRgb(0xFF, 0x7B, 0xB5),
                _ => Color.FromRgb(0xFF, 0x6B, 0x6B)
            });
        }

        if (me.Cam is double cam)
        {
            // For example, cam 45 gives 135, and 135/45 = 3 selects "SE", shown as "SE 135°".
            targetRot = cam + 90;                          // หันตามทิศกล้องเมื่อมีค่า
            State.HasFacing = true;
            double rr = ((targetRot % 360) + 360) % 360;
            Heading.Text = $"{Compass[(int)Math.Round(rr / 45) % 8]} {rr:0}°";
        }
        DateTime t = DateTime.UtcNow;
        // The first sample after a reset sets both ends of the glide and the heading anchor to the
        // same point.
        if (!State.Have)
        {
            State.Lat = fromLat = toLat = lat;
            State.Lng = fromLng = toLng = lng;
            moveAnchor = (lat, lng);
            State.Have = true;
        }
        else if (lat != toLat || lng != toLng)
        {
            // Clamped to 16–1000 ms so long pauses and bursts of samples stay bounded.
            gapMs = Math.Clamp((t - sampleT).TotalMilliseconds, 16, 1000);
            fromLat = State.Lat; fromLng = State.Lng;                       // เริ่มจากตำแหน่งที่แสดงอยู่ ไม่ใช่จากเป้าเดิม
            toLat = lat; toLng = lng;
        }
        // An unchanged sample still reaches the stopped check below while the dot is moving.
        else if (!State.Moving) return;
        // Reached only when a sample is new or the dot is still marked as moving.
        sampleT = t;

        // Without camera data, heading comes from movement. atan2(dx, -dy) gives 0° for up on the
        // image and 90° for right, so moving straight right selects "→".
        if (me.Cam is null)
        {
            var a = MapData.ToImg(moveAnchor.X, moveAnchor.Y);
            var b = MapData.ToImg(lat, lng);
            if ((b - a).Length > 2)
            {
                targetRot = Math.Atan2(b.X - a.X, -(b.Y - a.Y)) * 180 / Math.PI;
                moveAnchor = (lat, lng); lastMove = t;
                State.HasFacing = State.Moving = true;
                Heading.Text = "ไปทาง " + Dirs[(int)Math.Round((((targetRot) % 360) + 360) % 360 / 45) % 8];
            }
            else if (State.Moving && (t - lastMove).TotalSeconds > 3)
            {
                // Marked stopped after 3 seconds without moving past the 2-pixel threshold.
                State.Moving = false;
                Heading.Text = "หยุดอยู่";
            }
        }

    }

    // offset ล่าสุดของแผนที่ — ไม่ขยับเลเยอร์ถ้าไม่เปลี่ยน
    double lastOx = double.NaN, lastOy = double.NaN;

    /// <summary>
    /// Bitmap pixels per map-image unit, set in the constructor.
    /// </summary>
    private double mmScale;
    /// <summary>
    /// Converts world coordinates to image units, then to on-screen pixels using the same scale and
    /// zoom as MapImg.
    /// </summary>
    private Point ToMini(double lat, double lng) { var p = MapData.ToImg(lat, lng); return new Point(p.X * mmScale * cfg.MapZoom, p.Y * mmScale * cfg.MapZoom); }

    // อยู่ในระยะ 50,000 หน่วยจากตัวเรา
    private bool InRange(double lat, double lng) =>
        Math.Abs(lat - State.Lat) * Math.Abs(lat - State.Lat) + Math.Abs(lng - State.Lng) * Math.Abs(lng - State.Lng) <= 50_000.0 * 50_000.0;

    /// <summary>
    /// Live markers are drawn at size 26, larger than the 18 used for static points.
    /// </summary>
    private void AddLiveMarker(string glyph, SColor color, double lat, double lng)
    {
        var p = ToMini(lat, lng);
        var el = MarkerLayer.Element(glyph, color, 26);
        Canvas.SetLeft(el, p.X); Canvas.SetTop(el, p.Y);
        LiveLayer.Children.Add(el);
    }

    /// <summary>
    /// Rebuilds only the static layers. Near layers are skipped here because DrawLiveAnimals draws
    /// them filtered by range.
    /// </summary>
    public void BuildMinimapLayers()
    { 
        ZoneLayer.Children.Clear(); PointLayer.Children.Clear();
        foreach (var layer in MapData.Layers.Where(l => MapData.IsOn(cfg, l) && !l.IsNear))
        {
            if (layer.IsZone)
            {
                foreach (var (_, pts) in layer.Zones)
                {
                    var poly = new Polygon { Stroke = new SolidColorBrush(layer.Color), StrokeThickness = 1.6 };
                    foreach (var w in pts) poly.Points.Add(ToMini(w.X, w.Y));
                    ZoneLayer.Children.Add(poly);
                }
            }
            else if (!layer.IsLabel)   // ป้ายชื่อไม่วาดบนแผนที่เล็ก
            {
                foreach (var p in layer.Points)
                {
                    var m = ToMini(p.World.X, p.World.Y);
                    var el = MarkerLayer.Element(p.Glyph, p.Color, 18);
                    Canvas.SetLeft(el, m.X); Canvas.SetTop(el, m.Y);
                    PointLayer.Children.Add(el);
                }
            }
        }
    }

    /// AI ที่เห็น / จุดใกล้ตัว — เฉพาะในระยะ
    private void DrawLiveAnimals()
    {
        // The live layer is rebuilt from scratch on every call. MapData.Layers must contain a live
        // layer, because First throws if none matches.
        LiveLayer.Children.Clear();
        // สัตว์แสดงตามสวิตช์ของเลเยอร์สด
        var animalLayer = MapData.Layers.First(l => l.IsLive);
        // Animals are drawn only when the live layer is switched on and a position is known.
        var animals = (MapData.IsOn(cfg, animalLayer) && State.Have)
            ? aiFeed.Animals.Where(a => InRange(a.Lat, a.Lng)).ToList() : new List<AiFeed.Animal>();
        var traps = State.Have
            ? MapData.Layers.Where(l => l.IsNear && MapData.IsOn(cfg, l)).SelectMany(l => l.Points)
                .Where(p => InRange(p.World.X, p.World.Y)).ToList()
            : new();

        // จุดหมาย — เส้นปะชมพูขาวจากตัวเราถึงจุดหมาย
        if (State.Have && cfg.Mark is { Length: 2 } mk)
        {
            // The mark is two numbers passed to ToMini as latitude and longitude. A wide
            // translucent white line under the pink dashes forms an outline.
            var from = ToMini(State.Lat, State.Lng);
            var to = ToMini(mk[0], mk[1]);
            var ink = new SolidColorBrush(Color.FromRgb(0xFF, 0x5F, 0xA3));
            LiveLayer.Children.Add(new Line { X1 = from.X, Y1 = from.Y, X2 = to.X, Y2 = to.Y,
                Stroke = Brushes.White, StrokeThickness = 4.0, Opacity = 0.7 });
            LiveLayer.Children.Add(new Line { X1 = from.X, Y1 = from.Y, X2 = to.X, Y2 = to.Y,
                Stroke = ink, StrokeThickness = 2.2, StrokeDashArray = new DoubleCollection { 2, 1.5 } });
            var dot = new Ellipse { Width = 12, Height = 12, Fill = ink, Stroke = Brushes.White, StrokeThickness = 2 };
            // Subtracting 6, half the 12-px size, centres the dot on the target.
            Canvas.SetLeft(dot, to.X - 6); Canvas.SetTop(dot, to.Y - 6);
            LiveLayer.Children.Add(dot);
        }
        foreach (var p in traps) AddLiveMarker(p.Glyph, p.Color, p.World.X, p.World.Y);
        // สมาชิกปาร์ตี้ — จุดเขียวพร้อมป้ายชื่อ
        if (State.Have)
            foreach (var m in partyNow)
            {
                // Party positions use the same Y-then-X order as the player's own position.
                var p = ToMini(m.Y, m.X);
                var dot = new Ellipse { Width = 12, Height = 12,
                    Fill = new SolidColorBrush(PartyColor), Stroke = Brushes.White, StrokeThickness = 2 };
                Canvas.SetLeft(dot, p.X - 6); Canvas.SetTop(dot, p.Y - 6);
                LiveLayer.Children.Add(dot);
                var tag = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0xB0, 0x1e, 0x29, 0x3b)),
                    CornerRadius = new CornerRadius(4), Padding = new Thickness(3, 0, 3, 0),
                    Child = new TextBlock { Text = m.Name[..Math.Min(10, m.Name.Length)], FontSize = 8.5, Foreground = Brushes.White }
                };
                Canvas.SetLeft(tag, p.X + 7); Canvas.SetTop(tag, p.Y - 7);
                LiveLayer.Children.Add(tag);
            }
        // Animals are added last, so they draw above traps, the mark line and party dots.
        foreach (var a in animals) AddLiveMarker(a.Glyph, a.Color, a.Lat, a.Lng);
        // The big map receives the same range-filtered lists.
        bigMap?.SetLive(animals, traps);
    }

    // ---- render loop: ไหลตำแหน่ง + หมุนลูกศร ----
    void Animate()
    {
        var now = DateTime.UtcNow;
        // Frames closer than 33 ms are skipped, which gives about 30 updates per second.
        if ((now - lastFrame).TotalMilliseconds < 33) return;   // ~30fps พอ ไม่ต้อง 60
        // dt is capped at 0.1 s.
        double dt = Math.Min(0.1, (now - lastFrame).TotalSeconds);
        lastFrame = now;
        if (!State.Have) { Cone.Opacity = 0; return; }

        // Exponential easing: at a 33 ms frame, k is about 0.46, so each frame covers 46% of the
        // remaining distance.
        double k = Math.Min(1, dt * 14);
        State.Lat += (toLat - State.Lat) * k;                 // ไหลเข้าตำแหน่งใหม่
        State.Lng += (toLng - State.Lng) * k;
        // หมุนทางที่สั้นที่สุด และเก็บมุมไว้ในช่วง 0–360
        double dr = ((targetRot - State.Rot) % 360 + 540) % 360 - 180;
        // For example, Rot 350 and target 10: (-340 % 360 + 540) % 360 - 180 = 20, so the cone
        // turns 20° clockwise instead of 340° the other way.
        State.Rot = (State.Rot + dr * Math.Min(1, dt * 12) + 360) % 360;
        targetRot = (targetRot % 360 + 360) % 360;

        var dot = ToMini(State.Lat, State.Lng);
        // The offset places the player's point at the canvas centre. Rounding to whole pixels lets
        // the equality check below skip frames with sub-pixel motion.
        double ox = Math.Round(MapCanvas.Width / 2 - dot.X);
        double oy = Math.Round(MapCanvas.Height / 2 - dot.Y);
        // Small angle changes under 1.5° are not applied while the map offset is unchanged.
        if (Math.Abs(ConeRot.Angle - State.Rot) > 1.5) ConeRot.Angle = State.Rot;
        Cone.Opacity = State.HasFacing ? 1 : 0;
        // When the offset is unchanged, the layers are not moved.
        if (ox == lastOx && oy == lastOy) return;
        lastOx = ox; lastOy = oy;
        Canvas.SetLeft(MapImg, ox); Canvas.SetTop(MapImg, oy);
        Canvas.SetLeft(ZoneLayer, ox); Canvas.SetTop(ZoneLayer, oy);
        Canvas.SetLeft(PointLayer, ox); Canvas.SetTop(PointLayer, oy);
        Canvas.SetLeft(LiveLayer, ox); Canvas.SetTop(LiveLayer, oy);
        Canvas.SetLeft(Me, MapCanvas.Width / 2 - 12); Canvas.SetTop(Me, MapCanvas.Height / 2 - 12);
        // After a move, the cone is set to the exact angle.
        ConeRot.Angle = State.Rot;
    }

    /// <summary>
    /// Shared by the minimap party dots and available to other windows through the public field.
    /// </summary>
    public static readonly SColor PartyColor = Color.FromRgb(0x2E, 0xC4, 0x7A);
}
