/*
 * Builds parts of the launcher's storage page: a three-place podium of top dinos, a kill-style
 * banner for cards, a revive panel driven by the server's /api/revive endpoints, and role badges.
 * A toggle button flips reviveOpen and then either fetches revive data or rebuilds the storage
 * page. LoadRevive stores the parsed JSON in the shared revive field, or an error text in
 * reviveMsg, and re-renders the storage page when that page is current. RevivePanel draws the
 * header and filter bar and creates reviveList, which FillReviveList refills from revive whenever
 * a filter changes. Reviving posts to /use, then reloads storage and revive data so the counts
 * stay in step.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;


namespace SolriVan;

public partial class LauncherWindow : Window
{
    // Podium — การ์ดไดโน๊ะยกขอบสีตามอันดับ + ดาว
    private UIElement Podium(IReadOnlyList<(string Cls, string Growth, Look Look, string Star)> top)
    {
        // Three equal columns are filled in the index order 1, 0, 2, so second place lands left,
        // first in the center and third on the right.
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 12) };
        foreach (var i in new[] { 1, 0, 2 })          // อันดับ 2 · 1 · 3 (ซ้าย/กลาง/ขวา)
        {
            // With fewer than three entries an empty Border keeps the column, so the other cards
            // stay in their positions; with two entries, index 2 gives an empty right cell.
            if (i >= top.Count) { grid.Children.Add(new Border()); continue; }
            var (cls, growth, look, star) = top[i];
            // The first-place flag drives every size choice below: face 96 vs 78, name 20 vs 17,
            // growth 28 vs 24, plus the crown.
            bool first = i == 0;
            var s = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            if (first)
                s.Children.Add(new System.Windows.Shapes.Path     // 👑 มงกุฎอันที่ 1
                {
                    Data = Geometry.Parse("M3,8 L7.5,12 L12,5 L16.5,12 L21,8 L19,19 L5,19 Z"),
                    Fill = new SolidColorBrush(Color.FromRgb(255, 210, 90)),
                    Stroke = new SolidColorBrush(Color.FromRgb(185, 120, 26)), StrokeThickness = 1.4,
                    StrokeLineJoin = PenLineJoin.Round, Stretch = System.Windows.Media.Stretch.Uniform,
                    Width = 34, Height = 28, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 6)
                });
            var look3d = LookFace(cls, star, look, first ? 96 : 78);   // หน้าไดโน๊ะด้วย 3D ตัวเล็ก
            look3d.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            s.Children.Add(look3d);
            // The negative top margin of -14 pulls the rank badge up over the bottom of the face;
            // Medals is indexed by rank, so it needs at least three colors.
            s.Children.Add(new Border                       // ป้ายลำดับ 1-3
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(12), Margin = new Thickness(0, -14, 0, 6),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Background = new SolidColorBrush(Medals[i]), BorderBrush = Brushes.White, BorderThickness = new Thickness(2),
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(), FontWeight = FontWeights.Bold, FontSize = 16,
                    Foreground = new SolidColorBrush(Color.FromRgb(34, 50, 74)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            });
            var nm = NameText(cls, look, first ? 20 : 17);
            nm.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            s.Children.Add(nm);
            // The growth string is shown as given, colored with the card's accent from its look.
            var gp = T(growth, first ? 28 : 24, FontWeights.Bold, null, 1);
            gp.Foreground = CardAccent(look);
            gp.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            s.Children.Add(gp);
            // Non-first slots get a 26 top margin and bottom alignment, so the center card stands
            // taller and the row reads as podium steps.
            var slot = new Border
            {
                Margin = new Thickness(6, first ? 0 : 26, 6, 0),
                VerticalAlignment = VerticalAlignment.Bottom
            };
            DressCard(slot, s, look, new Thickness(14, first ? 16 : 14, 14, 16), 24);
            grid.Children.Add(slot);
        }
        return grid;
    }

    /// <summary>Kill Style ของไดโน๊ะ → แถบ banner ด้านบนการ์ด (null = ไม่มี)</summary>
    private static FrameworkElement KillBand(Look look)
    {
        // When KillStyles.Get returns null, no band is built and callers get null; a null look
        // passes a null kill to that lookup.
        var st = KillStyles.Get(look?.Kill);
        if (st == null) return null;
        var tb = new TextBlock
        {
            Text = st.Name, FontSize = 11.5, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(KillStyles.C(st.Accent)),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Negative margins push the band outward past the card's padding, so it spans the card's
        // width at its top edge.
        var band = new Border
        {
            Height = 34, Margin = new Thickness(-14, -12, -14, 10),       // ทะลุขอบ padding ของการ์ด
        };
        DressCard(band, tb, look, new Thickness(14, 0, 14, 0), 0);
        // These are set after DressCard so they override whatever it applied: only the top corners
        // are rounded, and only a bottom border line remains.
        band.CornerRadius = new CornerRadius(15, 15, 0, 0);
        band.BorderThickness = new Thickness(0, 0, 0, 2);
        return band;
    }

    /* ── Revive (ชุบ): ชุด API /api/revive/* — token เดียวกับคลัง ── */
    private string ReviveUrl(string path = "", string extra = "")
        => $"{cfg.Server.TrimEnd('/')}/api/revive{path}?token={Uri.EscapeDataString(cfg.Key)}{extra}";

    /// <summary>
    /// Uses an 8-second timeout. On success, Clone gives an element that does not depend on the
    /// JsonDocument's lifetime; on an error status the raw body becomes the message, and revive
    /// keeps its previous value.
    /// </summary>
    private async Task LoadRevive()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var res = await http.GetAsync(ReviveUrl(""));       // GET = ใบชุบ + คลัง + ตายล่าสุด + allowed
            var body = await res.Content.ReadAsStringAsync();
            if (res.IsSuccessStatusCode) revive = JsonDocument.Parse(body).RootElement.Clone();
            else reviveMsg = body;
        }
        catch { reviveMsg = "เชื่อมต่อเซิร์ฟไม่ได้"; }
        // The page is rebuilt only while storage is the current page; otherwise the new data is
        // used on the next render.
        if (current == "storage") Page.Content = StoragePage();
    }

    private UIElement ReviveButton()
    {
        var icon = new Image { Width = 30, Height = 30, Margin = new Thickness(0, 0, 8, 0) };
        // A missing icon is ignored, so the button still shows its text.
        try { icon.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/ui/revive_card.png")); } catch { }
        var b = new Button
        {
            Style = (Style)FindResource("Pill"), Height = 48, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 10, 0, 0),
            Content = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children = { icon, T(reviveOpen ? "✨  ปิดหน้าชุบไดโน" : "✨  ชุบไดโน", 16, FontWeights.Bold, null, 1) }
            }
        };
        // Each click clears reviveMsg. Opening awaits LoadRevive, which re-renders the page
        // itself; closing rebuilds the page directly.
        b.Click += async (_, _) =>
        {
            reviveOpen = !reviveOpen; reviveMsg = "";
            if (reviveOpen) await LoadRevive(); else Page.Content = StoragePage();
        };
        return b;
    }

    private UIElement RevivePanel()
    {
        var s = new StackPanel();
        s.Children.Add(T("✨ ชุบไดโน", 18, FontWeights.Bold, Pink, 1));
        // Until revive data exists, the panel shows either a loading text or the stored error
        // message.
        if (revive is not { } r)
        {
            s.Children.Add(T(reviveMsg == "" ? "กำลังโหลด…" : reviveMsg, 13, FontWeights.SemiBold, Soft, 1));
            return Card(s);
        }
        // These properties are read with GetProperty, which throws if the server omits any of
        // them.
        int cards = r.GetProperty("cards").GetInt32(), slots = r.GetProperty("slots").GetInt32(), limit = r.GetProperty("limit").GetInt32();
        bool allowed = r.GetProperty("allowed").GetBoolean();
        s.Children.Add(T($"ใบชุบที่มี: {cards} ใบ  ·  คลัง {slots}/{limit} ช่อง  ·  ชุบได้เฉพาะตัวที่ตายภายใน 1 วัน · ใช้ใบชุบเท่าจำนวนครั้งที่ Entomb (ไม่เคย = 1 ใบ)", 12.5, FontWeights.SemiBold, Soft, 1));
        s.Children.Add(T("ได้ใบชุบจากร้าน (150 Coupon) · สมาชิกได้ฟรีทุกเดือน: Crystal 1 · Aurora 2 · Eternal 3 · Radiant 4 ใบ · ตัวที่ชุบแล้วตายอีก รอ 2 ชม. (Crystal 1:30 · Aurora 1:00 · Eternal 0:30 · Radiant 0:15)", 11.5, FontWeights.Normal, Soft, 1));
        if (!allowed) s.Children.Add(T("ระบบชุบยังไม่เปิดให้ผู้เล่น (แอดมินกำลังทดสอบ)", 13, FontWeights.SemiBold, Color.FromRgb(245, 158, 11), 1));
        // The full-storage warning matches the per-card button rule, which disables every button
        // when slots reach the limit.
        if (slots >= limit) s.Children.Add(T("⚠️ คลังเต็ม เคลียร์ช่องในคลังก่อน แล้วค่อยชุบ", 13, FontWeights.SemiBold, Color.FromRgb(245, 158, 11), 1));

        // ── ค้นหา / กรอง Gen / ตายภายในกี่ชม. ──
        var fbar = new WrapPanel { Margin = new Thickness(0, 10, 0, 6) };
        var search = new TextBox
        {
            Text = reviveSearch, Width = 200, Height = 34, FontSize = 14,
            Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 8, 6), ToolTip = "ค้นหาสายพันธุ์"
        };
        // Each keystroke stores the text and refills only the list, so the TextBox itself is not
        // recreated while typing.
        search.TextChanged += (_, _) =>
        {
            reviveSearch = search.Text;
            if (reviveList != null) FillReviveList();
        };
        fbar.Children.Add(search);
        foreach (var (t2, v) in new[] { ("ทุก Gen", "all"), ("Gen 1", "1"), ("Gen 2", "2"), ("Gen 3", "3") })
            fbar.Children.Add(Chip(t2, v, () => reviveGen, x => reviveGen = x));
        foreach (var (t2, v) in new[] { ("ทุกเวลา", "all"), ("1 ชม.", "1"), ("6 ชม.", "6") })
            fbar.Children.Add(Chip(t2, v, () => reviveTime, x => reviveTime = x));
        s.Children.Add(fbar);
        if (reviveMsg != "") s.Children.Add(T(reviveMsg, 13, FontWeights.SemiBold, Pink, 1));

        // A new list is created on every render and kept in a field, so FillReviveList and the
        // search handler always target the panel on screen.
        reviveList = new WrapPanel();
        s.Children.Add(reviveList);
        FillReviveList();
        return Card(s);
    }

    /// <summary>กรองรายชื่อไดโน๊ะที่ตาย (ค้นหาสายพันธุ์ · Gen · ตายภายใน 1/6 ชม.)</summary>
    private void FillReviveList()
    {
        // Does nothing until both the list and the revive data exist.
        if (reviveList is null || revive is not { } r) return;
        reviveList.Children.Clear();
        int cards = r.GetProperty("cards").GetInt32(), slots = r.GetProperty("slots").GetInt32(), limit = r.GetProperty("limit").GetInt32();
        bool allowed = r.GetProperty("allowed").GetBoolean();
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        int shown = 0;
        foreach (var d in r.GetProperty("deaths").EnumerateArray())
        {
            string cls = d.GetProperty("cls").GetString() ?? "", key = d.GetProperty("key").GetString() ?? "";
            string blocked = d.GetProperty("blocked").GetString() ?? "";
            int gen = d.GetProperty("gen").GetInt32();
            int cost = d.TryGetProperty("cost", out var c2) ? c2.GetInt32() : 1;   // จำนวนใบชุบที่ใช้ (ไม่ส่งมา = 1)
            bool entomb = d.TryGetProperty("entomb", out var en) && en.GetBoolean();
            long t = d.GetProperty("t").GetInt64();
            // The search is trimmed and matched as a case-insensitive substring of the species
            // name.
            if (reviveSearch.Trim() != "" && !cls.Contains(reviveSearch.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            if (reviveGen != "all" && gen.ToString() != reviveGen) continue;
            // The hour choice is converted to milliseconds and compared with the client clock: "6"
            // gives 21,600,000 ms, and deaths older than that are skipped.
            if (reviveTime != "all" && now - t > int.Parse(reviveTime) * 3_600_000L) continue;
            shown++;
            string prime = d.GetProperty("prime").GetString() ?? "", mut = d.GetProperty("mutations").GetString() ?? "";
            // Mutation slots are split on '|', a "label:" prefix is dropped, and entries split on
            // ';' are counted unless they are "None" or all digits. For "A;None|Elder:B;12", slot
            // one counts A and slot two counts B, so the total is 2.
            int musedSum = mut.Split('|').Sum(part => (part.Contains(':') ? part[(part.IndexOf(':') + 1)..] : part).Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Count(m => m != "None" && !m.All(char.IsDigit)));

            var card = new StackPanel { Width = 210, Margin = new Thickness(0, 0, 12, 14) };
            // รูปสายพันธุ์ (โหลดไม่ได้ = ไม่มีรูป)
            var pic = new Grid
            {
                Width = 72, Height = 72, Margin = new Thickness(0, 0, 0, 4), HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            // Blocked deaths are drawn at 0.45 opacity; a species without an image leaves the
            // 72×72 box empty.
            try { pic.Children.Add(new Image { Source = new BitmapImage(new Uri($"pack://application:,,,/Assets/dinos/{cls}.png")), Stretch = Stretch.Uniform, Opacity = blocked == "" ? 1 : 0.45 }); } catch { }
            card.Children.Add(pic);
            card.Children.Add(T(cls, 15, FontWeights.Bold, null, 1));
            string gender = d.GetProperty("gender").GetString() == "Female" ? "♀" : "♂";
            // Growth is a fraction shown as a whole percent, so 0.734 becomes 73%; Prime counts
            // the '1' characters in the prime string out of 10.
            card.Children.Add(T($"โต {d.GetProperty("growth").GetDouble() * 100:0}% {gender}  ·  Gen {gen}  ·  Prime {prime.Count(c => c == '1')}/10", 12, FontWeights.Normal, Soft, 1));
            var when = DateTimeOffset.FromUnixTimeMilliseconds(t).ToLocalTime();
            card.Children.Add(T($"{(entomb ? "Entomb" : "ตาย")} {when:dd/MM HH:mm} ({Ago(t, now)})  ·  Mutation {musedSum}", 12, FontWeights.Normal, Soft, 1));
            // Only the first '|' segment is listed here, and unlike the count above its "label:"
            // prefix is not removed.
            var ownSlot = mut.Split('|')[0].Split(';', StringSplitOptions.RemoveEmptyEntries).Where(m => m != "None").ToList();   // รายการในช่องตัวเอง (ไม่รวม Elder)
            card.Children.Add(T(ownSlot.Count == 0 ? "🧬 ช่องตัวเองว่าง (Elder: อยู่ในช่อง Elder)"
                                                   : $"🧬 {string.Join(" · ", ownSlot)}", 11.5, FontWeights.Normal, Soft, 1));
            // The card shows gen − 1 as the entomb count whenever more than one card is needed.
            if (cost > 1)
                card.Children.Add(T($"🎫 ใช้ใบชุบ {cost} ใบ (Entomb {gen - 1} ครั้ง)", 12, FontWeights.SemiBold, Pink, 1));

            if (blocked != "")
                card.Children.Add(T($"ชุบไม่ได้: {blocked}", 12, FontWeights.SemiBold, Color.FromRgb(245, 158, 11), 1));
            else
            {
                // The button needs all of these: revive allowed, enough cards and a free slot.
                // With 2 cards and a cost of 3, it stays disabled.
                var b = new Button
                {
                    Content = "✨  ชุบตัวนี้", Style = (Style)FindResource("PillPrimary"), Height = 38, Width = 150,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0),
                    IsEnabled = allowed && cards >= cost && slots < limit
                };
                b.Click += async (_, _) =>
                {
                    // The remaining count uses the cards value captured when the list was filled:
                    // 4 cards at a cost of 2 shows 2 left.
                    if (!Confirm.Ask(this, $"ใช้ใบชุบ {cost} ใบ ชุบ {cls} โต {d.GetProperty("growth").GetDouble() * 100:0}% เข้าคลัง?",
                                     $"เหลือใบชุบ {cards - cost} ใบหลังชุบ", "ชุบเลย")) return;
                    // The button is disabled before the request so it cannot be clicked again
                    // while the call is pending.
                    b.IsEnabled = false;
                    try
                    {
                        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                        // The death key is escaped and appended after the token, and the POST has
                        // no body.
                        var res = await http.PostAsync(ReviveUrl("/use", $"&death={Uri.EscapeDataString(key)}"), null);
                        var body = await res.Content.ReadAsStringAsync();
                        reviveMsg = res.IsSuccessStatusCode ? $"✓ ชุบ {cls} แล้ว อยู่ในคลังไดโน" : body;
                    }
                    catch (Exception ex) { reviveMsg = $"เชื่อมต่อเซิร์ฟไม่ได้: {ex.Message}"; }
                    // Storage is reloaded first; LoadRevive then re-renders the storage page when
                    // it is current, so the list shows the new counts and message.
                    await LoadStorage(false);     // คลังเปลี่ยน
                    await LoadRevive();           // รีโหลดใบชุบ + ตายล่าสุด
                };
                card.Children.Add(b);
            }
            reviveList.Children.Add(card);
        }
        // Shown when no death passes the current search, Gen and time filters.
        if (shown == 0) reviveList.Children.Add(T("ไม่มีไดโนที่ตายภายใน 1 วันตามที่เลือก", 13, FontWeights.SemiBold, Soft, 1));
    }

    /* ── Roles / VIP ── */
    private string RoleUrl(string path, string extra = "")
        => $"{cfg.Server.TrimEnd('/')}{path}?token={Uri.EscapeDataString(cfg.Key)}{extra}";

    /// <summary>ป้าย role — ไอคอน · ชื่อ · สี</summary>
    public static (string Sf, string Th, Color C) RoleBadge(string role) => role switch
    {
        "owner"  => ("👑", "เจ้าของ", Color.FromRgb(245, 158, 11)),
        "admin"  => ("🛡️", "แอดมิน", Color.FromRgb(255, 77, 109)),
        "staff"  => ("⚔️", "ทีมงาน", Color.FromRgb(59, 130, 246)),
        "vip"    => ("💎", "VIP", Color.FromRgb(6, 182, 212)),
        _        => ("🦄", "ผู้เล่น", Color.FromRgb(244, 114, 182))
    };

    /// <summary>
    /// Unknown roles fall through to RoleBadge's default player style.
    /// </summary>
    private Border Badge(string role)
    {
        var (icon, name, c) = RoleBadge(role);
        return new Border                         // ป้ายพื้นสีของ role + ข้อความขาว
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 2, 9, 2),
            Background = new SolidColorBrush(c),
            Child = new TextBlock { Text = icon + " " + name, FontSize = 11.5, FontWeight = FontWeights.Bold,
                                    Foreground = Brushes.White },
            VerticalAlignment = VerticalAlignment.Center
        };
    }

}
