/*
 * Builds the launcher's role-management page and the shop's helpers: URL building, category
 * lookup, cached web images, price labels, posting actions and redeeming codes. The roles page
 * reads shared fields (roleList, roleMsg, myRole, myGive, myEdit) and writes role changes through
 * SetRole. Shop actions all POST to ShopUrl with the config token in the query, set shopMsg from
 * the outcome and then await LoadShop so the shop state is refreshed. WatchTopup polls LoadShop on
 * a timer until the wallet balance changes.
 */
using System.Media;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SolriVan;

public partial class LauncherWindow : Window
{
    /// <summary>
    /// Records the wallet's "couple" balance, then reloads the shop every 5 seconds for up to 10
    /// minutes. Example: the balance starts at 100; the first poll that reads any other value stops
    /// the timer, and if it never changes the deadline stops it.
    /// </summary>
    private void WatchTopup()
    {
        // -1 stands in when the shop or its wallet is not loaded, so any later balance other than
        // -1 counts as a change.
        var before = shop is { } s && s.TryGetProperty("wallet", out var w) ? w.GetProperty("couple").GetInt64() : -1;
        var until = DateTime.UtcNow.AddMinutes(10);
        // Stops a previous watcher before replacing the field. The tick handler reads the field,
        // so Stop always acts on the current timer.
        topupWatch?.Stop();
        topupWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        topupWatch.Tick += async (_, _) =>
        {
            // The deadline is checked before each load, so no request is made after ten minutes.
            if (DateTime.UtcNow > until) { topupWatch.Stop(); return; }
            await LoadShop();
            if (shop is { } ss && ss.TryGetProperty("wallet", out var ww) && ww.GetProperty("couple").GetInt64() != before)
                topupWatch.Stop();          // ยอดเปลี่ยนแล้ว — เลิกเฝ้า
        };
        topupWatch.Start();
    }

    /// <summary>
    /// POSTs with no body; all parameters travel in the query string. On success okMsg is shown, on
    /// an HTTP error the server's response text is shown, and on an exception a connection message
    /// is shown. LoadShop runs in all three cases.
    /// </summary>
    private async Task ShopPost(string path, string extra, string okMsg)
    {
        try
        {
            // A new client per call with an 8-second timeout, so a stalled server ends in the
            // catch branch.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var r = await http.PostAsync(ShopUrl(path, extra), null);
            var body = await r.Content.ReadAsStringAsync();
            shopMsg = r.IsSuccessStatusCode ? okMsg : body;
        }
        catch (Exception ex)
        {
            shopMsg = "เชื่อมต่อเซิร์ฟไม่ได้: " + ex.Message;
        }

        await LoadShop();
    }

    // ---------------------------------------------------------------- ยศ (เห็นได้ทุกคน ตั้งได้ตามยศ)
    private UIElement RolesPage()
    {
        // A load starts only while there is neither a list nor a message. The task is discarded,
        // so the page is built at once and shows the loading text.
        if (roleList == null && roleMsg == "") _ = LoadRoles();
        var stack = new StackPanel();
        var card = Section("👥", "จัดการยศ");
        card.Children.Add(T(
            "👑 เจ้าของ: ทุกอย่าง · 🛡️ แอดมิน: แอดมินในเกม + แผนที่แอดมินครบ + คลัง 30 ช่อง · " +
            "⚔️ ทีมงาน: แผนที่ (ดู/วาป/ฮีล/ข้อมูล) · 💎 VIP: คลัง 5 ช่อง + กรอบทอง ชื่อทอง การ์ดฟอสซิล + RGB อิสระ + คูลดาวน์ 15 นาที · ผู้เล่น: คลัง 3 ช่อง",
            12, FontWeights.Normal, Soft));
        card.Children.Add(T(myRole == "owner"
            ? "คุณเป็นเจ้าของ: ตั้งได้ทุกยศ (ปลดเจ้าของคนอื่นได้เฉพาะเจ้าของหลัก)"
            : "แอดมินและทีมงานให้ได้เฉพาะ VIP หรือผู้เล่น (ยศทีมงานขึ้นไปให้ได้เฉพาะเจ้าของ)",
            12, FontWeights.SemiBold, Pink));

        var editRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Holds the role keys the current user may assign. Each combo item is tagged with its key,
        // and the save handler reads that tag.
        var given = myGive;
        var pick = new ComboBox { Width = 150, Height = 34, Margin = new Thickness(8, 0, 8, 0) };
        foreach (var rk in given) pick.Items.Add(new ComboBoxItem { Content = $"{RoleBadge(rk).Sf} {RoleBadge(rk).Th}", Tag = rk });
        // Preselects vip when it is assignable; otherwise IndexOf gives -1 and nothing is
        // selected.
        pick.SelectedIndex = Array.IndexOf(given, "vip");
        var save = new Button { Content = "บันทึกยศ", Style = (Style)FindResource("Pill") };
        var steamBox = new TextBox { Height = 34, FontSize = 13, ToolTip = "Steam ID 17 หลัก (ดูได้จากโปรไฟล์ Steam)" };
        save.Click += async (_, _) =>
        {
            // Takes the first 17-digit run that starts with 7656119, so pasting a whole profile
            // link yields just the ID.
            var m = Regex.Match(steamBox.Text.Trim(), @"7656119\d{10}");
            // Rebuilds the page by reassigning Page.Content, which is how roleMsg becomes visible.
            if (!m.Success) { roleMsg = "ใส่ Steam ID 17 หลัก หรือวางลิงก์โปรไฟล์ steamcommunity.com/profiles/…"; Page.Content = RolesPage(); return; }
            await SetRole(m.Value, (string)((ComboBoxItem)pick.SelectedItem).Tag);
        };
        // Children docked right stack from the edge in the order they are added: save is
        // outermost, pick is next, and steamBox, added last, fills the remaining width.
        DockPanel.SetDock(save, Dock.Right);
        DockPanel.SetDock(pick, Dock.Right);
        editRow.Children.Add(save);
        editRow.Children.Add(pick);
        editRow.Children.Add(steamBox);
        card.Children.Add(T("เพิ่ม / เปลี่ยนยศ (Steam ID หรือลิงก์โปรไฟล์ Steam)", 13, FontWeights.SemiBold));
        card.Children.Add(editRow);
        if (roleMsg != "") card.Children.Add(T(roleMsg, 13, FontWeights.SemiBold, Pink));
        stack.Children.Add(Card(card));

        var list = Section("📋", "รายชื่อที่มียศ");
        if (roleList is { } r)
        {
            // Sorts by position in this list. A role missing from it gets index -1 and sorts
            // before owner.
            string[] order = ["owner", "admin", "staff", "vip", "player"];
            foreach (var p in r.EnumerateArray().OrderBy(p => Array.IndexOf(order, p.GetProperty("role").GetString())))
            {
                var steam = p.GetProperty("steam").GetString() ?? "";
                // A null role is shown as player, but the sort above uses the raw value.
                var role = p.GetProperty("role").GetString() ?? "player";
                var name = p.GetProperty("name").GetString() ?? "";
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                var b = Badge(role);
                b.Width = 100;
                DockPanel.SetDock(b, Dock.Left);
                row.Children.Add(b);
                // A demote button appears only for roles listed in myEdit, and never for this one
                // fixed Steam ID.
                if (steam != "76561190000000001" && myEdit.Contains(role))
                {
                    var dem = new Button { Content = "ถอดยศ", Style = (Style)FindResource("Pill"), Height = 34, Margin = new Thickness(10, 0, 0, 0) };
                    dem.Click += async (_, _) =>
                    {
                        // Falls back to the Steam ID in the prompt when the player has no name
                        // yet. The role is set to player only when the dialog returns true.
                        if (Confirm.Ask(this, $"ถอดยศ {(name == "" ? steam : name)}?",
                                $"จาก{RoleBadge(role).Th} เป็นผู้เล่นทั่วไป ทั้งในเกม ในระบบ และใน Discord", "ถอดยศ"))
                            await SetRole(steam, "player");
                    };
                    DockPanel.SetDock(dem, Dock.Right);
                    row.Children.Add(dem);
                }
                // Docked right after the button, so the chip sits to the button's left and the
                // name box fills the rest.
                var puid = SteamIdChip(steam);
                DockPanel.SetDock(puid, Dock.Right);
                row.Children.Add(puid);
                var box = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                box.Children.Add(T(name == "" ? "(ยังไม่เคยเข้าเกม)" : name, 14.5, FontWeights.Bold));
                if (p.GetProperty("discord").GetBoolean()) box.Children.Add(T("🔗 เชื่อม Discord แล้ว", 11.5, FontWeights.Normal, Soft));
                row.Children.Add(box);
                list.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 3, 0, 3), Child = row,
                    Background = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xDC, 0xE6, 0xF2)), BorderThickness = new Thickness(1.2),
                });
            }
        }
        else list.Children.Add(T(roleMsg == "" ? "กำลังโหลด…" : roleMsg, 13, FontWeights.Normal, Soft));
        stack.Children.Add(Card(list));
        return stack;
    }

    // ================================================================= ร้านค้า (ของจริง ต่อ API ทุกทาง)
    private string ShopUrl(string path, string extra = "") =>
        $"{cfg.Server.TrimEnd('/')}{path}?token={Uri.EscapeDataString(cfg.Key)}{extra}";

    /// <summary>
    /// Returns "" when the key is missing or its value is not a JSON string.
    /// </summary>
    private static string SStr(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>ตอบเป็น id หมวด — ของที่ไม่ส่ง cat (หรือ cat ไม่รู้จัก) ดูจาก grant แทน</summary>
    private static string CatOf(JsonElement item)
    {
        // The item's own cat wins only if ShopCats knows it. Otherwise the grant prefix decides.
        var c = SStr(item, "cat");
        return c != "" && ShopCats.Any(x => x.id == c) ? c : CatOf(SStr(item, "grant"));
    }

    private static string CatOf(string grant)
    {
        // Uses the text before the first colon, or the whole grant when it has no colon. A prefix
        // in Deco maps to "deco", one matching a ShopCats id maps to itself, and anything else
        // maps to "other".
        var k = grant.Split(':')[0];
        return Deco.Contains(k) ? "deco" : ShopCats.Any(c => c.id == k) ? k : "other";
    }

    private static int KindRank(string grant) =>
        Math.Max(0, Array.IndexOf(Deco, grant.Split(':')[0]));   // Kind ที่ไม่รู้จักอยู่ลำดับเดียวกับตัวแรก

    /// <summary>รูปจาก Site (แคชไว้ตาม path)</summary>
    private static Image WebPic(string path, double size)
    {
        // The static cache is keyed by path alone, so later calls for the same path reuse the
        // first call's decode width. A bitmap whose init threw is cached too and is not retried.
        if (!webPics.TryGetValue(path, out var bmp))
        {
            bmp = new BitmapImage();
            try
            {
                bmp.BeginInit();
                bmp.UriSource = new Uri(Site + path);
                // Decodes at twice the display size: size 20 gives 40 pixels wide.
                bmp.DecodePixelWidth = (int)(size * 2);
                // OnLoad reads the whole image when loading completes, so the bitmap does not keep
                // the source open.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
            }
            catch { }
            webPics[path] = bmp;
        }
        return new Image { Source = bmp, Width = size, Height = size, Stretch = Stretch.Uniform };
    }

    /// <summary>
    /// "fossil" selects the fossil icon, and any other currency shows the coupon icon. The amount
    /// uses group separators from the current culture, and the font is 0.8 × size, so 20 gives 16.
    /// </summary>
    private static StackPanel Price(string cur, long amount, double size = 20) => new()
    {
        Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            WebPic(cur == "fossil" ? "/currency/fossil.png" : "/currency/coupon.png?v=2", size),
            new TextBlock { Text = " " + amount.ToString("N0"), FontSize = size * 0.8, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center },
        },
    };

    private UIElement ShopPage()
    {
        try
        {
            // Any exception while building the shop becomes an error card instead of escaping to
            // the caller.
            return ShopPageInner();
        }
        catch (Exception ex)
        {
            return Card(T("ร้านค้าแสดงผลไม่ได้: " + ex.Message, 13, FontWeights.SemiBold, Soft));
        }
    }

    private async Task RedeemCode(string c)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var r = await http.PostAsync(ShopUrl("/api/codes/redeem", "&code=" + Uri.EscapeDataString(c)), null);
            var body = await r.Content.ReadAsStringAsync();
            // A success body is expected as three colon-separated parts. Example: "x:Fossil:50"
            // reports 50 Fossil. A second part of "Nutrients" reports refilled food. A third part
            // of "0" reports the item name alone, and other values report the item with its count.
            // Any other shape, or an HTTP error, shows the raw body.
            var p = body.Split(':');
            shopMsg = r.IsSuccessStatusCode && p.Length == 3 ? p[1] == "Nutrients" ? "✓ อาหารและสารอาหารเต็มแล้ว (ไดโนที่เล่นอยู่)" : p[1] == "Fossil" ? $"✓ ได้ {p[2]} Fossil แล้ว" : p[2] == "0" ? $"✓ ได้ {p[1]} เข้ากระเป๋าแล้ว" :
                $"✓ ได้ซาก {p[1]} ×{p[2]} เข้ากระเป๋าแล้ว" : body;
        }
        catch (Exception ex) { shopMsg = "เชื่อมต่อเซิร์ฟไม่ได้: " + ex.Message; }
        // Always reloads afterwards so the new shopMsg and balances are shown together.
        await LoadShop();
    }
}
