/*
 * Builds the launcher's shop page from a cached shop JSON document with wallet, bag, items, looks
 * and limits, and optional member tier data. ShopPageInner first requires a well-formed key, then
 * either shows a loading or message card or renders the wallet, bag or bag redirect, category tabs
 * and item grid. The selected tab lives in shopCat, and clicking a tab rebuilds the page through
 * ShopPage. MemberMine pulls the caller's tier and per-tier end values out of a member response,
 * and MemberShelf lays out tier cards in a grid with spacer columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using WF = System.Windows.Forms;

namespace SolriVan;

public partial class LauncherWindow : Window
{
    private UIElement ShopPageInner()
    {
        var g = new StackPanel();
        // Without a key of exactly 48 lowercase hex characters, only a sign-in card is returned;
        // null is tested as the empty string, which fails the pattern. The button's handler opens
        // setup and then re-shows "shop".
        if (!Regex.IsMatch(cfg.Key ?? "", "^[0-9a-f]{48}$"))
        {
            var note = Section("🛍️", "ร้านค้า");
            note.Children.Add(T("ต้องเข้าสู่ระบบด้วย Steam ก่อนถึงจะใช้ร้านค้าได้", 14, FontWeights.SemiBold));
            var go = new Button { Content = "🎮  เข้าสู่ระบบด้วย Steam", Style = (Style)FindResource("Pill"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            go.Click += (_, _) => { openSetup(); Show("shop"); };
            note.Children.Add(go);
            g.Children.Add(Card(note));
            return g;
        }
        // — กระเป๋าเงิน (wallet จาก /shop)
        if (shop is not JsonElement sd)
        {
            // LoadShop is called only while shopMsg is empty, so once a message is set it is shown
            // on each render without another load from here.
            if (shopMsg == "") LoadShop();
            g.Children.Add(Card(T(shopMsg == "" ? "กำลังโหลด…" : shopMsg, 14, FontWeights.SemiBold, Soft)));
            return g;
        }
        // shopAt is stamped before LoadShop, so renders within the next 20 seconds do not trigger
        // another load; for example, renders at 0s and 15s after a load call nothing, and one at
        // 25s calls once.
        if (DateTime.UtcNow - shopAt > TimeSpan.FromSeconds(20)) { shopAt = DateTime.UtcNow; LoadShop(); }
        var w = sd.GetProperty("wallet");
        // GetProperty throws if "wallet", "fossil" or "couple" is absent, and GetInt64 throws if a
        // value is not an integer that fits in a long.
        long fos = w.GetProperty("fossil").GetInt64(), cpl = w.GetProperty("couple").GetInt64();

        var top = new DockPanel();
        var wallet = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        wallet.Children.Add(Price("fossil", fos, 26));
        wallet.Children.Add(new Border { Width = 22 });
        wallet.Children.Add(Price("couple", cpl, 26));

        var topup = new Button { Content = "เติม Coupon", Style = (Style)FindResource("PillPrimary"), Margin = new Thickness(12, 0, 0, 0) };
        topup.Click += (_, _) => { Launch("https://dino-shop.example/topup"); WatchTopup(); };
        DockPanel.SetDock(topup, Dock.Right); top.Children.Add(topup);
        var mem = new Button { Content = "💎 Membership", Style = (Style)FindResource("PillPrimary"), Margin = new Thickness(12, 0, 0, 0) };
        mem.Click += (_, _) => { Launch("https://dino-shop.example/shop?cat=member"); };
        DockPanel.SetDock(mem, Dock.Right); top.Children.Add(mem);
        top.Children.Add(wallet);
        var inner = new StackPanel(); inner.Children.Add(top);
        // A message starting with "✓" is drawn blue and any other message is drawn red-pink.
        if (shopMsg != "") inner.Children.Add(T(shopMsg, 13, FontWeights.SemiBold,
            shopMsg.StartsWith("✓") ? Color.FromRgb(27, 91, 133) : Color.FromRgb(156, 53, 95)));
        g.Children.Add(Card(inner));

        // — “ของที่ซื้อ”: ถ้ามีเมนูกระเป๋าแล้ว ย้ายซาก/Dino/Seed/ใบชุบ/โค้ดไปอยู่ที่ Bag ตาม UX ใหม่
        var bag = sd.GetProperty("bag").EnumerateObject().Where(p => p.Value.GetInt32() > 0).ToList();
        // When the bag menu is visible, this card only counts the items and links to it; the
        // usable cells and the code box appear only in the else branch.
        if (BagNav.Visibility == Visibility.Visible)
        {
            var it = Section("🎒", $"ของที่ซื้ออยู่ในกระเป๋า ({bag.Sum(p => p.Value.GetInt32())})");
            it.Children.Add(T("ซาก · Dino Boost · ต้นผลไม้ · ใบชุบ และช่องกรอกโค้ด อยู่ที่เมนูกระเป๋า", 13, null, Soft));
            var goBag = new Button { Content = "เปิดกระเป๋า", Style = (Style)FindResource("PillPrimary"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            goBag.Click += (_, _) => ShowPage("bag");
            it.Children.Add(goBag);
            g.Children.Add(Card(it));
        }
        else
        {
            // — “ช่องเก็บของ” (ซื้อซาก → ใช้ในเกม → ซากตกตรงหน้า) + ช่องกรอกโค้ด
            var card = Section("🥫", $"ช่องเก็บของ ({bag.Sum(p => p.Value.GetInt32())})");
            if (bag.Count == 0)
                card.Children.Add(T("ยังไม่มีซากในช่องเก็บ · ซื้อซากอาหารด้านล่าง แล้วกดใช้ตอนอยู่ในเกม ซากจะตกตรงหน้าไดโน", 13, null, Soft));
            else
            {
                var wrap = new WrapPanel();
                foreach (var kv in bag)
                {
                    string kind = kv.Name;
                    // Kinds not found in BoostItems use the raw kind as the display name and build
                    // their own confirmation text.
                    bool isBoost = BoostItems.TryGetValue(kind, out var bi);
                    string nm = isBoost ? bi.Name : kind;
                    string done = isBoost ? bi.Done : $"✓ วางซาก {kind} แล้ว ดูตรงหน้าไดโนของคุณ";
                    var cell = new Border {
                        CornerRadius = new CornerRadius(14), Padding = new Thickness(10), Margin = new Thickness(0, 6, 10, 4), Width = 132,
                        Background = new SolidColorBrush(Color.FromRgb(20, 26, 46))
                    };
                    var face = new StackPanel();
                    // ไอคอนสินค้าจากเว็บตามรหัสไอเทม; ถ้าไม่มีรหัสรูปใช้รูปซากตามชนิด
                    string pic = isBoost && bi.Pic != ""
                        ? $"/shop/items/{bi.Pic}.png"
                        : $"/shop/cans/{kind.ToLowerInvariant()}.png";
                    face.Children.Add(WebPic(pic, 84));
                    face.Children.Add(new TextBlock { Text = $"{nm} ×{kv.Value.GetInt32()}", Foreground = Brushes.White, FontWeight = FontWeights.Bold,
                        FontSize = 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 6), TextTrimming = TextTrimming.CharacterEllipsis });
                    var use = new Button { Content = isBoost ? "ใช้ในเกม" : "วางในเกม", Style = (Style)FindResource("PillPrimary"), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
                    // The button is disabled before the await, so repeated clicks cannot send a
                    // second request; this handler never re-enables it.
                    use.Click += async (_, _) => { use.IsEnabled = false; await ShopPost("/api/carcass/use", "&kind=" + kind, done); };
                    face.Children.Add(use);
                    cell.Child = face;
                    wrap.Children.Add(cell);
                }
                card.Children.Add(wrap);
            }
            var redeem = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            redeem.Children.Add(T("🎁 มีโค้ด?", 13, FontWeights.Bold));
            var code = new TextBox { Width = 200, Height = 34, Margin = new Thickness(10, 0, 8, 0), CharacterCasing = CharacterCasing.Upper, MaxLength = 24, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            redeem.Children.Add(code);
            var rbtn = new Button { Content = "รับซาก", Style = (Style)FindResource("PillPrimary") };
            // A blank or whitespace-only code returns before the button is disabled, so the user
            // can retry straight away.
            rbtn.Click += async (_, _) => { var cd = code.Text.Trim(); if (cd == "") return; rbtn.IsEnabled = false; await RedeemCode(cd); };
            redeem.Children.Add(rbtn);
            card.Children.Add(redeem);
            g.Children.Add(Card(card));
        }

        // — แท็บหมวด + ตารางสินค้า (เรียงตาม item.grant)
        var pub = sd.GetProperty("items").EnumerateArray().ToList();
        var lk = sd.GetProperty("looks");
        var owned = new HashSet<string>();
        // Owned looks become "category:value" keys such as "frame:gold", which ShopCard can check
        // against. A missing array is skipped rather than treated as an error.
        foreach (var (cat, arr) in new[] { ("frame", "frames"), ("color", "colors"), ("kill", "kills") })
            if (lk.TryGetProperty(arr, out var a))
                foreach (var v in a.EnumerateArray()) owned.Add(cat + ":" + v.GetString());
        var limits = sd.GetProperty("limits");
        var catRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Zero tiers, from a null or non-array memberTiers, gives the Membership tab a count of 0,
        // so the loop below skips it.
        int nTiers = memberTiers is JsonElement mt0 && mt0.ValueKind == JsonValueKind.Array ? mt0.GetArrayLength() : 0;
        foreach (var (key, img, name) in ShopCats.Append(("member", "/shop/member/radiant.png", "Membership")))
        {
            // "all" counts every item, "member" counts tiers, and any other key counts items whose
            // CatOf matches. For example, with 5 items of which 2 are "frame", the frame tab reads
            // (2).
            int cnt = key == "member" ? nTiers : key == "all" ? pub.Count : pub.Count(i => CatOf(i) == key);
            if (cnt == 0) continue;
            bool sel = shopCat == key;
            var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            stack.Children.Add(WebPic(img, 30));
            stack.Children.Add(new TextBlock { Text = "  " + name + $"  ({cnt})", FontSize = 14, FontWeight = FontWeights.Bold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(36, 52, 90)) });
            var pill = new Border {
                Child = stack, CornerRadius = new CornerRadius(22), Padding = new Thickness(8, 5, 14, 5), Margin = new Thickness(0, 0, 8, 8),
                Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new Thickness(2),
                BorderBrush = sel ? Brushes.White : new SolidColorBrush(Color.FromRgb(243, 210, 228)),
                Background = sel ? new LinearGradientBrush(Color.FromRgb(143, 208, 245), Color.FromRgb(246, 168, 207), 0)
                                 : new LinearGradientBrush(Colors.White, Color.FromRgb(253, 238, 246), 0)
            };
            // Clicking only changes shopCat and rebuilds the page content; the selected look comes
            // from comparing shopCat on that rebuild.
            pill.MouseLeftButtonUp += (_, _) => { shopCat = key; Page.Content = ShopPage(); };
            catRow.Children.Add(pill);
        }
        var shelf = new StackPanel();
        shelf.Children.Add(catRow);
        var wrap2 = new WrapPanel();
        // If "member" is selected but memberTiers is not set, control falls to the item filter,
        // which shows items whose CatOf is "member".
        if (shopCat == "member" && memberTiers is JsonElement mtj)
        {
            shelf.Children.Add(T("แพ็กผู้สนับสนุน 30 วัน จ่ายด้วยเงินจริง (PromptPay / บัตร) บนเว็บ · ได้ Fossil โบนัส ช่องคลังไดโนเพิ่ม คูลดาวน์สั้นลง โควตาซื้อเพิ่ม และยศใน Discord", 12.5, FontWeights.Normal, Soft));
            shelf.Children.Add(MemberShelf(mtj, memberMine, memberEnds));
        }
        else
            foreach (var it in pub.Where(i => shopCat == "all" || CatOf(i) == shopCat).OrderBy(i => KindRank(SStr(i, "grant"))))
                wrap2.Children.Add(ShopCard(it, owned, limits, fos, cpl));
        shelf.Children.Add(wrap2);
        g.Children.Add(Card(shelf));
        return g;
    }

    /// <summary>
    /// "mine" is kept only when it is a JSON string, otherwise it is null. "ends" becomes a
    /// dictionary only when it is an object, and entries that do not parse as Int64 are dropped.
    /// </summary>
    private static (string tokenValue, Dictionary<string, long> ends) MemberMine(JsonElement j)
    {
        string? my = j.TryGetProperty("mine", out var mj) && mj.ValueKind == JsonValueKind.String ? mj.GetString() : null;
        Dictionary<string, long>? ends = null;
        if (j.TryGetProperty("ends", out var ej) && ej.ValueKind == JsonValueKind.Object)
        {
            ends = new();
            foreach (var p in ej.EnumerateObject())
                if (p.Value.TryGetInt64(out long v)) ends[p.Name] = v;
        }
        return (my!, ends!);
    }

    private static FrameworkElement MemberShelf(JsonElement tiers, string? mine, Dictionary<string, long>? ends)
    {
        var row = new Grid();
        int n = 0;
        foreach (var td in tiers.EnumerateArray())
        {
            // Every tier after the first gets a fixed 24-pixel spacer column, and n advances past
            // it. Trace for two tiers: card 0 goes in column 0, the spacer is column 1, and card 1
            // goes in column 2.
            if (n > 0) { row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) }); n++; }
            bool big = TierBig.Contains(SStr(td, "key"));
            // tier ใน TierBig ได้คอลัมน์กว้างกว่าปกติ
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(big ? 1.2 : 1, GridUnitType.Star) });
            var card = MemberTierCard(td, mine, ends);
            Grid.SetColumn(card, n++); row.Children.Add(card);
        }
        // The grid is wrapped in a MemberRow with Tag "notheme" and a top margin of 10.
        return new MemberRow { Child = row, Tag = "notheme", Margin = new Thickness(0, 10, 0, 0) };
    }
}
