using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace SolriVan;

/// <summary>ชิ้นส่วนเล็ก ๆ ที่หน้าต่าง ๆ ของ Launcher ใช้ร่วมกัน</summary>
public partial class LauncherWindow
{
    /// <summary>ค่าตั้งต้นของคำขอไปเซิร์ฟ</summary>
    private static class Cfg
    {
        /// <summary>Timeout of one Req call, in milliseconds.</summary>
        public const int FETCH_MS = 8000;
    }

    /// <summary>กรอบของแถวแพ็กสมาชิก (ติด Tag="notheme" ไว้ ธีมมืดจะไม่ระบายทับ)</summary>
    private sealed class MemberRow : Decorator { }

    // ===================== อ่าน JSON / เปิดลิงก์ =====================

    /// <summary>
    /// Whole number of a tier field; a missing, non-number or fractional value gives 0.
    /// </summary>
    private static long I(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    /// <summary>เปิดลิงก์ในเบราว์เซอร์หลักของเครื่อง</summary>
    private static void Launch(string url)
    {
        // UseShellExecute is needed for a URL on .NET. A failed launch is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    // ===================== ร้านค้า / คลัง =====================

    /// <summary>โหลดร้าน: กระเป๋าเงิน ของในกระเป๋า สินค้า + แพ็กสมาชิก แล้ววาดหน้าร้าน/กระเป๋าใหม่</summary>
    private async Task LoadShop()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var r = await http.GetAsync(ShopUrl("/api/shop"));
            var body = await r.Content.ReadAsStringAsync();
            if (r.IsSuccessStatusCode)
            {
                // Clone detaches the element from the parsed document.
                var s = JsonDocument.Parse(body).RootElement.Clone();
                shop = s;
                shopAt = DateTime.UtcNow;
                // Membership rides on the same reply: "tiers" for the shelf, "mine"/"ends" for
                // the player's own packs. No tier array hides the Membership tab.
                memberTiers = s.TryGetProperty("tiers", out var tr) && tr.ValueKind == JsonValueKind.Array ? tr : null;
                (memberMine, memberEnds) = MemberMine(s);
            }
            // On failure the last data is kept and the body becomes the message. A success keeps
            // the message of the action that triggered the reload.
            else shopMsg = body;
        }
        catch { shopMsg = "เชื่อมต่อเซิร์ฟไม่ได้"; }
        // Only the page shown when the load finishes is rebuilt.
        if (current == "shop") Page.Content = ShopPage();
        else if (current == "bag") Page.Content = BagPage();
    }

    /* ── คลังไดโน: ชุด API /api/storage/* — token เดียวกับร้าน ── */
    /// <summary>
    /// An id below 0 leaves the id parameter out (load and deposit).
    /// </summary>
    private string StorageUrl(string path, long id) =>
        $"{cfg.Server.TrimEnd('/')}/api/storage{path}?token={Uri.EscapeDataString(cfg.Key)}" + (id >= 0 ? "&id=" + id : "");

    /// <summary>ฝาก / เปลี่ยนตัว / ทิ้ง แล้วโหลดคลังใหม่</summary>
    private async Task StorageAction(string path, long id)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var r = await http.PostAsync(StorageUrl(path, id), null);
            var body = await r.Content.ReadAsStringAsync();
            // On a non-success status the server's body is shown as the message.
            storageMsg = !r.IsSuccessStatusCode ? body : path switch
            {
                "/deposit" => "✓ เริ่มฝากไดโนแล้ว · ยืนนิ่งในเกมจนครบเวลา",
                "/swap" => "✓ เริ่มเปลี่ยนตัวแล้ว · ยืนนิ่งในเกมจนครบเวลา",
                "/discard" => "✓ ทิ้งไดโนออกจากคลังแล้ว",
                _ => "✓ เรียบร้อย",
            };
        }
        catch (Exception ex) { storageMsg = "เชื่อมต่อเซิร์ฟไม่ได้: " + ex.Message; }
        // Reloads after both success and failure, so the slots come from the server.
        await LoadStorage();
    }

    // ===================== แผนที่ =====================

    /// <summary>แผนที่ถูกดึงไปเปิดบนเกม (หน้าต่างแผนที่ใหญ่) — หน้านี้เหลือแค่ปุ่มดึงกลับ</summary>
    private UIElement MapAway()
    {
        var st = Section("🗺", "แผนที่");
        st.Children.Add(T("แผนที่เปิดเป็นหน้าต่างใหญ่บนเกมอยู่ · กดปุ่มด้านล่างเพื่อดึงกลับมาดูที่นี่", 13, FontWeights.Normal, Soft));
        var back = new Button { Content = "🗺  ดึงแผนที่กลับมาที่นี่", Style = (Style)FindResource("Pill"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
        // MapPage embeds the map again, which hides the big window.
        back.Click += (_, _) => { if (current == "map") Page.Content = MapPage(); };
        st.Children.Add(back);
        return Card(st, null);
    }

    // ===================== อันดับ =====================

    /// <summary>คอลัมน์อันดับหนึ่งคอลัมน์ (ชื่อ · ค่า · บรรทัดรอง) — 3 อันดับแรกได้สีเหรียญ</summary>
    private UIElement LeaderColumn(string emoji, string title, List<(string, string, string)> rows)
    {
        var col = Section(emoji, title);
        if (rows.Count == 0) col.Children.Add(T("ยังไม่มีข้อมูล", 13, FontWeights.Normal, Soft));
        for (int i = 0; i < rows.Count; i++)
        {
            var (name, value, sub) = rows[i];
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            // Medals is indexed by rank 0–2; lower ranks get a plain chip.
            var rank = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(9), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(i < 3 ? Medals[i] : Color.FromRgb(241, 245, 249)),
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(), FontSize = 12, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(34, 50, 74)),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            DockPanel.SetDock(rank, Dock.Left);
            row.Children.Add(rank);
            var val = T(value, 13, FontWeights.Bold, Pink);
            val.TextWrapping = TextWrapping.NoWrap; val.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(val, Dock.Right);
            row.Children.Add(val);
            var text = new StackPanel();
            var nm = T(name, 13.5, FontWeights.SemiBold);
            nm.TextWrapping = TextWrapping.NoWrap; nm.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(nm);
            // An empty second line is left out.
            if (sub != "") text.Children.Add(T(sub, 11.5, FontWeights.Normal, Soft));
            row.Children.Add(text);
            col.Children.Add(row);
        }
        return Card(col, new Thickness(0, 0, 10, 12));
    }

    // ===================== ชุบ: ชิปกรอง =====================

    /// <summary>ชิปกรองรายการชุบ (Gen / เวลา) — กดแล้วกรองใหม่เฉพาะรายการ ช่องค้นหาไม่ถูกสร้างใหม่</summary>
    private UIElement Chip(string text, string value, Func<string> get, Action<string> set)
    {
        var b = new Button
        {
            Content = text, Style = (Style)FindResource(get() == value ? "PillPrimary" : "Pill"),
            Height = 34, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 0, 6, 6),
            Tag = (get, value),
        };
        b.Click += (_, _) =>
        {
            set(value);
            // Every chip in the row re-reads its own getter, so only the clicked group's
            // highlight moves.
            if (b.Parent is Panel row)
                foreach (var c in row.Children.OfType<Button>())
                    if (c.Tag is ValueTuple<Func<string>, string> t)
                        c.Style = (Style)FindResource(t.Item1() == t.Item2 ? "PillPrimary" : "Pill");
            FillReviveList();
        };
        return b;
    }

    // ===================== หน้าตา (กรอบ / สีชื่อ / การ์ดฆ่า) =====================

    /// <summary>
    /// Small face framed by the look. second is either a picture URL (an avatar) or a short badge
    /// text; without a URL the face shows the species picture for name, or its initial.
    /// </summary>
    private FrameworkElement LookFace(string name, string second, Look? look, double size)
    {
        var face = new Grid { Width = size, Height = size };
        bool framed = !string.IsNullOrEmpty(look?.Frame);
        double ring = framed ? Math.Max(2.5, size * 0.05) : 0, radius = size * 0.3;
        UIElement letter = new TextBlock
        {
            Text = name.Length > 0 ? name[..1].ToUpperInvariant() : "?", FontSize = size * 0.4, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(156, 53, 95)),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        bool url = Uri.TryCreate(second, UriKind.Absolute, out _);
        UIElement inside = letter;
        if (!url)
        {
            // A species with no bundled picture keeps the initial letter.
            try { inside = new Image { Source = new BitmapImage(new Uri($"pack://application:,,,/Assets/dinos/{name}.png")), Stretch = Stretch.Uniform, Margin = new Thickness(size * 0.08) }; } catch { }
        }
        face.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(radius), BorderThickness = new Thickness(ring), BorderBrush = Looks.FrameTurning(look?.Frame),
            Background = new SolidColorBrush(Color.FromRgb(249, 221, 232)), Child = inside,
        });
        // The photo sits over the initial, inset by the ring; a bad URL leaves the initial.
        if (url)
            face.Children.Add(new Border { CornerRadius = new CornerRadius(Math.Max(0, radius - ring)), Margin = new Thickness(ring), Background = AvatarBrush(second) });
        else if (second != "")
            face.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8), Background = Brushes.White, Padding = new Thickness(5, 0, 5, 1),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -4, -4),
                BorderBrush = new SolidColorBrush(Color.FromRgb(255, 210, 90)), BorderThickness = new Thickness(1.2),
                Child = T(second, Math.Max(10, size * 0.15), FontWeights.Bold, Color.FromRgb(185, 120, 26)),
            });
        FrameFx.Add(face, look?.Frame, size);
        return face;
    }

    /// <summary>ชื่อตามสีชื่อที่เลือก (ไม่มี = สีการ์ดฆ่า หรือสีตัวหนังสือปกติ)</summary>
    private FrameworkElement NameText(string name, Look? look, double size)
    {
        var tb = T(name, size, FontWeights.Bold);
        tb.TextWrapping = TextWrapping.NoWrap; tb.TextTrimming = TextTrimming.CharacterEllipsis;
        // A kill-style card is dark (DressCard), so its accent keeps an uncoloured name readable.
        if (Looks.Name(look?.Color) is { } nb) tb.Foreground = nb;
        else if (KillStyles.Get(look?.Kill) is { } ks) tb.Foreground = new SolidColorBrush(KillStyles.C(ks.Accent));
        return tb;
    }

    /// <summary>สีเน้นของการ์ด: สีชื่อ → สีการ์ดฆ่า → สีกรอบ → ชมพู</summary>
    private Brush CardAccent(Look? look) =>
        Looks.Name(look?.Color)
        ?? (KillStyles.Get(look?.Kill) is { } ks ? new SolidColorBrush(KillStyles.C(ks.Accent)) : null)
        ?? Looks.Frame(look?.Frame)
        ?? new SolidColorBrush(Pink);

    /// <summary>
    /// Dresses card around child. A kill style takes priority over a frame: kill = gradient border
    /// and dark gradient fill, frame = frame ring, neither = the plain light card.
    /// </summary>
    private static void DressCard(Border card, UIElement child, Look? look, Thickness pad, double radius)
    {
        card.Child = child;
        card.Padding = pad;
        card.CornerRadius = new CornerRadius(radius);
        var ks = KillStyles.Get(look?.Kill);
        var frame = Looks.FrameTurning(look?.Frame);
        if (ks != null)
        {
            var lg = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            // Stops are spread evenly from 0 to 1.
            for (int i = 0; i < ks.Border.Length; i++)
                lg.GradientStops.Add(new GradientStop(KillStyles.C(ks.Border[i]), i / (double)Math.Max(1, ks.Border.Length - 1)));
            card.BorderBrush = lg; card.BorderThickness = new Thickness(2);
            card.Background = new LinearGradientBrush(KillStyles.C(ks.BgTop), KillStyles.C(ks.BgBottom), 90);
        }
        else if (frame != null)
        {
            card.BorderBrush = frame; card.BorderThickness = new Thickness(2.5);
            card.Background = new SolidColorBrush(Color.FromArgb(216, 255, 255, 255));
        }
        else
        {
            card.BorderBrush = new SolidColorBrush(Color.FromRgb(220, 230, 242)); card.BorderThickness = new Thickness(1.5);
            card.Background = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));
        }
    }

    /// <summary>การ์ดเพื่อนที่ใส่กรอบ: ขอบการ์ดเป็นสีกรอบ (ไม่มีกรอบ = การ์ดเดิม)</summary>
    private void FrameBanner(Border card, Look? look, double radius)
    {
        if (Looks.FrameTurning(look?.Frame) is not { } ring) return;
        card.BorderBrush = ring;
        card.BorderThickness = new Thickness(2);
        card.CornerRadius = new CornerRadius(radius);
    }

    // ===================== เพื่อน / วาป / Trade =====================

    /// <summary>แถว Trade: ข้อความซ้าย ปุ่มขวา (กดแล้วปุ่มนั้นปิดจนกว่าหน้าจะวาดใหม่)</summary>
    private UIElement TradeRow(string text, params (string, Func<Task>)[] buttons)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        var acts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var (label, act) in buttons)
        {
            var b = new Button { Content = label, Style = (Style)FindResource("Pill"), Height = 32, Margin = new Thickness(8, 0, 0, 0) };
            // Disabled before the await, so a second click cannot send the answer twice.
            b.Click += async (_, _) => { b.IsEnabled = false; await act(); };
            acts.Children.Add(b);
        }
        // The buttons dock right first, so the text fills the rest.
        DockPanel.SetDock(acts, Dock.Right);
        row.Children.Add(acts);
        var t = T(text, 13);
        t.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(t);
        return row;
    }

    /// <summary>
    /// JSON request to /api{path} with body as JSON. Any failure (offline, timeout, a reply that is
    /// not JSON) gives null, which the callers read as the friend being unreachable.
    /// </summary>
    private async Task<JsonElement?> Req(string method, string path, object body, int timeoutMs = Cfg.FETCH_MS)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            using var msg = new HttpRequestMessage(new HttpMethod(method), RoleUrl("/api" + path))
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            using var r = await http.SendAsync(msg);
            // The reply is read whatever the status, since a refusal carries its reason.
            return JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.Clone();
        }
        catch { return null; }
    }

    /// <summary>ให้เพื่อนที่ขอวาปมาหา วาปมาได้</summary>
    private Task WarpPick(string name) =>
        FriendAct("accept", "", $"ให้ {name} วาปมาแล้ว", "warp");

    /// <summary>รับ / ปฏิเสธคำขอเป็นเพื่อน</summary>
    private Task Respond(string steam, string name, bool accept) =>
        FriendAct(accept ? "accept" : "reject", "&steam=" + steam, accept ? $"{name} เป็นเพื่อนแล้ว" : $"ปฏิเสธคำขอของ {name} แล้ว", "friends");

    /// <summary>ยกเลิกคำขอที่ส่งไป</summary>
    private Task CancelOut(string steam, string name) =>
        FriendAct("cancel", "&steam=" + steam, $"ยกเลิกคำขอถึง {name} แล้ว", "friends");

    /// <summary>ส่งคำขอเป็นเพื่อนให้คนในปาร์ตี้</summary>
    private Task AddFriend(string steam, string name) =>
        FriendAct("add", "&steam=" + steam, $"ส่งคำขอถึง {name} แล้ว รออีกฝ่ายกดรับ", "friends");

    /// <summary>ตอบของที่ส่งมา: "accept" = รับเข้าคลัง, "reject" = ไดโนกลับคืนคนส่ง</summary>
    private Task TradeAnswer(long id, string answer) =>
        FriendAct(answer, "&id=" + id, answer == "accept" ? "รับไดโนเข้าคลังแล้ว" : "ปฏิเสธแล้ว ไดโนกลับคืนคนส่ง", "trade");

    // ===================== สกินเรืองแสง (gz) =====================

    /// <summary>
    /// Running progress on the pressed pill; Stop and Dispose both end it.
    /// </summary>
    private sealed class PillWatch(Button? pill) : IDisposable
    {
        public void Stop() => pill?.BeginAnimation(UIElement.OpacityProperty, null);
        public void Dispose() => Stop();
    }

    /// <summary>ปุ่มที่เพิ่งกดกระพริบระหว่างรอเกม</summary>
    private PillWatch StartPillProgress()
    {
        pillInPlace = true;
        // A clicked button holds keyboard focus, so that is the pill that was pressed.
        var pill = Keyboard.FocusedElement as Button;
        pill?.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(1, 0.45, TimeSpan.FromMilliseconds(550)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        return new PillWatch(pill);
    }

    /// <summary>ใส่สีเรืองทั้งชุด k (เช่น gzred) ตามแบบที่เลือก (สีเก่า / สีปัจจุบัน)</summary>
    private Task GzApply(string k, string label) =>
        GzRainbow("&parts=" + Uri.EscapeDataString(GzPartsFor(k)) + "&style=" + GzStyleArg(k, gzClassic), $"ใส่ {label} แล้ว 🦖");

    /// <summary>ใส่แบบที่ปรับเองทีละส่วน</summary>
    private Task GzApplyMix() =>
        GzRainbow(GzMixArg(), gzClassic ? "ใส่สีเก่าที่ปรับเองแล้ว 🦖" : "ใส่แบบที่เลือกแล้ว 🦖");

    /// <summary>
    /// Parts of the mix as "Part:gzkey" entries; "—" parts (empty key) glow not and are left out.
    /// The style field takes the first glowing part's key.
    /// </summary>
    private string GzMixArg()
    {
        var on = GzMixTokens().Where(t => !t.EndsWith(':')).ToList();
        var first = on.Count > 0 ? on[0][(on[0].IndexOf(':') + 1)..] : "gzred";
        return "&parts=" + Uri.EscapeDataString(string.Join(",", on)) + "&style=" + GzStyleArg(first, gzClassic);
    }

    /// <summary>
    /// Sends a gz skin call. period 0 keeps the current pace. An empty extra resends the mix with
    /// the new pace; "&amp;off=1" removes the glow.
    /// </summary>
    private async Task GzRainbow(string extra, string label, double period = 0)
    {
        if (period > 0) duoPeriod = period;
        if (extra == "&off=1") { await RainbowCall(extra, label); return; }
        await RainbowCall((extra == "" ? GzMixArg() : extra) + "&period=" + duoPeriod.ToString(CultureInfo.InvariantCulture),
            period > 0 ? $"เปลี่ยนจังหวะเป็น{label}แล้ว" : label);
    }

    /// <summary>ไฮไลต์ช่องสีที่เลือกไว้ใน GamePaletteGrid</summary>
    private void RefreshPaletteSel()
    {
        if (palCells == null) return;
        var pick = gzMix?.GetValueOrDefault("EyesColor") ?? "";
        foreach (var (box, hex) in palCells)
        {
            bool on = string.Equals(pick, "#" + hex, StringComparison.OrdinalIgnoreCase);
            box.BorderBrush = on ? Brushes.White : null;
            box.BorderThickness = new Thickness(on ? 2.5 : 0);
        }
    }

    /// <summary>วาดแถบตัวอย่างใหม่ทันที (ไม่รอรอบ timer)</summary>
    private void ApplyStripe(string key, bool gz) => FlowTick();

    // ===================== ข่าว + โควตา (--news-shot) =====================

    /// <summary>ข่าวทั้งหมด (ข่าวแรกเปิดไว้) ข้างโควตาการเล่น — จากข้อมูล /api/public</summary>
    private static UIElement QuotaNewsSection(JsonElement? data)
    {
        UIElement Head(string emoji, string title) => new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                Emoji(emoji, Pink, 30),
                new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Pink), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
            },
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });

        var news = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        news.Children.Add(Head("📰", "ข่าวและอัปเดต"));
        var items = NewsItems(data);
        for (int i = 0; i < items.Count; i++)
            news.Children.Add(NewsRow(items[i].Date, items[i].Title, items[i].New, items[i].Body, i == 0));
        grid.Children.Add(news);

        var quota = new StackPanel();
        quota.Children.Add(Head("🦖", "โควตาการเล่น"));
        var counts = new Dictionary<string, int>();
        if (data is JsonElement d && d.TryGetProperty("species", out var spe) && spe.ValueKind == JsonValueKind.Object)
            foreach (var p in spe.EnumerateObject())
                if (p.Value.TryGetInt32(out int v)) counts[p.Name] = v;
        // Same order as QuotaSection: most players first, then by name.
        foreach (var s in Species.OrderByDescending(s => counts.GetValueOrDefault(s)).ThenBy(s => s))
        {
            int pl = counts.GetValueOrDefault(s);
            var q = AppConfig.PlayQuota(s);
            bool full = q is int qq && pl >= qq;
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var num = T($"{pl} / {(q is int q2 ? q2.ToString() : "อิสระ")}", 12.5, FontWeights.Bold, full ? Pink : Color.FromRgb(0x3b, 0x82, 0xf6));
            num.TextWrapping = TextWrapping.NoWrap;
            DockPanel.SetDock(num, Dock.Right);
            row.Children.Add(num);
            row.Children.Add(T(s, 12.5));
            quota.Children.Add(row);
        }
        Grid.SetColumn(quota, 1);
        grid.Children.Add(quota);
        return grid;
    }

    // ===================== แพ็กสมาชิก (--member-shot) =====================

    /// <summary>
    /// Builds and shows an off-screen window holding the membership shelf. The caller renders and
    /// closes it; closing it ends the app, since nothing else runs in this mode.
    /// </summary>
    private static Window BuildMemberShop(JsonElement tiers, int? width, StringBuilder log, double defaultW)
    {
        double w = width ?? defaultW;
        var bg = new SolidColorBrush(Color.FromRgb(243, 230, 242));
        var host = new Border { Background = bg, Padding = new Thickness(24), Child = MemberShelf(tiers, null, null) };
        if (Application.Current.TryFindResource("UiFont") is FontFamily f) TextElement.SetFontFamily(host, f);
        var win = new Window
        {
            Content = host, Background = bg, Width = w, SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000,
        };
        win.Closed += (_, _) => Application.Current.Shutdown();
        win.Show();
        log.Append($"tiers {(tiers.ValueKind == JsonValueKind.Array ? tiers.GetArrayLength() : 0)} width {w}\n");
        return win;
    }
}
