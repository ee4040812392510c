using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text.Json;
using System.Linq;
using Color = System.Windows.Media.Color;

namespace SolriVan;

public partial class LauncherWindow : Window
{
    private string myRole = "player";
    private string roleMsg = "";
    private string linkCode = "";
    private string skinMsg = "";

    private readonly System.Collections.Generic.Dictionary<string, string> skinEdit = new();
    private string skinPart = "BodyColor";
    private DateTime previewEnd = DateTime.MinValue;

    // ===== Admin rainbow: เลือกส่วน + ความเร็ว (ทุกคนในเซิร์ฟเห็น) =====
    private readonly System.Collections.Generic.HashSet<string> rainbowParts = new() { "BodyColor" };
    private double rainbowPeriod = 6;

    private UIElement RainbowPanel(JsonElement s)
    {
        string? activeRaw = s.TryGetProperty("rainbow", out var ra) ? ra.GetString() : null;
        // The server's rainbow value is read as "part,part|period", for example
        // "BodyColor,FlankColor|6". It is applied only while at most one part is selected, so
        // rebuilding the panel on each refresh does not overwrite a multi-part selection the admin
        // is still editing.
        if (activeRaw != null && rainbowParts.Count <= 1)
        {
            var head = activeRaw.Split('|')[0];
            rainbowParts.Clear();
            foreach (var p in head.Split(',')) rainbowParts.Add(p);
            // The period is parsed with the invariant culture because RainbowCall also sends it
            // with the invariant culture. A comma-decimal locale would otherwise misread "2.5".
            if (activeRaw.Contains('|') && double.TryParse(activeRaw.Split('|')[1],
                NumberStyles.Float, CultureInfo.InvariantCulture, out var per)) rainbowPeriod = per;
        }
        var box = new Border { Background = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(48, 255, 0, 0), 0), new GradientStop(Color.FromArgb(48, 255, 208, 0), .25),
            new GradientStop(Color.FromArgb(48, 0, 208, 96), .5), new GradientStop(Color.FromArgb(48, 0, 144, 255), .75),
            new GradientStop(Color.FromArgb(48, 176, 0, 255), 1),
        }, 0), CornerRadius = new CornerRadius(14), Padding = new Thickness(12), Margin = new Thickness(0, 14, 0, 0) };
        var col = new StackPanel();
        col.Children.Add(T(activeRaw != null ? "🌈 สีรุ้ง (แอดมิน) · กำลังเปิดอยู่" : "🌈 สีรุ้ง (แอดมิน)", 14, FontWeights.Bold, Pink));
        col.Children.Add(T("เลือกส่วนที่จะไล่สีรุ้งวนไปเรื่อยๆ ในเกม (ทุกคนเห็น)", 12, FontWeights.Normal, Soft));

        // ส่วนที่จะทำรุ้ง (หลาย checkbox)
        var parts = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        foreach (var (key, name) in SkinParts)
        {
            // The key is copied into a local so that each checkbox handler adds or removes its own
            // part.
            var k = key;
            var cb = new CheckBox { Content = name, IsChecked = rainbowParts.Contains(k),
                Margin = new Thickness(0, 2, 12, 2), FontSize = 12 };
            cb.Checked += (_, _) => rainbowParts.Add(k);
            cb.Unchecked += (_, _) => rainbowParts.Remove(k);
            parts.Children.Add(cb);
        }
        col.Children.Add(parts);

        // แถบความเร็ว (รอบเป็นวินาที)
        var speedRow = new DockPanel();
        var speedLabel = T($"ความเร็ว: รอบละ {rainbowPeriod:0} วิ", 12, FontWeights.SemiBold);
        speedLabel.Width = 130;
        DockPanel.SetDock(speedLabel, Dock.Left);
        speedRow.Children.Add(speedLabel);
        // Snapping to whole ticks keeps the period at 1 to 30 whole seconds. This matches the
        // "{rainbowPeriod:0}" label, so the text never rounds away a fraction that is still sent.
        var slider = new Slider { Minimum = 1, Maximum = 30, Value = rainbowPeriod,
            IsSnapToTickEnabled = true, TickFrequency = 1 };
        slider.ValueChanged += (_, e) =>
        {
            rainbowPeriod = e.NewValue;
            speedLabel.Text = $"ความเร็ว: รอบละ {rainbowPeriod:0} วิ";
        };
        speedRow.Children.Add(slider);
        col.Children.Add(speedRow);

        // ปุ่ม
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var on = new Button { Content = activeRaw != null ? "🌈  อัปเดตสีรุ้ง" : "🌈  เปิดสีรุ้ง",
            Style = (Style)FindResource("Pill"), Margin = new Thickness(0, 0, 8, 0) };
        // The parts and period are read when the button is clicked, not when the panel is built,
        // so checkbox and slider changes made after building are included. An empty selection is
        // sent as an empty "parts" value.
        on.Click += async (_, _) => await RainbowCall(
            "&parts=" + Uri.EscapeDataString(string.Join(",", rainbowParts)) +
            "&period=" + rainbowPeriod.ToString(CultureInfo.InvariantCulture), "เปิดสีรุ้งแล้ว 🌈");
        actions.Children.Add(on);
        if (activeRaw != null)
        {
            var off = new Button { Content = "⏹  ปิดสีรุ้ง (กลับสีเดิม)",
                Style = (Style)FindResource("Pill") };
            // The stop button only appears while the server reports an active rainbow.
            off.Click += async (_, _) => await RainbowCall("&off=1", "ปิดสีรุ้งแล้ว");
            actions.Children.Add(off);
        }
        col.Children.Add(actions);
        box.Child = col;
        return box;
    }

    private async Task RainbowCall(string extra, string okMsg)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var r = await http.PostAsync(SkinUrl("/rainbow", extra), null);
            // On a non-success status, the server's response body is shown as the message instead
            // of the success text.
            skinMsg = r.IsSuccessStatusCode ? okMsg : await r.Content.ReadAsStringAsync();
        }
        catch (Exception ex) { skinMsg = "เชื่อมต่อเซิร์ฟไม่ได้: " + ex.Message; }
        // The skin page reloads whether the call worked or failed, so the panel picks up the
        // server's current rainbow state and the message.
        await LoadSkin(false);
    }

    private UIElement SkinPreview(string cls)
    {
        var grid = new Grid { Width = 242, Height = 190, Margin = new Thickness(0, 0, 8, 10) };
        grid.Children.Add(new Border { CornerRadius = new CornerRadius(16), Background = new SolidColorBrush(Color.FromRgb(238, 246, 251)) });

        // โมเดล 3 มิติ: ลากเพื่อหมุนได้
        if (modelView == null || modelCls != cls) { modelView = new DinoModelView(cls); modelCls = cls; }
        if (modelView.HasModel)
        {
            (modelView.Parent as Panel)?.Children.Remove(modelView);
            modelView.Paint(H);
            grid.Children.Add(modelView);
            grid.Children.Add(new TextBlock { Text = modelView.IsOwnModel ? "ลากเพื่อหมุน" : "ลากเพื่อหมุน · โมเดลใกล้เคียง", FontSize = 10,
                Foreground = new SolidColorBrush(Soft), IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 10, 6) });
            return grid;
        }

        ImageSource pic = null;
        // If the image fails to load, the exception is swallowed and an empty preview card is
        // returned.
        try { pic = new BitmapImage(new Uri("pack://application:,,,/Assets/dinos/" + cls + ".png")); } catch { }
        if (pic == null) return grid;

        // สไปรต์ 2D วาดเฉดสีเอง (สำรอง): ตัด mask รูปไดโน แล้วซ้อนสี
        var art = new Grid { Margin = new Thickness(10) };
        // The sprite is used only as an opacity mask, so the stacked colour layers show only
        // inside the creature's silhouette.
        art.OpacityMask = new ImageBrush(pic) { Stretch = Stretch.Uniform };
        art.Children.Add(new Rectangle { Fill = new SolidColorBrush(H("BodyColor")) });
        // This vertical gradient stays transparent down to 45% of the height, then blends from the
        // flank colour at 60% into the underbelly colour from 78% down.
        art.Children.Add(new Rectangle { Fill = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Colors.Transparent, 0), new GradientStop(Colors.Transparent, .45),
            new GradientStop(H("FlankColor"), .6), new GradientStop(H("UnderbellyColor"), .78),
            new GradientStop(H("UnderbellyColor"), 1)
        }, 90) });
        // ลายทางสี MarkingsColor
        var stripe = new DrawingBrush { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 18, 200),
            ViewportUnits = BrushMappingMode.Absolute, Opacity = 0.85 };
        var dg = new DrawingGroup();
        // The transparent 18×200 rectangle sets the tile size. Each tile therefore gives a 6-wide,
        // 70-tall stripe followed by a 12-unit gap.
        dg.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 18, 200))));
        dg.Children.Add(new GeometryDrawing(new SolidColorBrush(H("MarkingsColor")), null, new RectangleGeometry(new Rect(0, 0, 6, 70))));
        stripe.Drawing = dg;
        art.Children.Add(new Rectangle { Fill = stripe });
        grid.Children.Add(art);
        grid.Children.Add(new TextBlock { Text = "ภาพตัวอย่างโดยประมาณ", FontSize = 10,
            Foreground = new SolidColorBrush(Soft), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 10, 6) });
        return grid;

        // Parts that have not been edited fall back to mid grey "808080".
        Color H(string h) => Hex(skinEdit.GetValueOrDefault(h, "808080"));
    }

    private async Task LoadStats()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            var body = await http.GetStringAsync(cfg.Server.TrimEnd('/') + "/api/stats");
            // The root element is cloned so it stays valid after the JsonDocument it came from is
            // no longer used.
            statsData = JsonDocument.Parse(body).RootElement.Clone();
            statsMsg = "";
        }
        catch { statsMsg = "โหลดอันดับไม่ได้ ลองใหม่อีกครั้ง"; }
        // The stats page is rebuilt only if the user is still on it when the load finishes.
        if (current == "stats") Page.Content = StatsPage();
    }

    /// ปุ่มรีเฟรช + คูลดาวน์ 10 วิ (นับถอยหลังบนปุ่ม) กันแอปยิงเซิร์ฟรัว ๆ
    Button RefreshButton(string key, Thickness margin, Func<Task> load)
    {
        var b = new Button { Style = (Style)FindResource("Pill"), HorizontalAlignment = HorizontalAlignment.Left, Margin = margin };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        void Update()
        {
            // A key with no recorded cooldown counts as ready.
            if (!refreshReady.TryGetValue(key, out var until)) until = DateTime.MinValue;
            var left = until - DateTime.Now;
            // The remaining time is rounded up, so 0.2 s left still shows "1" and the button
            // unlocks only at zero.
            if (left.TotalSeconds > 0) { b.Content = $"⏳ รออีก {Math.Ceiling(left.TotalSeconds):0} วิ"; b.IsEnabled = false; }
            else { b.Content = "↻ รีเฟรช"; b.IsEnabled = true; timer.Stop(); }
        }
        timer.Tick += (_, _) => Update();
        b.Loaded += (_, _) => { Update(); };
        // The timer stops when the button leaves the tree. Page rebuilds create new buttons, while
        // the cooldown itself persists in refreshReady by key.
        b.Unloaded += (_, _) => timer.Stop();
        b.Click += async (_, _) =>
        {
            // The cooldown is recorded before the load starts, so a slow or failing request cannot
            // be triggered again within 10 s.
            refreshReady[key] = DateTime.Now.AddSeconds(10);
            Update(); timer.Start();
            await load();
        };
        Update();
        return b;
    }

    /// <summary>
    /// Durations are truncated. For example, 3725 s gives "1 ชม. 2 นาที" and 59 s gives "0 นาที".
    /// </summary>
    private static string Dur(long sec) => sec < 3600 ? $"{sec / 60} นาที" : $"{sec / 3600} ชม. {(sec % 3600) / 60} นาที";

    private string statsMsg = "";
    private readonly System.Collections.Generic.Dictionary<string, DateTime> refreshReady = new();

    private UIElement StatsPage()
    {
        // A load starts only when there is neither data nor an error message, so a failed load is
        // not retried on every redraw. The refresh button is the retry.
        if (statsData == null && statsMsg == "") _ = LoadStats();
        var page = new StackPanel();
        var head = Section("🏆", "อันดับผู้เล่น", null, null);
        head.Children.Add(T("นับจากระบบของเซิร์ฟ · ฆ่า = PvP เท่านั้น · รอดนานสุด = ชีวิตเดียวที่อยู่ได้นานที่สุด · สรุปลง Discord ทุกวันอาทิตย์ 20:00", 12, FontWeights.Normal, Soft));
        head.Children.Add(RefreshButton("stats", new Thickness(0, 8, 0, 0), async () =>
        {
            // Clearing the data first makes the page show the loading state, or the new error,
            // rather than stale rankings.
            statsData = null;
            await LoadStats();
        }));
        page.Children.Add(Card(head, null));
        if (statsData is not { } s0)
        {
            page.Children.Add(Card(T(statsMsg == "" ? "กำลังโหลด…" : statsMsg, 14, FontWeights.SemiBold, Soft), null));
            return page;
        }
        var all = s0.GetProperty("players").EnumerateArray().Select(p => new
        {
            Name = p.GetProperty("name").GetString() ?? "",
            Kills = p.GetProperty("kills").GetInt32(),
            Deaths = p.GetProperty("deaths").GetInt32(),
            Play = p.GetProperty("playSec").GetInt64(),
            Best = Math.Max(p.GetProperty("bestLifeSec").GetInt64(), p.GetProperty("lifeSec").GetInt64()),
            Alive = p.GetProperty("lifeSec").GetInt64(),
        }).ToList();
        var grid = new UniformGrid { Columns = 3 };
        grid.Children.Add(fv("⚔", "นักล่า (PvP)",
            all.Where(p => p.Kills > 0).OrderByDescending(p => p.Kills).Take(10)
               .Select(p => (p.Name, p.Kills + " kills", $"ตาย {p.Deaths} · K/D {(p.Deaths == 0 ? p.Kills : (double)p.Kills / p.Deaths):0.0}")).ToList()));
        grid.Children.Add(fv("🕒", "รอดนานสุด",
            all.Where(p => p.Best > 0).OrderByDescending(p => p.Best).Take(10)
               .Select(p => (p.Name, Dur(p.Best), p.Alive > 0 ? "ชีวิตนี้ " + Dur(p.Alive) + " (ยังรอดอยู่)" : "")).ToList()));
        grid.Children.Add(fv("🎮", "เล่นนานสุด",
            all.Where(p => p.Play > 0).OrderByDescending(p => p.Play).Take(10)
               .Select(p => (p.Name, Dur(p.Play), "")).ToList()));
        page.Children.Add(grid);
        return page;
    }

    void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // The IsLoaded check ignores Checked events raised while the XAML initialises the default
        // radio button.
        if (IsLoaded && sender is RadioButton rb) Show((string)rb.Tag);
    }

    async Task LoadInfo()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            var body = await http.GetStringAsync(cfg.Server.TrimEnd('/') + "/api/public");
            info = JsonDocument.Parse(body).RootElement.Clone();
        }
        catch { info = null; }
        // Only pages that display the public info are redrawn, so forms on other pages are not
        // rebuilt under the user every 10 s.
        if (current is "home" or "server" or "news" or "community" or "prime") Show(current);
    }

    string current = "home";
    string storageMsg = "";

    void Show(string page)
    {
        current = page;
        Page.Content = page switch
        {
            "server" => ServerPage(),
            "settings" => SettingsPage(),
            "community" => CommunityPage(),
            "news" => NewsPage(),
            "help" => HelpPage(),
            "prime" => PrimePage(),
            "storage" => StoragePage(),
            "skin" => SkinPage(),
            "stats" => StatsPage(),
            "roles" => RolesPage(),
            _ => HomePage(),
        };
    }
    private string modelCls = "";
    private readonly System.Windows.Threading.DispatcherTimer refresh = new() { Interval = TimeSpan.FromSeconds(10) };

    public string CurrentPage => current ?? "home";

    public LauncherWindow(Settings cfg, LiveState state, Action openSetup, VoiceClient voice)
    {
        this.cfg = cfg;
        this.voice = voice;
        Loaded += async (_, _) => await LoadMyRole();
        Loaded += (_, _) =>
        {
            // The rounded clip must follow resizes. The handler is attached on Loaded because
            // Shell's size is known only then.
            Shell.SizeChanged += (_, e) => Shell.Clip = new RectangleGeometry(new Rect(e.NewSize), 23, 23);
            Shell.Clip = new RectangleGeometry(new Rect(0, 0, Shell.ActualWidth, Shell.ActualHeight), 23, 23);
        };
        this.state = state;
        this.openSetup = openSetup;
        InitializeComponent();
        VersionText.Text = "Overlay v" + Updater.Display;
        refresh.Tick += async (_, _) => await LoadInfo();
        IsVisibleChanged += (_, _) =>
        {
            // Polling runs only while the window is visible, and an immediate load on show avoids
            // waiting for the first 10 s tick.
            if (IsVisible) { refresh.Start(); _ = LoadInfo(); }
            else refresh.Stop();
        };
        Show("home");
    }

    /// เปิดหน้าที่ระบุ + ติ๊กเมนูให้ตรงกัน
    public void ShowPage(string page)
    {
        // Setting IsChecked raises Nav_Checked, which calls Show as well. The explicit Show also
        // covers the case where the button is already checked and no event fires.
        foreach (RadioButton rb in NavList.Children)
            if ((string?)rb.Tag == page) rb.IsChecked = true;
        Show(page);
    }

    private void Sidebar_SizeChanged(object sender, SizeChangedEventArgs e) => FitMascot();

}
