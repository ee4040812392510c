/*
 * Builds the WPF cards for the launcher's shop. The first card is a membership-tier card made from
 * a JSON tier record. The second is an item card with buy buttons. A headless routine also renders
 * the membership shop to a PNG. MemberTierCard reads tier fields through SStr and I, takes colours
 * from TierLook, and docks a pinned bottom area under a filling upper area. RunMemberShot fetches
 * tier JSON, falls back to an embedded sample, passes it to BuildMemberShop, and captures the
 * result on a dispatcher timer. ShopCard picks a preview by the grant's prefix and wires buy
 * buttons that confirm, disable themselves, then post through ShopPost.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Text.Json;
using System.Net.Http;
using Brushes = System.Windows.Media.Brushes;

namespace SolriVan
{
    public partial class LauncherWindow : Window
    {
        /// <summary>
        /// mine is the key of the tier currently in use, and ends maps tier keys to expiry times in
        /// Unix milliseconds. An unknown key falls back to the "crystal" look, so TierLook must
        /// contain that entry or the indexer throws KeyNotFoundException.
        /// </summary>
        private static FrameworkElement MemberTierCard(JsonElement t, string mine = null, Dictionary<string, long> ends = null)
        {
            // Wa gives a white brush with alpha a. For example, Wa(26) is about 10% opaque (26/255
            // ≈ 0.10), and Wa(238) is nearly solid.
            Brush Wa(byte a) => new SolidColorBrush(Color.FromArgb(a, 255, 255, 255));
            TextBlock Tx(string dc, double size, FontWeight @do, Brush fg) => new TextBlock { Text = dc, FontSize = size, FontWeight = @do, Foreground = fg, TextWrapping = TextWrapping.Wrap };
            // U, the upper-cased tier name, is reused for the outline label, the call-to-action
            // text and the large title.
            string key = SStr(t, "key"), name = SStr(t, "name"), U = name.ToUpperInvariant();
            var look = TierLook.TryGetValue(key, out var L) ? L : TierLook["crystal"];
            bool big = TierBig.Contains(key);
            var white = Brushes.White;
            // The bottom area is docked before upper is added as the last child, which is the one
            // that fills. Reversing that order would make the bottom area the filling child.
            var body = new DockPanel { LastChildFill = true };

            // bottom = สิทธิ์ + ราคา + ปุ่ม (pinned, never covered by an over-tall image)
            var bottom = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            // endMs stays 0 when there is no ends map or no entry for this key. Any positive value
            // is treated as owning the tier.
            long endMs = ends != null && ends.TryGetValue(key, out var em) ? em : 0;
            if (endMs > 0)
            {
                string exp;
                // Converts the expiry to the "SE Asia Standard Time" zone and formats it with
                // th-TH, whose default calendar is Thai Buddhist, so the year shows 543 higher. If
                // the zone lookup or conversion throws, the catch formats machine-local time in
                // the current culture instead.
                try { var d = DateTimeOffset.FromUnixTimeMilliseconds(endMs); exp = TimeZoneInfo.ConvertTime(d, TimeZoneInfo.FindSystemTimeZoneById("SE Asia Standard Time")).ToString("d MMM yyyy HH:mm", new System.Globalization.CultureInfo("th-TH")); } catch { exp = DateTimeOffset.FromUnixTimeMilliseconds(endMs).ToLocalTime().ToString("d MMM yyyy HH:mm"); }
                // The status pill shows one label when mine equals this key (the tier in use) and
                // another when the tier is merely owned, followed by the expiry.
                bottom.Children.Add(new Border { Background = Wa(26), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 0, 12), Child = Tx((mine == key ? "✓ ใช้งานอยู่" : "มีอยู่") + " · ถึง " + exp, 13, FontWeights.SemiBold, look.AccentBrush()) });
            }
            // The call-to-action wording switches to a renewal phrase when endMs > 0 and to a
            // select phrase otherwise.
            var cta = Tx((endMs > 0 ? "ต่ออายุ" : "เลือก") + " " + U, 14.5, FontWeights.Bold, white);
            cta.HorizontalAlignment = HorizontalAlignment.Center; cta.TextAlignment = TextAlignment.Center; // center text inside
            var btn = new Border { Child = cta, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(2),
                Padding = new Thickness(8, 11, 8, 11), BorderBrush = new SolidColorBrush(look.ring), Background = new SolidColorBrush(look.ring),
                Cursor = Cursors.Hand, ToolTip = "ซื้อบนเว็บ (PromptPay / บัตร)" };
            // Hover assigns one lightened brush to both background and border so the fill and edge
            // stay the same colour. MouseLeave restores the ring colour.
            btn.MouseEnter += (s, e) => btn.Background = btn.BorderBrush = new SolidColorBrush(Lighten(look.ring));
            btn.MouseLeave += (s, e) => btn.Background = btn.BorderBrush = new SolidColorBrush(look.ring);
            // Clicking does not buy inside the launcher. Launch opens the web shop's member
            // category.
            btn.MouseLeftButtonUp += (s, e) => Launch("https://game-portal.example/shop?cat=member");
            // Pill wraps content in a translucent, rounded, centred border. It is shared by the
            // fossil banner and the info button.
            Border Pill(UIElement el) => new Border { Background = Wa(26), CornerRadius = new CornerRadius(20), Padding = new Thickness(12, 5, 12, 5), HorizontalAlignment = HorizontalAlignment.Center, Child = el };
            bottom.Children.Add(btn);
            DockPanel.SetDock(bottom, Dock.Bottom);
            body.Children.Add(bottom);

            // upper = บริบท (ป้าย · รูป · ภาษีฟอสซิล · รายละเอียด · ราคาโชว์)
            var upper = new StackPanel();
            // The badge is docked right before the outlined name label is added, so the label
            // takes the remaining space on the left.
            var bl = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            if (look.badge != null)
            {
                var badge = new Border { Background = new SolidColorBrush(look.ring), CornerRadius = new CornerRadius(20), Padding = new Thickness(11, 3, 11, 4), VerticalAlignment = VerticalAlignment.Top, Child = Tx(look.badge, 12, FontWeights.Bold, white) };
                DockPanel.SetDock(badge, Dock.Right); bl.Children.Add(badge);
            }
            bl.Children.Add(new Border { BorderBrush = look.AccentBrush(), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(20), Padding = new Thickness(11, 2, 11, 3),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Child = Tx(U, 12, FontWeights.Bold, look.AccentBrush()) });
            upper.Children.Add(bl);

            // Every card of one size uses the same image height: 164 for big tiers and 132 for the
            // others.
            double tile = big ? 164 : 132; // uniform char tile, bigger for big cards
            var img = WebPic("/shop/member/" + key + ".png", tile); img.HorizontalAlignment = HorizontalAlignment.Center;
            // Width NaN means Auto in WPF, so only the fixed height constrains the picture and its
            // width follows the image's aspect ratio.
            img.Width = double.NaN; img.Height = tile;
            // ไม่บังคับตายตัว (เอนได้ ยืดได้) พร้อมเงาให้ลอยดูแพง
            img.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = 0.45 };
            upper.Children.Add(img);
            var alt = new StackPanel { Orientation = Orientation.Horizontal };
            var vlt = WebPic("/currency/fossil.png", 20);
            vlt.VerticalAlignment = VerticalAlignment.Center;
            alt.Children.Add(vlt);
            // The N0 format adds group separators, so a fossil value of 12000 shows as "+12,000 "
            // under a culture that uses commas.
            alt.Children.Add(new TextBlock { Text = $" +{I(t,"fossil"):N0} ", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = white, VerticalAlignment = VerticalAlignment.Center });
            alt.Children.Add(new TextBlock { Text = "FOSSIL", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = white, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center });
            var banner = Pill(alt);
            banner.Margin = new Thickness(0, 14, 0, 0);
            upper.Children.Add(banner);
            // The tooltip text lists the dailyPlus and sharedPlus quota increases and the tier
            // name.
            string tip = $"• โควตาซื้อด้วย Fossil ต่อวัน +{I(t,"dailyPlus")}\n• โควตารวมต่อวัน +{I(t,"sharedPlus")}\n• ยศ {name} ใน Discord (หมดอายุพร้อมแพ็ก)";
            var infoBtn = Pill(Tx("ⓘ ดูสิทธิ์เพิ่ม", 13, FontWeights.Bold, white));
            infoBtn.Margin = new Thickness(0, 8, 0, 0);
            infoBtn.Cursor = Cursors.Help;
            infoBtn.ToolTip = tip;
            // A zero initial delay makes the perks tooltip appear as soon as the pointer enters
            // the pill.
            ToolTipService.SetInitialShowDelay(infoBtn, 0);
            upper.Children.Add(infoBtn);
            upper.Children.Add(new TextBlock { Text = U, FontSize = (big ? 28 : 24), FontWeight = FontWeights.Bold, Foreground = look.AccentBrush(), Margin = new Thickness(0, 16, 0, 2), TextWrapping = TextWrapping.Wrap });
            upper.Children.Add(Tx(look.desc, 13, FontWeights.Normal, Wa(166)));
            var price = new TextBlock { TextWrapping = TextWrapping.Wrap };
            // The price run is larger on big tiers (32 versus 28), and a smaller, dimmer run
            // follows for the period.
            price.Inlines.Add(new System.Windows.Documents.Run($"฿{I(t,"baht"):N0}") { FontSize = big ? 32 : 28, FontWeight = FontWeights.Bold, Foreground = white });
            price.Inlines.Add(new System.Windows.Documents.Run("  / 30 วัน") { FontSize = 13, Foreground = Wa(153) });
            upper.Children.Add(new Border { BorderBrush = Wa(26), BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(0, 12, 0, 0), Child = price });
            // Each row is a tuple of label, value and an optional sub-label. The slots row always
            // comes first.
            var rows = new List<(string, string, string)> { ("ช่องเก็บไดโน", I(t, "slots") + " ช่อง", null) };
            // The revive rows are added only when ReviveFree has the key. ReviveAgain is then
            // indexed directly, so it must contain the same key or this throws.
            if (ReviveFree.TryGetValue(key, out int rv)) { rows.Add(("ใบชุบไดโนฟรี", $"{rv} ใบ / เดือน", null)); rows.Add(("รอชุบซ้ำ", ReviveAgain[key], null)); }
            rows.Add(("คูลดาวน์", I(t, "cdMin") + " นาที", "สกิน / ฝาก / วาป"));
            // The top-up bonus row appears only when TopupBonus holds a value above zero for the
            // key.
            if (TopupBonus.TryGetValue(key, out int pb) && pb > 0) rows.Add(("โบนัสเติม Coupon", "+" + pb + "%", null));
            var feats = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            foreach (var row in rows)
            {
                // The grid uses three columns: an auto check mark, a star-sized label and an auto
                // value. Values sit at the right edge while long labels wrap in the middle.
                var g = new Grid { Margin = new Thickness(0, 0, 0, 9) };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var chk = Tx("✓", 15, FontWeights.Bold, look.AccentBrush()); chk.Margin = new Thickness(0, 0, 8, 0);
                FrameworkElement nm = Tx(row.Item1, 15, FontWeights.Normal, Wa(238));
                // A row with a sub-label swaps its plain label for a stack of label plus small
                // sub-text and attaches an explanatory tooltip.
                if (row.Item3 != null) nm = new StackPanel { ToolTip = "คูลดาวน์เปลี่ยนสกิน / ฝาก-เรียกไดโน / วาปหาเพื่อน", Children = { nm, Tx(row.Item3, 11.5, FontWeights.Normal, Wa(140)) } };
                var val = new TextBlock { Text = row.Item2, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = white, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
                Grid.SetColumn(nm, 1); Grid.SetColumn(val, 2);
                g.Children.Add(chk); g.Children.Add(nm); g.Children.Add(val);
                feats.Children.Add(g);
            }
            upper.Children.Add(feats);

            body.Children.Add(upper);

            // floating card — big cards stretch, the rest are centered with a margin
            var glow = new RadialGradientBrush { Center = new Point(0.5, 0), GradientOrigin = new Point(0.5, 0), RadiusX = 1.2, RadiusY = 0.7 };
            // The radial glow starts at the ring colour at alpha 85 from the top-centre origin and
            // blends into CardNavy by offset 0.6.
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(85, look.ring.R, look.ring.G, look.ring.B), 0));
            glow.GradientStops.Add(new GradientStop(CardNavy, 0.6));
            // Big cards stretch to the full height with no margin. Other cards are vertically
            // centred with 28 units above and below.
            var card = new Border { CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(2),
                BorderBrush = new SolidColorBrush(look.ring),
                Background = new SolidColorBrush(CardNavy),
                Padding = big ? new Thickness(24, 30, 24, 26) : new Thickness(20, 22, 20, 20),
                VerticalAlignment = big ? VerticalAlignment.Stretch : VerticalAlignment.Center,
                Margin = big ? new Thickness(0) : new Thickness(0, 28, 0, 28),
                Effect = new DropShadowEffect { BlurRadius = big ? 18 : 18, ShadowDepth = 4, Opacity = big ? 0.3 : 0.3 } };
            var grid = new Grid();
            // Negative margins equal to the card padding let the glow layer cover the whole
            // interior, padding included. It is added before body so it draws behind the content,
            // and its radius of 16 fits inside the card's 18 corner and 2-unit border.
            grid.Children.Add(new Border { CornerRadius = new CornerRadius(16), Background = glow, Margin = new Thickness(-card.Padding.Left, -card.Padding.Top, -card.Padding.Right, -card.Padding.Bottom) });
            card.Child = grid;
            grid.Children.Add(body);
            return card;
        }
        /// <summary>
        /// Adds 24 to each channel and caps it at 255. For example, (250, 100, 0) becomes (255,
        /// 124, 24).
        /// </summary>
        private static Color Lighten(Color c) => Color.FromRgb((byte)Math.Min(255, c.R + 24), (byte)Math.Min(255, c.G + 24), (byte)Math.Min(255, c.B + 24));

        /// <summary>
        /// png is the output path, and width is passed through to BuildMemberShop. The method
        /// returns before anything is written because capture happens on a DispatcherTimer, so the
        /// caller needs a running WPF dispatcher.
        /// </summary>
        public static void RunMemberShot(string png, int? width)
        {
            string json; string src = "live";
            try {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                // The async request is started on the thread pool and blocked on there, so its
                // continuation does not need the calling thread's synchronisation context. The
                // client gives up after 10 seconds.
                json = System.Threading.Tasks.Task.Run(() => http.GetStringAsync("https://game-portal.example/api/web/member")).GetAwaiter().GetResult();
            } catch {
                // Any failure, including a timeout, switches to an embedded four-tier sample and
                // sets src to "sample". The first log line records which source was used.
                json = "{\"tiers\":[{\"key\":\"crystal\",\"name\":\"Crystal\",\"baht\":99,\"fossil\":1000,\"slots\":6,\"cdMin\":20,\"dailyPlus\":1,\"sharedPlus\":1},{\"key\":\"aurora\",\"name\":\"Aurora\",\"baht\":199,\"fossil\":2500,\"slots\":8,\"cdMin\":15,\"dailyPlus\":2,\"sharedPlus\":2},{\"key\":\"eternal\",\"name\":\"Eternal\",\"baht\":349,\"fossil\":5000,\"slots\":10,\"cdMin\":10,\"dailyPlus\":3,\"sharedPlus\":3},{\"key\":\"radiant\",\"name\":\"Radiant\",\"baht\":599,\"fossil\":12000,\"slots\":15,\"cdMin\":5,\"dailyPlus\":5,\"sharedPlus\":5}]}"; src = "sample"; }
            // A parse error or a missing "tiers" property is not caught here and escapes the
            // method. Clone makes tiers independent of the parsed document.
            JsonElement raw = JsonDocument.Parse(json).RootElement;
            var tiers = raw.GetProperty("tiers").Clone();
            // The output folder is created if absent. stem is the PNG path without its extension
            // and is used to name the companion .log file.
            var outDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(png)); System.IO.Directory.CreateDirectory(outDir);
            var stem = System.IO.Path.Combine(outDir, System.IO.Path.GetFileNameWithoutExtension(png));
            var log = new System.Text.StringBuilder("source " + src + "\n");
            var shot = BuildMemberShop(tiers, width, log, 1100);
            var started = DateTime.UtcNow;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            timer.Tick += (s, e) => {
                // Ticks arrive every 250 ms but return early until 2.5 s have passed, giving
                // layout and images time to settle. Stopping the timer first ensures the capture
                // runs only once.
                if ((DateTime.UtcNow - started).TotalMilliseconds < 2500) return;
                timer.Stop();
                // Renders the window at its laid-out pixel size and 96 DPI and saves it as PNG,
                // then appends "OK w=" with the width to the log. Any exception during capture or
                // saving writes the log with "FAIL:" and the message instead.
                try { var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap((int)shot.ActualWidth, (int)shot.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32); bmp.Render(shot); var enc = new System.Windows.Media.Imaging.PngBitmapEncoder(); enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp)); using var fs = System.IO.File.Create(png); enc.Save(fs); log.Append("OK w=" + shot.ActualWidth); System.IO.File.WriteAllText(stem + ".log", log.ToString(), System.Text.UTF8Encoding.UTF8); } catch (Exception x) { System.IO.File.WriteAllText(stem + ".log", log.ToString() + "FAIL: " + x.Message, System.Text.UTF8Encoding.UTF8); }
                // The window is closed after either outcome.
                shot.Close();
            };
            timer.Start();
        }

        /// <summary>
        /// owned holds the grant strings the player already has. limits maps item ids to today's
        /// purchase counts. fossil and coupon are the current balances used to enable buttons.
        /// </summary>
        private FrameworkElement ShopCard(JsonElement it, HashSet<string> owned, JsonElement limits, long fossil, long coupon)
        {
            string id = SStr(it, "id");
            string name = SStr(it, "name"), grant = SStr(it, "grant"), cur = SStr(it, "currency"), img = SStr(it, "image");
            // price defaults to 0 when absent. priceCouple, when present, is a second price paid
            // through the coupon path.
            long price = it.TryGetProperty("price", out var pp) ? pp.GetInt64() : 0; long? couple = it.TryGetProperty("priceCouple", out var pc) ? pc.GetInt64() : null;
            var daily = it.TryGetProperty("dailyLimit", out var dl) ? (int?)dl.GetInt32() : null; bool ltd = it.TryGetProperty("limited", out var lm) && lm.GetBoolean();
            bool has = owned.Contains(grant);
            // sold is 0 for items with no entry in limits.
            int sold = limits.TryGetProperty(id, out var sd) ? sd.GetInt32() : 0;
            // Split keeps only the second segment, so a grant with two colons such as a:b:c yields
            // b.
            string sub = grant.Contains(':') ? grant.Split(':')[1] : ""; // color:Amber -> Amber
            var cs = new StackPanel();
            var inner = new Grid { Height = 96, Margin = new Thickness(0, 0, 0, 8) };
            // The preview background is dark navy when the item has an image and translucent white
            // when it does not.
            inner.Children.Add(new Border { CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(img != "" ? Color.FromRgb(20, 26, 46) : Color.FromArgb(153, 255, 255, 255)) });
            FrameworkElement vis;
            // The player's name is used for the preview; a null or empty name falls back to
            // "Unicorn".
            string disp = state.Name is { Length: >0 } dn ? dn : "Unicorn";
            // The preview visual is chosen by grant prefix, in the order written. Carcass and slot
            // items use their web image only when one is given. frame, color and kill each pass
            // sub into a different Look field, and kill falls back to the gift emoji when KillBand
            // returns null.
            if (grant.StartsWith("revive:")) { var rc = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/ui/revive_card.png")) }; rc.Height = 88; rc.Stretch = System.Windows.Media.Stretch.Uniform; vis = rc; }
            else if ((grant.StartsWith("carcass:") || grant.StartsWith("slot:")) && img != "") vis = WebPic(img.Replace(".webp", ".png"), 88);
            else if (grant.StartsWith("frame:")) vis = LookFace(disp, MyDcAvatar(), new Look(sub, "", false, ""), 64);
            else if (grant.StartsWith("color:")) vis = NameText(disp, new Look("", sub, false, ""), 20);
            else if (grant.StartsWith("kill:")) { var kb = KillBand(new Look("", "", false, sub)); vis = kb ?? new TextBlock { Text = "🎁", FontSize = 40, FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji") }; }
            else vis = new TextBlock { Text = "🎁", FontSize = 40, FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji") };
            vis.HorizontalAlignment = HorizontalAlignment.Center; vis.VerticalAlignment = VerticalAlignment.Center;
            inner.Children.Add(vis);
            cs.Children.Add(inner);
            cs.Children.Add(new TextBlock { Text = name, FontSize = 15, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = new SolidColorBrush(Color.FromRgb(36, 52, 90)) });
            // The remaining-quota line appears only for items with both a coupon price and a daily
            // limit. It is clamped at zero, so daily 5 with sold 7 shows 0.
            if (ltd) cs.Children.Add(T("LIMITED · ไม่วางขาย", 12, FontWeights.Bold, Color.FromRgb(156, 53, 95)));
            else if (couple != null && daily != null) cs.Children.Add(T($"Fossil จำกัด {daily} ชิ้น/วัน · เหลือ {Math.Max(0, daily.Value - sold)}", 12, null, Soft));
            // Owned items get an extra line, a thicker blue border, and no buy buttons.
            if (has) cs.Children.Add(T("✓ มีแล้ว · ใส่ได้ที่หน้าโปรไฟล์", 12, FontWeights.Bold, Color.FromRgb(27, 91, 133)));
            // ปุ่มราคา: ยืนยันก่อนซื้อ · pay = "couple" เมื่อจ่ายด้วยราคา Coupon
            UIElement BuyBtn(string cur, long amount, bool enabled, string? pay)
            {
                // FindResource throws if the "PillPrimary" style is not found in scope.
                var b = new Button { Content = Price(cur, amount), Style = (Style)FindResource("PillPrimary"), IsEnabled = enabled, Height = 36, Margin = new Thickness(2, 0, 2, 0) };
                b.Click += async (_, _) =>
                {
                    // The confirmation note depends on the grant kind: carcass, slot, or anything
                    // else.
                    string note = grant.StartsWith("carcass:")
                        ? "ของจะเข้าช่องเก็บของ กดใช้ได้ตอนอยู่ในเกม"
                        : grant.StartsWith("slot:")
                            ? "ช่องเก็บไดโนเพิ่ม 1 ช่อง ถาวร"
                            : "หักจากยอดของคุณ แล้วได้ของทันที";
                    // Declining the dialog returns without disabling the button or posting
                    // anything.
                    if (!Confirm.Ask(this, "ซื้อ \"" + name + "\"?", note + "\nซื้อแล้วไม่คืน · กดยอมรับ = ยอมรับข้อตกลงการใช้งาน (game-terms.example/terms)", "ยอมรับข้อตกลงและซื้อ", false, "🛍\uFE0F"))
                        return;
                    // Disabled before the await so a second click cannot buy twice; the shop
                    // reload rebuilds the card.
                    b.IsEnabled = false;
                    // The id is URL-escaped, and pay is appended only for the coupon route.
                    // Carcass purchases get their own success message.
                    await ShopPost("/api/shop/buy", "&id=" + Uri.EscapeDataString(id) + (pay != null ? "&pay=" + pay : ""),
                        grant.StartsWith("carcass:") ? "✓ ซื้อ " + name + " แล้ว อยู่ในช่องเก็บของ" : "✓ ได้ " + name + " แล้ว");
                };
                return b;
            }
            // A one-row UniformGrid splits the width equally, whether it holds one button or two.
            var btns = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Margin = new Thickness(0, 8, 0, 0) };
            // Limited and already-owned items get no buttons at all.
            if (!ltd && !has) {
                // The fossil button needs both remaining quota and enough fossil. For example,
                // daily 3 with sold 3 disables it whatever the balance. The coupon button only
                // checks coupon against the coupon price.
                if (couple != null) { bool canF = daily == null || sold < daily; btns.Children.Add(BuyBtn("fossil", price, canF && fossil >= price, null)); btns.Children.Add(BuyBtn("couple", couple.Value, coupon >= couple, "couple")); }
                else btns.Children.Add(BuyBtn(cur, price, (cur == "fossil" ? fossil : coupon) >= price, null));
                cs.Children.Add(btns);
            }
            return new Border { Width = 210, Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(12), CornerRadius = new CornerRadius(16), Child = cs,
                Background = new SolidColorBrush(Color.FromArgb(216, 255, 255, 255)), BorderThickness = new Thickness(has ? 2 : 1.5), BorderBrush = new SolidColorBrush(has ? Color.FromRgb(143, 208, 245) : Color.FromRgb(220, 230, 242)) };
        }

        /// <summary>
        /// Returns the avatar from myDc when it is present and a JSON string. It returns an empty
        /// string when myDc is null, the property is missing, or it holds another kind of value.
        /// </summary>
        private string MyDcAvatar() => myDc != null && myDc.Value.TryGetProperty("avatar", out var va) && va.ValueKind == JsonValueKind.String ? va.GetString() ?? "" : "";
    }
}
