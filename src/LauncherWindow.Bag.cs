/*
 * Builds the inventory page as a new element tree each time it is drawn: on entry, on a tab
 * change, after a use, or when a background load redraws it. It reads the cached shop and revive
 * JSON and starts a background load while either is still null. Each positive item count becomes a
 * BagTile, whose button runs BagUse, which posts the use and redraws the page if it is still open.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolriVan;

public partial class LauncherWindow
{
    UIElement BagPage()
    {
        var p = new StackPanel();
        // Signed in means the key is exactly 48 lowercase hex characters; a null key is matched as
        // empty and fails, so only the sign-in prompt is shown.
        bool signedIn = System.Text.RegularExpressions.Regex.IsMatch(cfg.Key ?? "", "^[0-9a-f]{48}$");
        var card = Section("🎒", "กระเป๋า", null);
        if (!signedIn)
        {
            card.Children.Add(T("ต้องเข้าสู่ระบบด้วย Steam ก่อน", 14, FontWeights.SemiBold));
            p.Children.Add(Card(card));
            return p;
        }
        card.Children.Add(T("ของที่ยังไม่ได้ใช้ · กรอบรูป / สีชื่อ / การ์ดฆ่าที่ปลดล็อกแล้ว เปลี่ยนได้ที่หน้ากรอบรูป", 12.5, FontWeights.Normal, Soft));
        var toCosmetics = new Button { Content = "ไปหน้ากรอบรูป & สีชื่อ", Style = (Style)FindResource("Pill"), Height = 32,
                                     HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        toCosmetics.Click += (_, _) => OpenLooks();
        card.Children.Add(toCosmetics);
        // A message starting with a check mark is drawn in blue as a success, anything else in the
        // red error colour.
        if (shopMsg != "")
            card.Children.Add(T(shopMsg, 13, FontWeights.SemiBold,
                shopMsg.StartsWith("✓") ? Color.FromRgb(27, 91, 133) : Color.FromRgb(156, 53, 95)));
        p.Children.Add(Card(card));
        // Fire-and-forget loads; every redraw runs these checks again, so a load is started only
        // while its cached value is still null, and the shop load is held back while a message is
        // showing.
        if (shop is null && shopMsg == "") _ = LoadShop();
        if (revive is null) _ = LoadReviveQuiet();

        // Until the shop JSON arrives, only the loading card follows the header card.
        if (shop is not { } s) { p.Children.Add(Card(T("กำลังโหลด…", 14, FontWeights.SemiBold, Soft))); return p; }

        var bagCard = Section("🎒", "ในกระเป๋า", null);
        var tabs = new WrapPanel { Margin = new Thickness(0, 2, 0, 8) };
        foreach (var c in BagCats)
        {
            var b = new Button { Content = c, Style = (Style)FindResource(bagCat == c ? "PillPrimary" : "Pill"),
                                 Height = 32, Margin = new Thickness(0, 0, 6, 6) };
            string cat = c;
            // A tab click rebuilds the whole page, so tab styles and tiles follow the new bagCat.
            b.Click += (_, _) => { bagCat = cat; Page.Content = BagPage(); };
            tabs.Children.Add(b);
        }
        bagCard.Children.Add(tabs);

        var grid = new WrapPanel();
        var bag = s.GetProperty("bag");
        // The bag object maps item names to counts; an item whose count has dropped to 0 vanishes
        // on the next redraw.
        foreach (var kv in bag.EnumerateObject().Where(p => p.Value.GetInt32() > 0))
        {
            bool plant = PlantKinds.Contains(kv.Name);
            var known = BoostItems.TryGetValue(kv.Name, out var boost);
            // PlantKinds is checked first, so a name in both tables counts as a plant; names in
            // neither become the carcass kind, and this kind string is what the category filter
            // tests.
            string kind = plant ? "ต้นผลไม้" : known ? "Dino Boost" : "ซาก";
            if (!InBagCat(kind)) continue;
            string cost = known ? boost.Name : "ซาก " + kv.Name;
            string done = known ? boost.Done : "✓ วางซาก " + kv.Name + " แล้ว ดูตรงหน้าไดโนของคุณ";
            // Only boosts with a picture name use the items folder; everything else, plants
            // included, uses the lowercased name, e.g. item Rex loads /shop/cans/rex.png.
            var pic = WebPic(known && boost.Pic != "" ? $"/shop/items/{boost.Pic}.png" : $"/shop/cans/{kv.Name.ToLowerInvariant()}.png", 72);
            string n = kv.Name;
            grid.Children.Add(BagTile(pic, kind, $"{cost} ×{kv.Value.GetInt32()}",
                (plant ? "ปลูกในเกม" : known ? "ใช้ในเกม" : "วางในเกม", () => _ = BagUse(n, done)),
                true));
        }
        // The revive card tile needs revive loaded, a cards field and a count above zero.
        if (InBagCat("ใบชุบ") && revive is { } rv && rv.TryGetProperty("cards", out var cds) && cds.GetInt32() > 0)
        {
            var cardPic = new System.Windows.Controls.Image { Height = 72, Stretch = Stretch.Uniform };
            // A missing asset leaves the image empty instead of breaking the page.
            try { cardPic.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/ui/revive_card.png")); } catch { }
            grid.Children.Add(BagTile(cardPic, "ใบชุบ", $"ใบชุบไดโน ×{cds.GetInt32()}", ("ไปหน้าชุบ", () => OpenRevive()), true));
        }
        if (grid.Children.Count == 0)
            bagCard.Children.Add(T(bagCat == "ทั้งหมด" ? "กระเป๋าว่าง · ซื้อของได้ที่เมนูร้านค้า" : "ไม่มีของในหมวดนี้", 13, null, Soft));
        else bagCard.Children.Add(grid);

        var codeRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        codeRow.Children.Add(T("มีโค้ด?", 13, FontWeights.Bold));
        // Codes are forced to upper case and capped at 24 characters before RedeemFromBox reads
        // them.
        var codeBox = new TextBox { Width = 200, Height = 34, Margin = new Thickness(10, 0, 8, 0), CharacterCasing = System.Windows.Controls.CharacterCasing.Upper, MaxLength = 24, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var codeBtn = new Button { Content = "รับของ", Style = (Style)FindResource("PillPrimary") };
        codeBtn.Click += (_, _) => _ = RedeemFromBox(codeBox, codeBtn);
        codeRow.Children.Add(codeBox); codeRow.Children.Add(codeBtn);
        bagCard.Children.Add(codeRow);
        p.Children.Add(Card(bagCard));
        return p;
    }

    /// <summary>
    /// One 150-wide tile: picture centred in an 84-high frame, kind label, and the name trimmed
    /// with an ellipsis but shown whole in its tooltip.
    /// </summary>
    UIElement BagTile(UIElement picture, string kind, string name, (string, Action)? button, bool primary)
    {
        var stack = new StackPanel { Width = 150 };
        var frame = new Grid { Height = 84, Margin = new Thickness(0, 0, 0, 6) };
        if (picture is System.Windows.FrameworkElement fe) { fe.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; fe.VerticalAlignment = System.Windows.VerticalAlignment.Center; }
        frame.Children.Add(picture);
        stack.Children.Add(frame);
        stack.Children.Add(T(kind, 11, FontWeights.SemiBold, Soft));
        stack.Children.Add(new TextBlock
        {
            Text = name, FontSize = 14, FontWeight = FontWeights.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 8),
            Foreground = new SolidColorBrush(Color.FromRgb(0x24, 0x34, 0x5A)), ToolTip = name,
        });
        if (button is (string label, Action act))
        {
            var b = new Button { Content = label, Style = (Style)FindResource(primary ? "PillPrimary" : "Pill"),
                                 Height = 32, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
            // Disabling first stops a second click from sending the use twice; the button stays
            // disabled until a redraw builds a new tile.
            b.Click += (_, _) => { b.IsEnabled = false; act(); };
            stack.Children.Add(b);
        }
        return new Border
        {
            Child = stack, CornerRadius = new CornerRadius(16), Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 10, 10),
            Background = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xF3, 0xD2, 0xE4)), BorderThickness = new Thickness(1.5),
        };
    }

    /// <summary>
    /// Plants and boosts also go through the carcass endpoint, with the item name as kind; the
    /// redraw is skipped if the user has moved to another page, so that page is not replaced.
    /// </summary>
    async Task BagUse(string kind, string done)
    {
        await ShopPost("/api/carcass/use", "&kind=" + kind, done);
        if (current == "bag") Page.Content = BagPage();
    }

    /// <summary>
    /// Failures are swallowed and leave the previous revive value in place. Only a success
    /// redraws the page, so a failure does not start the load again at once.
    /// </summary>
    async Task LoadReviveQuiet()
    {
        try
        {
            // The 8-second timeout throws on expiry and is swallowed by the catch below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var r = await http.GetAsync(ReviveUrl());
            if (!r.IsSuccessStatusCode) return;
            // Clone keeps the stored element usable apart from the parsed document.
            revive = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.Clone();
        }
        catch { return; }
        if (current == "bag") Page.Content = BagPage();
    }
}
