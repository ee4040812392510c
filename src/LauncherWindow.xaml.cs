/*
 * Hosts the launcher window's pages and builds a fresh content tree for the chosen page on every
 * `Show` call. While the window is visible it pulls public server info every 10 seconds. Pages
 * that display that info are rebuilt from it, and friends, the online list and the role are
 * reloaded on their own tick rules. The `current` page key is the shared state that the timer
 * handlers, `LoadInfo`, `ConfigChanged` and `ReportState` all read. The window also handles frame
 * dragging, maximize, the collapsible menu rail and remembering its normal size. The constructor
 * wires every handler before its final `Show("home")`.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SolriVan;

/// <summary>
/// หน้าเปิดของ Overlay: หน้าแรก/ดูสดข้อมูลเซิร์ฟ/ตั้งค่า/ชุมชน.
/// แต่ละหน้าแสดงข้อมูลสดจากเซิร์ฟ Unicorn Island (ไม่ต้องเปิดเบราว์เซอร์).
/// </summary>
public partial class LauncherWindow : Window
{
    /// <summary>
    /// Key of the page now on display, which starts as "home". The refresh handlers read it to
    /// decide what to reload, and `LoadInfo` reads it to decide whether to redraw.
    /// </summary>
    private string current = "home";
    /// <summary>
    /// Last page that played the entrance animation. `PageIn` compares against it, so rebuilding
    /// the same page (as `LoadInfo` does every tick) does not replay the fade.
    /// </summary>
    private string lastShown = "";

    private string friendMsg = "", friendTab = "", linkCode = "";
    private string onlineSel = "";
    private string roleMsg = "";
    private string myRole = "player";
    private string[] myGive = [], myEdit = [];
    private string storageMsg = ""; private string storageDrawn = "";
    private int standSecs = 60;
    private string looksMsg = "";
    private string reviveSearch = "", reviveGen = "all", reviveTime = "all", reviveMsg = "";
    private string skinPart = "BodyColor", soundMsg = "", bagCat = "ทั้งหมด", skinRaw = "", skinCodeInput = "", skinMsg = "";
    private string shopMsg = "", shopCat = "all", shopText = "";
    private readonly Dictionary<string, string> skinEdit = new();
    /// <summary>
    /// `Show` stops this 500 ms timer whenever the requested page is not "hud".
    /// </summary>
    private readonly DispatcherTimer hudPreview = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private DateTime shopAt = DateTime.MinValue;
    private DateTime previewEnd = DateTime.MinValue;
    private readonly Dictionary<string, (Border chip, TextBlock text)> partRows = [];
    private readonly Dictionary<string, string> skinGame = [];
    private string skinBody = "", skinJobKind = "";
    private readonly Dictionary<string, double> adultFrom = [];
    private readonly Dictionary<string, int> patternCount = [];
    private readonly HashSet<string> rainbowParts = ["BodyColor"];
    private readonly List<(Rectangle[] bars, string mode, Color from, bool against, (string fld, Color live)[] era)> flowPreviews = [];
    private readonly DateTime flowStart = DateTime.UtcNow;
    private double rainbowPeriod = 6, duoPeriod = 4;
    private string modelCls = "";

    private string statsMsg = "", statsTab = "supporters";
    private readonly Dictionary<string, DateTime> refreshReady = [];
    private readonly List<WeakReference<DependencyObject>> touched = [];
    /// <summary>
    /// Started when the window becomes visible and stopped when it is hidden. Four `Tick` handlers
    /// share it.
    /// </summary>
    private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Debounce for saving the size. Each normal-state resize restarts it, so dragging an edge for
    /// 3 seconds saves once, 1 second after the last change.
    /// </summary>
    private readonly DispatcherTimer sizeSave = new() { Interval = TimeSpan.FromSeconds(1) };

    public LauncherWindow(Settings cfg, LiveState state, Action openSetup, VoiceClient voice)
    {
        this.cfg = cfg; this.voice = voice;
        // These `Loaded` handlers are attached before `InitializeComponent`, which is fine because
        // `Loaded` only fires once the window is shown.
        Loaded += async (_, _) => await LoadMyRole();
        Loaded += (_, _) => { if (cfg.DarkTheme) ApplyTheme(true); };
        // ตัดมุม Shell ให้โค้งตามกรอบ — รู้ขนาดจริงหลังโหลดเสร็จ
        Loaded += (_, _) =>
        {
            // The clip is rebuilt on each resize with 20-unit corners, so content never pokes past
            // the rounded frame.
            Shell.SizeChanged += (_, e) => Shell.Clip = new RectangleGeometry(new Rect(e.NewSize), 20, 20);
            // Sets the first clip from the current actual size, since any resize that happened
            // before subscribing is not replayed.
            Shell.Clip = new RectangleGeometry(new Rect(0, 0, Shell.ActualWidth, Shell.ActualHeight), 20, 20);
        };
        this.state = state; this.openSetup = openSetup;
        InitializeComponent();
        // Runs after `InitializeComponent` because it starts from the XAML `Width`/`Height` and
        // `Compact` walks the `NavList` children.
        FitScreen();
        StateChanged += (_, _) => OnStateChanged();   // ขอบ/มุม/ปุ่มขยาย ตามสถานะจริง
        SizeChanged += (_, e) =>
        {
            Compact(e.NewSize.Width);
            // Only normal-state sizes are saved. Maximize or minimize resizes do not restart the
            // save timer.
            if (WindowState == WindowState.Normal) { sizeSave.Stop(); sizeSave.Start(); }
        };
        sizeSave.Tick += (_, _) => RememberSize();

        // หน้าใหม่ในโหมดมืด: จัด layout ก่อน แล้วค่อยไล่สีธีม
        DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl))
            .AddValueChanged(Page, (_, _) => { if (dark) { try { Page.UpdateLayout(); } catch {/* ยังอยู่ระหว่างเริ่มต้น */} ThemePass(); } });
        VersionText.Text = "Overlay v" + Updater.Display;
        refresh.Tick += async (_, _) => await LoadInfo();
        // The online list is reloaded only while the server page is open.
        refresh.Tick += async (_, _) => { if (current == "server") await LoadOnline(); };
        // Counter shared by the next two handlers. It is only incremented when the page is not
        // "friends", because `||` short-circuits. So friends reload every tick (10 s) on the
        // friends page, and otherwise every third tick (30 s) if the friends menu is visible.
        int friendTicks = 0;
        refresh.Tick += async (_, _) =>
        {
            if (current == "friends" || (++friendTicks % 3 == 0 && FriendsNav.Visibility == Visibility.Visible))
                await LoadFriends();
        };
        // Runs after the friends handler in the same tick, so it sees the already-incremented
        // counter. The role is retried about every 30 s until `roleLoaded` is set.
        refresh.Tick += async (_, _) => { if (!roleLoaded && friendTicks % 3 == 0) await LoadMyRole(); };
        // Becoming visible starts the timer and fetches info at once rather than waiting 10 s.
        // Hiding stops all polling.
        IsVisibleChanged += (_, _) => { if (IsVisible) { refresh.Start(); _ = LoadInfo(); } else refresh.Stop(); };
        FxGate.Watch(this);

        // `ReportState` runs on every activation, visibility or window-state change, so the
        // recorded state follows the window.
        Activated += (_, _) => ReportState();
        Deactivated += (_, _) => ReportState();
        StateChanged += (_, _) => ReportState();
        IsVisibleChanged += (_, _) => ReportState();
        // Closing reports "none" with an empty page. Hiding via the close button does not reach
        // this.
        Closed += (_, _) => MemDiag.SetLauncher("none", "");

        // The first page is built last, after the timers and handlers exist.
        Show("home");
    }

    /// <summary>แจ้งสถานะหน้าต่าง (ซ่อน/ย่อ/ใช้งาน/อยู่ข้างหลัง) พร้อมหน้าที่กำลังเปิด.</summary>
    private void ReportState()
    {
        // Checks run in priority order: hidden beats minimized, which beats active, and "behind"
        // is the remainder.
        MemDiag.SetLauncher(!IsVisible ? "hidden" : WindowState == WindowState.Minimized ? "minimized"
            : IsActive ? "active" : "behind", current);
    }

    /// <summary>
    /// True only when info was fetched and its "status" property equals "online".
    /// </summary>
    private bool Online => info?.TryGetProperty("status", out var s) == true && s.GetString() == "online";

    /// <summary>หลังเข้าบัญชี ยศครบแล้ว → เรียกใหม่ เพื่อให้ปุ่ม/หน้า "เช็กยอดปุ๋ย" (เห็นเฉพาะแอดมิน) โผล่ได้ทันที</summary>
    public void ConfigChanged()
    {
        // The bag menu shows for admin or owner roles, or when the `bagOpen` flag is set.
        BagNav.Visibility = myRole is "admin" or "owner" || AppConfig.Flag("bagOpen") ? Visibility.Visible : Visibility.Collapsed;
        // Rebuilds the open page so role-dependent pieces appear immediately. The roles page is
        // left as it is.
        if (IsVisible && current != "roles") Show(current);
    }

    /// <summary>ข้ามไปหน้าอื่น (เช่น กดการ์ด HUD ในหน้าหลัก → ไปหน้าตั้งค่า) และไฮไลต์เมนูให้ถูกอันด้วย.</summary>
    public void ShowPage(string page)
    {
        // Every child of `NavList` is cast to `RadioButton`. Checking the matching one fires
        // `Nav_Checked` only if its state actually changes, so the explicit `Show` below
        // guarantees the page is drawn either way.
        foreach (RadioButton rb in NavList.Children)
            if ((string?)rb.Tag == page) rb.IsChecked = true;
        Show(page);
    }

    private async Task LoadInfo()
    {
        try
        {
            // A new client per call, with a 6 s timeout that ends before the next 10 s tick.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            var json = await http.GetStringAsync(cfg.Server.TrimEnd('/') + "/api/public");
            // `Clone` detaches the root from the parsed document, so `info` stays usable after
            // this method returns.
            info = JsonDocument.Parse(json).RootElement.Clone();
        }
        catch { info = null; }

        // Any failure (network, timeout, bad JSON) left `info` null above. Pages then fall back
        // through `S`, and the chip keeps its last text.
        if (info is { } i)
        {
            // For example, online 12 and max 40 gives "12 / 40 ออนไลน์". Without a usable "max",
            // the result is "12 ออนไลน์".
            if (i.TryGetProperty("online", out var on) && on.TryGetInt32(out var c))
                OnlineChip.Text = i.TryGetProperty("max", out var m) && m.TryGetInt32(out var mx)
                    ? $"{c} / {mx} ออนไลน์" : $"{c} ออนไลน์";
        }
        // Only pages that display public info are rebuilt after a fetch.
        if (current is "home" or "server" or "news" or "community" or "prime") Show(current);
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // The `IsLoaded` guard skips checks raised while XAML initializes. The constructor's
        // `Show("home")` draws the first page instead.
        if (IsLoaded && sender is RadioButton rb) Show((string)rb.Tag);
    }

    private void Show(string page)
    {
        if (page != "hud") hudPreview.Stop();
        // `SkinPageOpened` runs only when entering the skin page from another page, not when the
        // skin page is redrawn.
        if (page == "skin" && current != "skin") SkinPageOpened();
        current = page;
        App.UiState["page"] = page;
        ReportState();
        SetTitle(page);
        // Content is rebuilt from scratch on every call. Any unknown key, including "home", gets
        // `HomePage`.
        Page.Content = page switch
        {
            "server" => ServerPage(),
            "settings" => SettingsPage(),
            "community" => CommunityPage(),
            "hud" => HudPage(),
            "news" => NewsPage(),
            "help" => HelpPage(),
            "prime" => PrimePage(),
            "storage" => StoragePage(),
            "shop" => ShopPage(),
            "online" => OnlinePage(),
            "skin" => SkinPage(),
            "map" => MapPage(),
            "looks" => LooksPage(),
            "stats" => StatsPage(),
            "roles" => RolesPage(),
            "sound" => SoundPage(),
            "bag" => BagPage(),
            "friends" => FriendsPage(),
            "profile" => ProfilePage(),
            _ => HomePage(),
        };
        PageIn();
    }

    /// <summary>หน้าใหม่เลื่อน/ค่อย ๆ ปรากฏ จะได้รู้ว่า "มันเปลี่ยน" ไม่ใช่วาดรัว ๆ  เมนูกับกรอบคงเดิม
    /// ไม่เลื่อนตาม (สั่น).</summary>
    private void PageIn()
    {
        // A redraw of the same page, or non-`UIElement` content, gets no animation, but
        // `lastShown` is still updated.
        if (current == lastShown || Page.Content is not UIElement el) { lastShown = current; return; }
        lastShown = current;
        // The new page starts 8 units lower and transparent, then eases up into place and fades in
        // over 160 ms.
        var t = new TranslateTransform(0, 8);
        el.RenderTransform = t;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
        t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
    }

    /// <summary>หน้าที่เปิดอยู่ตอนนี้.</summary>
    public string CurrentPage => current ?? "home";

    private void FitMascot() { }

    private void SetTitle(string page)
    {
        // A page without an entry gets the title "Unicorn Island" and an empty subtitle.
        var t = PageNames.GetValueOrDefault(page, ("Unicorn Island", ""));
        PageTitle.Text = t.Title; PageSub.Text = t.Sub;
    }

    public void ShowUpdated() => VersionText.Text = "✨ อัปเดตเป็น v" + Updater.Display + " แล้ว";

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        UpdateBtn.IsEnabled = false; VersionText.Text = "กำลังตรวจหาอัปเดต…";
        try
        {
            // Progress messages from the updater are written straight into the version text. A
            // non-null result means an update was applied, so the app shuts down.
            var applied = await Updater.CheckAndApply(cfg.Server, s => VersionText.Text = s, false);
            if (applied is not null) { Application.Current.Shutdown(); return; }
            VersionText.Text = "เป็นเวอร์ชันล่าสุดแล้ว (v" + Updater.Display + ")";
        }
        catch (Exception ex) { VersionText.Text = "ตรวจอัปเดตไม่ได้: " + ex.Message; }
        // Re-enables the button after both "up to date" and error outcomes. The shutdown path
        // returns before reaching this.
        UpdateBtn.IsEnabled = true;
    }

    // ===================== ขอบเขต/ลาก + ดับเบิลคลิกขยาย =====================

    private void Drag(object sender, MouseButtonEventArgs e)
    {
        // A double click toggles maximize and returns before any drag starts.
        if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2) { ToggleMax(); return; }
        // `DragMove` needs the left button still held, so a release already processed ends here.
        if (e.ChangedButton != MouseButton.Left || Mouse.LeftButton != MouseButtonState.Pressed) return;
        // ดึงจากตอนขยาย: คืนขนาด แล้ว "คงจุดที่จับไว้" ไม่งั้นหน้าต่างกระโดดชิดซ้ายบน
        if (WindowState == WindowState.Maximized)
        {
            var cursor = PointToScreen(e.GetPosition(this));
            // Fraction of the width where the grab happened. For example, a grab at x=600 on a
            // 1200-wide window gives 0.5, so after restoring to width 900 the left edge lands 450
            // left of the cursor and the grab point stays under it.
            var frac = e.GetPosition(this).X / Math.Max(1, ActualWidth);
            WindowState = WindowState.Normal;
            var source = PresentationSource.FromVisual(this);
            var dpiScaleX = source?.CompositionTarget?.TransformFromDevice.M11 ?? 1;
            var dpiScaleY = source?.CompositionTarget?.TransformFromDevice.M22 ?? 1;
            // PointToScreen ให้ device units; WPF Left/Top ใช้ DIP
            Left = cursor.X * dpiScaleX - Width * frac;
            // Puts the cursor 20 units below the top edge, inside the title bar.
            Top = cursor.Y * dpiScaleY - 20;
        }
        // `DragMove` can still throw if the button is released in between. That case is ignored.
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Max_Click(object sender, RoutedEventArgs e) => ToggleMax();
    private void ToggleMax() => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// <summary>พอดี "พื้นที่ใช้ได้" (หลังหัก แถบงาน) ของจอที่หน้าต่างอยู่ — เครื่องเดิมพื้นที่มากพอให้อ่านสบาย,
    /// เครื่องเล็ก ๆ หน้าต่างที่ใหญ่เกินจะมิดจอจนคนคิดว่ามันหาย.</summary>
    private void FitScreen()
    {
        var wa = SystemParameters.WorkArea;
        // On a small screen the minimum drops to the 96% cap below. A 700-wide work area gives
        // MinWidth 672.
        MinWidth = Math.Min(720, wa.Width * 0.96);
        MinHeight = Math.Min(500, wa.Height * 0.96);
        var w = cfg.LauncherW > 0 ? cfg.LauncherW : Width;
        var h = cfg.LauncherH > 0 ? cfg.LauncherH : Height;
        // A saved size wins over the XAML size but is clamped to fit. For example, a saved width
        // of 1400 on a 1280-wide work area becomes 1228.8.
        Width = Math.Clamp(w, MinWidth, wa.Width * 0.96);
        Height = Math.Clamp(h, MinHeight, wa.Height * 0.96);
        // Centres the window in the work area of the primary screen.
        Left = wa.Left + (wa.Width - Width) / 2;
        Top = wa.Top + (wa.Height - Height) / 2;
        MaxWidth = wa.Width + 16;
        MaxHeight = wa.Height + 16;
        // Applies the rail layout for the starting width, since no `SizeChanged` has fired yet.
        Compact(Width);
    }

    /// <summary>ตอนขยาย ไม่มีขอบสีชมพู/มุมโค้ง และปุ่มขยายเปลี่ยนเป็นคืนขนาด.</summary>
    private void OnStateChanged()
    {
        bool full = WindowState == WindowState.Maximized;
        Frame.CornerRadius = new CornerRadius(full ? 0 : 22);
        Frame.BorderThickness = new Thickness(full ? 0 : 2);
        // When maximized, the frame loses its rounded corners and border and gains a 7-unit
        // margin.
        Frame.Margin = new Thickness(full ? 7 : 0); // reserve maximized shell padding
        MaxBtn.Content = full ? "❐" : "▢";
        MaxBtn.ToolTip = full ? "คืนขนาดเดิม" : "ขยายเต็มจอ (ดับเบิลคลิกแถบด้านบนก็ได้)";
    }

    /// <summary>จอแคบ: หุบเมนูเหลือไอคอน แล้ว tooltip แทนชื่อ.</summary>
    private void Compact(double width)
    {
        // Layout is touched only when the width crosses 1000. Going from 1200 to 1100 does
        // nothing, while going from 1100 to 980 collapses the rail to 78.
        bool small = width < 1000;
        if (small == compact) return;
        compact = small;
        RailCol.Width = new GridLength(small ? 78 : 214);
        LogoText.Visibility = small ? Visibility.Collapsed : Visibility.Visible;
        foreach (var rb in NavList.Children.OfType<RadioButton>())
        {
            rb.Width = small ? 52 : 186;
            rb.Padding = small ? new Thickness(14, 0, 0, 0) : new Thickness(14, 0, 10, 0);
            if (rb.Content is StackPanel sp && sp.Children.Count > 1)
            {
                // The label is the last child of each menu item's panel. The icon comes before it.
                var label = sp.Children[^1];
                label.Visibility = small ? Visibility.Collapsed : Visibility.Visible;
                // The tooltip is taken once from the label's first text, and only while none is
                // set. Clearing it in wide mode lets it be rebuilt on the next collapse.
                if (rb.ToolTip is null && label is StackPanel tl && tl.Children.Count > 0 && tl.Children[0] is TextBlock title)
                    rb.ToolTip = title.Text;
                if (!small) rb.ToolTip = null; // มีชื่อภาษาไทยอยู่แล้ว
            }
        }
    }

    /// <summary>เก็บขนาดไว้ครั้งหน้า — เฉพาะขนาดปกติ และไม่ใช่ระหว่างถ่ายภาพธีม.</summary>
    private void RememberSize()
    {
        sizeSave.Stop();
        // Skips maximized or minimized sizes, and sizes during theme screenshots, so they are
        // never stored.
        if (WindowState != WindowState.Normal || App.ThemeShots is not null) return;
        // Sizes are rounded to whole units before saving.
        cfg.LauncherW = Math.Round(Width); cfg.LauncherH = Math.Round(Height); cfg.Save();
    }
    /// <summary>
    /// The close button only hides the window. Polling stops through `IsVisibleChanged`, and the
    /// `Closed` handler does not run.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Hide();

    // ===================== ชิ้นส่วน UI เล็ก ๆ =====================

    private static TextBlock T(string text, double size = 13, FontWeight? weight = null, Color? color = null, double opacity = 1) =>
        new() { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, Foreground = new SolidColorBrush(color ?? Ink), Opacity = opacity, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Looks up the "Card" style from resources and applies a default 12-unit bottom margin.
    /// </summary>
    private Border Card(UIElement child, Thickness? margin = null) => new()
    {
        Style = (Style)FindResource("Card"),
        Child = child,
        Margin = margin ?? new Thickness(0, 0, 0, 12),
    };

    private Border TagPill(string text) => new()
    {
        Style = (Style)FindResource("Tag"),
        Child = T(text, 12, FontWeights.SemiBold, Color.FromRgb(0x3B, 0x6E, 0xC4)),
    };

    /// <summary>
    /// Loads `Assets/ui/&lt;name&gt;.jpg` from the app package, fills the box by cropping, and
    /// rounds the corners with a clip of the same size.
    /// </summary>
    private static Image Img(string name, double w, double h, double radius)
    {
        var img = new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/ui/" + name + ".jpg")),
            Width = w, Height = h, Stretch = Stretch.UniformToFill,
        };
        img.Clip = new RectangleGeometry(new Rect(0, 0, w, h), radius, radius);
        return img;
    }

    /// <summary>ไอคอนอีโมจิในวงกลม พื้นสีพาสเทล.</summary>
    private static Border Emoji(string e, Color bg, double size = 46) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = new SolidColorBrush(bg),
        Child = new TextBlock
        {
            Text = e, FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = size * 0.45, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>
    /// Stat tile: an emoji circle in the tint colour, a small soft label, and a bold value in the
    /// same tint.
    /// </summary>
    private Border Tile(string emoji, Color bg, Color tint, string label, string value) => new()
    {
        CornerRadius = new CornerRadius(20), Background = new SolidColorBrush(bg), BorderBrush = Brushes.White, BorderThickness = new Thickness(2),
        Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 10, 0),
        Child = new StackPanel { Orientation = Orientation.Horizontal, Children =
        {
            Emoji(emoji, tint),
            new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Children =
            {
                T(label, 12, FontWeights.Normal, Soft),
                T(value, 19, FontWeights.Bold, tint),
            }},
        }},
    };

    /// <summary>
    /// Returns a panel holding only the header. Callers add the section body below it. A link is
    /// added only with `linkText`, and then `linkPage` must also be given.
    /// </summary>
    private StackPanel Section(string emoji, string title, string? linkText = null, string? linkPage = null)
    {
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        if (linkText is not null)
        {
            var link = T(linkText + " →", 12, FontWeights.SemiBold, Pink);
            link.Cursor = Cursors.Hand;
            link.MouseLeftButtonUp += (_, _) => ShowPage(linkPage!); // ใช้ "สลับแบบไฮไลต์เมนูด้วย" ไม่ใช่ Show เฉย ๆ
            DockPanel.SetDock(link, Dock.Right);
            head.Children.Add(link);
        }
        var left = new StackPanel { Orientation = Orientation.Horizontal, Children =
        {
            Emoji(emoji, Pink, 30),
            new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Pink), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
        }};
        head.Children.Add(left);
        return new StackPanel { Children = { head } };
    }

    /// <summary>
    /// Looks up a top-level key in `info`. String values come back as-is (null becomes the
    /// fallback), and other kinds come back as raw JSON text, so {"players":12} gives "12". A
    /// missing key, or no info at all, returns the fallback.
    /// </summary>
    private string S(string key, string fallback) =>
        info is { } i && i.TryGetProperty(key, out var v) ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : v.ToString() : fallback;
}
