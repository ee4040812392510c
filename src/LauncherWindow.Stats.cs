/*
 * Fetches player statistics from the server's /api/stats endpoint, keeps the parsed JSON root in
 * statsData and shows it as three top-ten leaderboards. StatsPage starts LoadStats on first view,
 * when there is neither data nor an error message, and shows a loading or error card until the
 * data arrives. LoadStats stores the result or a message, then rebuilds the page. RefreshButton
 * makes a pill button whose cooldown is kept per key in refreshReady, so it survives page
 * rebuilds, while a one-second timer updates the countdown label.
 */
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

    private async Task LoadStats()
    {
        try
        {
            // A new client is made for each load, with a six-second timeout; a timeout, HTTP error
            // or parse failure all land in the catch and set the error message.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            var body = await http.GetStringAsync(cfg.Server.TrimEnd('/') + "/api/stats");
            // Clone copies the root element so statsData no longer depends on the parsed document.
            statsData = JsonDocument.Parse(body).RootElement.Clone();
            statsMsg = "";
        }
        catch { statsMsg = "โหลดอันดับไม่ได้ ลองใหม่อีกครั้ง"; }
        // Redraws only if the user is still on the stats page, so a slow response never replaces
        // another page.
        if (current == "stats") Page.Content = StatsPage();
    }

    /// ปุ่มรีเฟรช + คูลดาวน์ 10 วิ (นับถอยหลังบนปุ่ม) กันแอปยิงเซิร์ฟรัว ๆ
    Button RefreshButton(string key, Thickness margin, Func<Task> load)
    {
        var b = new Button { Style = (Style)FindResource("Pill"), HorizontalAlignment = HorizontalAlignment.Left, Margin = margin };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        void Update()
        {
            // A key that was never clicked counts as MinValue, which means ready.
            if (!refreshReady.TryGetValue(key, out var until)) until = DateTime.MinValue;
            var left = until - DateTime.Now;
            // Ceiling rounds up, so 9.2 seconds left shows 10 and the label never reads 0 while
            // the button is disabled.
            if (left.TotalSeconds > 0) { b.Content = $"⏳ รออีก {Math.Ceiling(left.TotalSeconds):0} วิ"; b.IsEnabled = false; timer.Start(); }
            else { b.Content = "↻ รีเฟรช"; b.IsEnabled = true; timer.Stop(); }
        }
        timer.Tick += (_, _) => Update();
        b.Loaded += (_, _) => { Update(); };
        // The timer stops when the button leaves the tree. Page rebuilds create new buttons, while
        // the cooldown itself persists in refreshReady by key; a new button inside it starts its
        // own timer.
        b.Unloaded += (_, _) => timer.Stop();
        b.Click += async (_, _) =>
        {
            // The cooldown is set before the load is awaited, so a second click during a slow
            // request is already blocked.
            refreshReady[key] = DateTime.Now.AddSeconds(10);
            Update(); timer.Start();
            await load();
        };
        Update();
        return b;
    }


    private UIElement StatsPage()
    {
        // After a failure statsMsg is not empty, so rebuilds show the error instead of retrying on
        // every render.
        if (statsData == null && statsMsg == "") _ = LoadStats();
        var page = new StackPanel();
        var head = Section("🏆", "อันดับผู้เล่น", null, null);
        head.Children.Add(T("นับจากระบบของเซิร์ฟ · ฆ่า = PvP เท่านั้น · รอดนานสุด = ชีวิตเดียวที่อยู่ได้นานที่สุด · สรุปลง Discord ทุกวันอาทิตย์ 20:00", 12, FontWeights.Normal, Soft));
        head.Children.Add(RefreshButton("stats", new Thickness(0, 8, 0, 0), async () =>
        {
            // Clearing the data first means a failed reload shows the error card rather than stale
            // rankings.
            statsData = null;
            await LoadStats();
        }));
        page.Children.Add(Card(head, null));
        if (statsData is not { } s0)
        {
            page.Children.Add(Card(T(statsMsg == "" ? "กำลังโหลด…" : statsMsg, 14, FontWeights.SemiBold, Soft), null));
            return page;
        }
        // Best is the larger of the recorded best life and the current life, so a player still
        // alive past their record ranks by the current life.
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
        grid.Children.Add(LeaderColumn("⚔", "นักล่า (PvP)",
            all.Where(p => p.Kills > 0).OrderByDescending(p => p.Kills).Take(10)
               .Select(p => (p.Name, p.Kills + " kills", $"ตาย {p.Deaths} · K/D {(p.Deaths == 0 ? p.Kills : (double)p.Kills / p.Deaths):0.0}")).ToList()));
        grid.Children.Add(LeaderColumn("🕒", "รอดนานสุด",
            all.Where(p => p.Best > 0).OrderByDescending(p => p.Best).Take(10)
               .Select(p => (p.Name, Dur(p.Best), p.Alive > 0 ? "ชีวิตนี้ " + Dur(p.Alive) + " (ยังรอดอยู่)" : "")).ToList()));
        grid.Children.Add(LeaderColumn("🎮", "เล่นนานสุด",
            all.Where(p => p.Play > 0).OrderByDescending(p => p.Play).Take(10)
               .Select(p => (p.Name, Dur(p.Play), "")).ToList()));
        page.Children.Add(grid);
        return page;
    }


    private void Sidebar_SizeChanged(object sender, SizeChangedEventArgs e) => FitMascot();

}
