/*
 * Builds the launcher's page contents as fresh WPF element trees, one method per page, each
 * returning a UIElement for Page.Content. Every builder reads the shared window state (info from
 * the public server status, myDc, state, storage, onlineList, storageMsg, cfg) once, at build
 * time. A page therefore shows a snapshot, and changes appear only when it is built again, either
 * through Show(current) or by assigning Page.Content directly. Styling comes from the class's
 * helpers such as T, Card, Section, Tile and TagPill. The storage and online pages start their own
 * loads and timers when their data is missing. PageNames maps each page key to the title and
 * subtitle shown above it.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NAudio.Wave;

namespace SolriVan;

/// <summary>หน้าหลักของ Launcher: หน้าแรก/เซิร์ฟ/ข่าว/ชุมชน/Prime/วิธีใช้/คลัง/ตั้งค่า/ออนไลน์.</summary>
public partial class LauncherWindow
{
    /// <summary>ชื่อหน้า → หัวข้อ + คำอธิบายบนแถบด้านบน.</summary>
    private sealed class PageTitles : Dictionary<string, (string Title, string Sub)>
    {
        // An unnamed fallback tuple would make the extension GetValueOrDefault return an unnamed
        // tuple, so this instance method keeps Title and Sub on the result.
        public (string Title, string Sub) GetValueOrDefault(string key, (string Title, string Sub) fallback) =>
            TryGetValue(key, out var t) ? t : fallback;
    }

    /// <summary>
    /// The keys are the page ids used across the class; HelpPage indexes this directly, so any menu
    /// key it lists must exist here or the indexer throws KeyNotFoundException.
    /// </summary>
    private static readonly PageTitles PageNames = new()
    {
        ["home"] = ("หน้าแรก", "ข่าวล่าสุด สถานะเซิร์ฟ และทางลัด"),
        ["server"] = ("เซิร์ฟเวอร์", "สถานะสด ใครออนไลน์ และโควตาสายพันธุ์"),
        ["news"] = ("ข่าวสาร", "อัปเดตและประกาศจากเซิร์ฟ"),
        ["community"] = ("ชุมชน", "Discord เว็บ และเพื่อนเล่น"),
        ["prime"] = ("Prime", "เงื่อนไข Prime ของไดโนตัวที่เล่นอยู่"),
        ["help"] = ("วิธีใช้", "ปุ่มลัดและเมนูต่าง ๆ"),
        ["settings"] = ("ตั้งค่า", "เสียงพูดคุย การแจ้งเตือน บัญชี"),
        ["storage"] = ("คลังไดโน", "ฝาก สลับ ทิ้ง และชุบไดโน"),
        ["online"] = ("ผู้เล่นออนไลน์", "ใครอยู่ในเซิร์ฟตอนนี้"),
        ["hud"] = ("ปรับ UI ในเกม", "ตำแหน่ง รูปแบบ และขนาด HUD"),
        ["shop"] = ("ร้านค้า", "ของในเกม กรอบรูป และสมาชิก"),
        ["skin"] = ("สกิน", "เปลี่ยนสีไดโน ทุกคนในเกมเห็น"),
        ["map"] = ("แผนที่", "แผนที่สด ตำแหน่งคุณและปาร์ตี้"),
        ["looks"] = ("กรอบรูป & สีชื่อ", "กรอบรูป สีชื่อ และการ์ดฆ่า"),
        ["stats"] = ("อันดับผู้เล่น", "นักล่า รอดนานสุด เล่นนานสุด"),
        ["roles"] = ("จัดการยศ", "ตั้งยศผู้เล่น"),
        ["sound"] = ("บอร์ดเสียงประกาศ", "ส่งประกาศถึงทุกคนในเกม"),
        ["bag"] = ("กระเป๋า", "ของที่ซื้อไว้และโค้ดแลกของ"),
        ["friends"] = ("เพื่อน", "รหัสเพื่อน คำขอ และ Trade"),
        ["profile"] = ("โปรไฟล์", "Discord กรอบรูป และสีชื่อ"),
    };

    // ===================== หน้าแรก =====================

    private UIElement HomePage()
    {
        // Cards are stacked top to bottom: greeting, status tiles, shortcuts, news.
        var page = new StackPanel();

        // ทักทาย + ปุ่มเริ่มเกม
        var hero = new DockPanel();
        // A missing picture leaves the greeting alone in the card.
        try
        {
            var pic = Img("header", 200, 124, 16);
            pic.Margin = new Thickness(0, 0, 16, 0);
            // Docked left, so the greeting panel added after it, as the DockPanel's last child,
            // fills the remaining width.
            DockPanel.SetDock(pic, Dock.Left);
            hero.Children.Add(pic);
        }
        catch { }
        var hi = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The Discord name shows once the role lookup has loaded it.
        string who = myDc is JsonElement dc && dc.TryGetProperty("name", out var dn) ? dn.GetString() ?? "" : "";
        // An empty name, whether myDc is missing, has no "name" or holds null, selects the generic
        // welcome line.
        hi.Children.Add(T(who != "" ? "สวัสดี " + who + " 👋" : "ยินดีต้อนรับ 👋", 22, FontWeights.Bold, Pink));
        // Three states: info still null shows the checking text; Online shows the count, falling
        // back to "0"; otherwise the server is reported closed.
        hi.Children.Add(T(info is null ? "กำลังเช็กสถานะเซิร์ฟ…"
            : Online ? "เซิร์ฟเปิดอยู่ · ออนไลน์ " + S("online", "0") + " คน" : "เซิร์ฟปิดอยู่ตอนนี้", 13, FontWeights.SemiBold, Soft));
        // PlayTemplate supplies the whole look, so the button carries no Content of its own.
        var play = new Button
        {
            Template = PlayTemplate(), Width = 210, Height = 78, Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0),
        };
        // Starts the game through Steam.
        play.Click += (_, _) => Launch("steam://rungameid/376210");
        hi.Children.Add(play);
        hero.Children.Add(hi);
        page.Children.Add(Card(hero));

        // The same tiles open the server page, so both pages stay in step.
        page.Children.Add(StatusTiles());

        var go = Section("✨", "ทางลัด");
        // Three columns with six tiles gives two rows; each AddFeatTile call pairs a label with
        // the page key it opens.
        var feats = new UniformGrid { Columns = 3 };
        AddFeatTile(feats, "🗺  แผนที่สด", "map");
        AddFeatTile(feats, "🎨  เปลี่ยนสกิน", "skin");
        AddFeatTile(feats, "📦  คลังไดโน", "storage");
        AddFeatTile(feats, "✦  เช็ก Prime", "prime");
        AddFeatTile(feats, "🛍️  ร้านค้า", "shop");
        AddFeatTile(feats, "👥  ใครออนไลน์", "online");
        go.Children.Add(feats);
        page.Children.Add(Card(go));

        var news = Section("📰", "ข่าวล่าสุด", "ดูทั้งหมด", "news");
        // Only the first three items are used, and Math.Min keeps a shorter list from being
        // over-read; an empty list leaves just the section header.
        var items = NewsItems();
        // Only the newest row starts expanded.
        for (int i = 0; i < Math.Min(3, items.Count); i++)
            news.Children.Add(NewsRow(items[i].Date, items[i].Title, items[i].New, items[i].Body, i == 0));
        page.Children.Add(Card(news));
        return page;
    }

    /// <summary>การ์ดสถานะ + จำนวนคน จาก /api/public.</summary>
    private UIElement StatusTiles()
    {
        // A WrapPanel lets the tiles drop onto a new line when the window is narrow.
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        // Pink accent while online, the soft tone otherwise; "…" stands in while info has not
        // loaded.
        row.Children.Add(Tile("🦖", Color.FromRgb(255, 236, 245), Online ? Pink : Soft, "สถานะเซิร์ฟ",
            info is null ? "…" : Online ? "ออนไลน์" : "ปิดอยู่"));
        // Without a max the tile shows the count alone.
        bool hasMax = info is JsonElement i && i.TryGetProperty("max", out _);
        // Example: online 12 with max 40 reads "12 / 40"; with no "max" it reads "12", and with no
        // "online" value the count shows "–".
        row.Children.Add(Tile("👥", Color.FromRgb(234, 244, 255), Color.FromRgb(59, 130, 246), "ผู้เล่นตอนนี้",
            S("online", "–") + (hasMax ? " / " + S("max", "") : "")));
        return row;
    }

    // ===================== เซิร์ฟเวอร์ =====================

    private UIElement ServerPage()
    {
        // Reuses StatusTiles, then adds the online list card and the species quota card.
        var page = new StackPanel();
        page.Children.Add(StatusTiles());
        page.Children.Add(OnlineCard());
        page.Children.Add(Card(QuotaSection()));
        return page;
    }

    // ===================== ข่าว =====================

    private UIElement NewsPage()
    {
        // Lists every news item, unlike the home page, which stops at three.
        var st = Section("📰", "ข่าวและอัปเดต");
        var items = NewsItems();
        for (int i = 0; i < items.Count; i++)
        {
            // Deconstructs in the tuple's order: date, title, new flag, body.
            var (date, title, isNew, body) = items[i];
            var item = new StackPanel { Margin = new Thickness(0, 6, 0, 10) };
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            // The NEW pill appears only for items flagged new, placed before the date.
            if (isNew)
            {
                var tag = TagPill("NEW");
                tag.Margin = new Thickness(0, 0, 8, 0);
                head.Children.Add(tag);
            }
            head.Children.Add(T(date, 12, FontWeights.Normal, Soft));
            item.Children.Add(head);
            item.Children.Add(T(title, 15, FontWeights.Bold));
            // An item with an empty body gets neither a details panel nor a toggle link.
            if (body != "")
            {
                var details = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
                // Dropping "\r" first lets CRLF bodies split cleanly on "\n"; each line becomes
                // its own TextBlock, and blank lines keep their spacing as empty blocks.
                foreach (var ln in body.Replace("\r", "").Split('\n'))
                    details.Children.Add(T(ln, 13, FontWeights.Normal, Soft));
                // Starts empty; the text is left to SetNewsOpen, which receives the link together
                // with its details panel.
                var link = T("", 12, FontWeights.SemiBold, Pink);
                link.Cursor = Cursors.Hand;
                link.Margin = new Thickness(0, 3, 0, 0);
                // Same key as NewsRow, so home and this page share what the user opened. With no
                // stored choice only the newest item starts open.
                string key = date + "|" + title;
                SetNewsOpen(details, link, newsOpen.TryGetValue(key, out var open) ? open : i == 0);
                // Each handler captures its own details, link and key, so a click toggles only
                // that item.
                link.MouseLeftButtonUp += (_, e) => ToggleNews(details, link, key, e);
                item.Children.Add(details);
                item.Children.Add(link);
            }
            st.Children.Add(item);
        }
        return Card(st);
    }

    // ===================== ชุมชน =====================

    private UIElement CommunityPage()
    {
        // Holds the Discord card, the optional profile card, the link card and the play-together
        // shortcuts.
        var page = new StackPanel();
        var dc = Section("💬", "Discord ของเซิร์ฟ");
        dc.Children.Add(T("ข่าว ประกาศ หาเพื่อนเล่น และแจ้งปัญหา คุยกันได้ใน Discord", 12.5, FontWeights.Normal, Soft));
        var links = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        var join = new Button
        {
            Template = PinkButton(new Thickness(22, 9, 22, 10), 18), Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 8, 0),
            Content = T("💬  เข้า Discord", 15, FontWeights.Bold, Colors.White),
        };
        // The invite link comes from the server info through S, with a built-in value when the
        // server sends none.
        join.Click += (_, _) => Launch(S("discord", "https://discord.gg/EXAMPLE"));
        var web = new Button { Content = "🌐  เว็บไซต์เซิร์ฟ", Style = (Style)FindResource("Pill"), Height = 40, Padding = new Thickness(16, 0, 16, 0) };
        // The website works the same way, using the "website" value.
        web.Click += (_, _) => Launch(S("website", "https://community.example"));
        links.Children.Add(join);
        links.Children.Add(web);
        dc.Children.Add(links);
        page.Children.Add(Card(dc));

        // Redrawn when the role lookup brings the Discord profile.
        if (DiscordProfileCard() is { } prof) page.Children.Add(prof);
        // Added always, unlike the profile card, which appears only when DiscordProfileCard
        // returns an element.
        page.Children.Add(DiscordLinkCard());

        var play = Section("🤝", "เล่นกับคนอื่น");
        // Three shortcut tiles in one row of three columns.
        var feats = new UniformGrid { Columns = 3 };
        AddFeatTile(feats, "🤝  เพื่อน", "friends");
        AddFeatTile(feats, "👥  ใครออนไลน์", "online");
        AddFeatTile(feats, "🏆  อันดับผู้เล่น", "stats");
        play.Children.Add(feats);
        page.Children.Add(Card(play));
        return page;
    }

    // ===================== Prime =====================

    private UIElement PrimePage()
    {
        // A live progress card first, then a podium card only when the server sends a ranking.
        var page = new StackPanel();
        var me = Section("✦", "Prime ของไดโนตัวที่เล่นอยู่");
        me.Children.Add(T("ทำครบ 10 ข้อ ไดโนตัวนั้นมีสิทธิ์เป็น Prime · อัปเดตสดจากในเกม", 12, FontWeights.Normal, Soft));
        // The live feed sends exactly 10 flags; anything else means no dino in the game yet.
        if (state.Prime is { Length: 10 } p)
        {
            // The score counts the '1' characters, for example "1101000000" gives Prime 3/10; the
            // eligible mark is appended only when state.PrimeOk is true.
            me.Children.Add(T($"{state.Cls} · Prime {p.Count(c => c == '1')}/10" + (state.PrimeOk ? " · มีสิทธิ์เป็น Prime ✓" : ""),
                16, FontWeights.Bold, Pink));
            var list = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 0) };
            // Indexes MapWindow.PrimeNames from 0 to 9, so that array needs at least ten names.
            for (int i = 0; i < 10; i++)
            {
                // Any character other than '1' counts as not done and is drawn in the soft tone
                // with a cross.
                bool done = p[i] == '1';
                var line = T($"{(done ? "✓" : "✗")} {i + 1}. {MapWindow.PrimeNames[i]}", 13,
                    done ? FontWeights.SemiBold : FontWeights.Normal, done ? Color.FromRgb(16, 185, 129) : Soft);
                line.Margin = new Thickness(0, 2, 8, 2);
                list.Children.Add(line);
            }
            me.Children.Add(list);
        }
        else me.Children.Add(T("เข้าเซิร์ฟก่อน แล้วความคืบหน้า Prime ของไดโนตัวที่เล่นอยู่จะขึ้นที่นี่", 13, FontWeights.SemiBold, Soft));
        page.Children.Add(Card(me));

        // Top Prime dinos, when the server lists them under "primeTop" (first three).
        var top = new List<(string Cls, string Growth, Look Look, string Star)>();
        // Takes at most three entries. "cls" is required, since GetProperty throws without it;
        // growth is a fraction shown as a percent (0.756 gives "76%"); an unparsed Look becomes an
        // empty one; a missing star becomes "".
        if (info is JsonElement inf && inf.TryGetProperty("primeTop", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var d in arr.EnumerateArray().Take(3))
                top.Add((d.GetProperty("cls").GetString() ?? "",
                    d.TryGetProperty("growth", out var g) && g.ValueKind == JsonValueKind.Number ? $"{g.GetDouble() * 100:0}%" : "",
                    Look.Parse(d) ?? new Look("", "", false),
                    d.TryGetProperty("star", out var s) ? s.GetString() ?? "" : ""));
        // With no usable entries the ranking card is left off entirely.
        if (top.Count > 0)
        {
            var best = Section("🏆", "ไดโน Prime อันดับต้นของเซิร์ฟ");
            best.Children.Add(Podium(top));
            page.Children.Add(Card(best));
        }
        return page;
    }

    // ===================== วิธีใช้ =====================

    private UIElement HelpPage()
    {
        var page = new StackPanel();
        var keys = Section("⌨", "ปุ่มลัด");
        // A local helper that appends a pill-plus-description row straight into the keys section.
        void KeyRow(string key, string what)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            var tag = TagPill(key);
            tag.MinWidth = 90;
            row.Children.Add(tag);
            var t = T(what, 13);
            t.Margin = new Thickness(10, 0, 0, 0);
            t.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(t);
            keys.Children.Add(row);
        }
        // The same keys and defaults the overlay registers.
        KeyRow(Hotkey.Parse(cfg.LauncherHotkey, new Hotkey(ModifierKeys.None, Key.F4)).ToString(), "เปิด / ปิดหน้าต่างนี้");
        // As with the launcher key, the second argument is the key shown when the saved text
        // cannot be parsed.
        KeyRow(Hotkey.Parse(cfg.HudHotkey, new Hotkey(ModifierKeys.None, Key.F8)).ToString(), "ซ่อน / แสดง HUD ในเกม");
        // The description follows MapKeyMode: "hold" describes holding to view, any other value
        // describes toggling.
        KeyRow(Hotkey.Parse(cfg.MapHotkey, new Hotkey(ModifierKeys.Alt, Key.M)).ToString(),
            cfg.MapKeyMode == "hold" ? "กดค้างเพื่อดูแผนที่ใหญ่" : "เปิด / ปิดแผนที่ใหญ่");
        // The talk key is listed only when voice is on and in push-to-talk mode, so auto mode
        // shows no talk row.
        if (cfg.VoiceEnabled && cfg.VoiceMode == "push") KeyRow(VoiceClient.KeyLabel(cfg.VoiceKey), "กดค้างเพื่อพูด");
        // These two rows are fixed labels, not read from cfg.
        KeyRow("Ctrl+F8", "ลากย้ายตำแหน่ง HUD");
        KeyRow("Ctrl+Shift+F8", "ปิดแอป");
        keys.Children.Add(T("เปลี่ยนปุ่มแผนที่ได้ที่ ตั้งค่า → หน้าต่างตั้งค่า · ปุ่มพูดเปลี่ยนได้ในหน้าตั้งค่าหรือหน้าต่างตั้งค่า", 12, FontWeights.Normal, Soft));
        page.Children.Add(Card(keys));

        var menu = Section("🧭", "เมนูในแอป");
        // Each key must also exist in PageNames, because the row title is looked up there.
        foreach (var (key, what) in new[]
        {
            ("home", "ข่าวล่าสุด สถานะเซิร์ฟ และปุ่มเริ่มเกม"),
            ("server", "ใครออนไลน์ และโควตาแต่ละสายพันธุ์"),
            ("map", "แผนที่สด ตำแหน่งคุณและปาร์ตี้"),
            ("hud", "ตำแหน่ง รูปแบบ และขนาด HUD ในเกม"),
            ("skin", "เปลี่ยนสีไดโนที่เล่นอยู่"),
            ("storage", "ฝากไดโนเข้าคลัง สลับตัว และชุบไดโนที่ตาย"),
            ("prime", "เช็กเงื่อนไข Prime ของไดโนตัวที่เล่นอยู่"),
            ("settings", "เสียงพูดคุย การแจ้งเตือน บัญชีและปุ่มลัด"),
        })
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            // The fixed 130 width lines up the descriptions in a column.
            var name = T(PageNames[key].Title, 13, FontWeights.SemiBold);
            name.Width = 130;
            DockPanel.SetDock(name, Dock.Left);
            row.Children.Add(name);
            row.Children.Add(T(what, 13, FontWeights.Normal, Soft));
            menu.Children.Add(row);
        }
        // Reminds users that closing the window only hides it.
        menu.Children.Add(T("ปิดหน้าต่างนี้ = ซ่อนไว้ แอปยังทำงานอยู่ที่ถาดไอคอนมุมขวาล่าง", 12, FontWeights.Normal, Soft));
        page.Children.Add(Card(menu));
        return page;
    }

    // ===================== คลังไดโน =====================

    private UIElement StoragePage()
    {
        // Content depends on login state and whether storage data has loaded; the revive controls
        // are added in every case except the login prompt.
        var page = new StackPanel();
        var st = Section("📦", "คลังไดโน");
        // The stand-still time comes from standSecs, so the hint matches whatever value the class
        // holds.
        st.Children.Add(T($"ฝากไดโนตัวที่เล่นอยู่เข้าคลัง แล้วสลับตัวในคลังออกมาเล่นได้ · กดแล้วยืนนิ่งในเกม {standSecs} วินาที", 12, FontWeights.Normal, Soft));
        // Storage requests need the 48-hex key, as the other token pages do.
        if (!System.Text.RegularExpressions.Regex.IsMatch(cfg.Key ?? "", "^[0-9a-f]{48}$"))
        {
            // Without a valid key the page returns early, before the poll timer is created or any
            // load starts.
            st.Children.Add(T("ต้องเข้าสู่ระบบด้วย Steam ก่อน ถึงจะใช้คลังได้", 14, FontWeights.SemiBold));
            var setup = new Button { Content = "⚙️  เข้าสู่ระบบ", Style = (Style)FindResource("PillPrimary"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            setup.Click += (_, _) => OpenStorageSetup();
            st.Children.Add(setup);
            page.Children.Add(Card(st));
            return page;
        }
        // One poll for the storage page; it only reloads while the page is on screen.
        if (storagePoll == null)
        {
            // Created on the first build that passes the key check and never replaced here, so
            // repeated rebuilds do not stack polling timers.
            storagePoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            storagePoll.Tick += async (_, _) => await RefreshStorageIfShown();
            storagePoll.Start();
        }
        if (storage is not JsonElement s)
        {
            // A failed load leaves a message, so rebuilding does not retry at once; the poll does.
            if (storageMsg == "") _ = LoadStorage();
            // Shows storageMsg when a load left a message, otherwise the loading text.
            st.Children.Add(T(storageMsg == "" ? "กำลังโหลด…" : storageMsg, 14, FontWeights.SemiBold, Soft));
            page.Children.Add(Card(st));
        }
        else
        {
            // "slots" and "limit" are required; GetProperty throws if either is missing.
            var slots = s.GetProperty("slots").EnumerateArray().ToList();
            int limit = s.GetProperty("limit").GetInt32();
            // "pending" is true while a deposit or swap waits in the game; "cooldownMs" is the
            // storage cooldown left. Both are optional.
            bool depositing = s.TryGetProperty("pending", out var pe) && pe.ValueKind == JsonValueKind.True;
            // Example: cooldownMs 90000 sets cdEnd to 90 seconds from now; with no usable value
            // cdEnd is DateTime.MinValue, which is already past.
            DateTime cdEnd = s.TryGetProperty("cooldownMs", out var cd) && cd.TryGetInt64(out var cdMs) ? DateTime.UtcNow.AddMilliseconds(cdMs) : DateTime.MinValue;

            // Example: 3 slots with limit 5 reads "3/5".
            st.Children.Add(T($"ใช้ไป {slots.Count}/{limit} ช่อง", 14, FontWeights.SemiBold));
            var used = new Border { HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(5), Background = new SolidColorBrush(Pink) };
            var bar = new Border
            {
                Height = 10, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 6, 0, 10),
                Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)), Child = used,
            };
            // The bar's width is known only after layout, so the filled part is sized whenever the
            // bar's size changes.
            bar.SizeChanged += (_, e) => FitStorageBar(used, slots, limit, e.NewSize.Width);
            st.Children.Add(bar);

            var act = new WrapPanel();
            // Disabled once the store is full, for example 5 of 5 slots.
            var deposit = new Button
            {
                Content = "📥  ฝากตัวที่เล่นอยู่", Style = (Style)FindResource("PillPrimary"), Height = 38,
                Padding = new Thickness(18, 0, 18, 0), Margin = new Thickness(0, 0, 12, 0), IsEnabled = slots.Count < limit,
            };
            // Disabled before the await so repeated clicks cannot send several deposits; nothing
            // in this handler enables it again.
            deposit.Click += async (_, _) => { deposit.IsEnabled = false; await DepositToStorage(); };
            act.Children.Add(deposit);
            var count = T("", 13, FontWeights.SemiBold, Pink);
            count.VerticalAlignment = VerticalAlignment.Center; count.Margin = new Thickness(0, 0, 12, 0);
            var cdText = T("", 13, FontWeights.SemiBold, Soft);
            cdText.VerticalAlignment = VerticalAlignment.Center;
            act.Children.Add(count);
            act.Children.Add(cdText);
            st.Children.Add(act);
            // The countdown follows the live feed every second; each rebuild replaces the timer.
            UpdateStorageCountdown(count, depositing, cdEnd, cdText);
            // The previous countdown timer is stopped first, so it stops writing into labels from
            // an older build.
            storageCount?.Stop();
            storageCount = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // The tick captures this build's labels along with depositing and cdEnd, which stay
            // fixed until the next rebuild.
            storageCount.Tick += (_, _) => StorageCountdownTick(count, depositing, cdEnd, cdText);
            storageCount.Start();
            // The last storage message is shown in pink under the actions.
            if (storageMsg != "") st.Children.Add(T(storageMsg, 13, FontWeights.SemiBold, Pink));

            var grid = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            foreach (var d in slots)
            {
                // "id" and "cls" are required per slot; the id captured here is what swap and
                // discard act on.
                long id = d.GetProperty("id").GetInt64();
                string cls = d.GetProperty("cls").GetString() ?? "";
                var card = new StackPanel { Width = 200, Margin = new Thickness(0, 0, 12, 14) };
                var pic = new Grid { Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 4) };
                // A species without a picture keeps the empty slot.
                try { pic.Children.Add(new Image { Source = new BitmapImage(new Uri($"pack://application:,,,/Assets/dinos/{cls}.png")), Stretch = Stretch.Uniform }); } catch { }
                card.Children.Add(pic);
                card.Children.Add(T(cls, 15, FontWeights.Bold));
                // Growth shows as a percent; when "gender" exists, "Female" shows ♀ and any other
                // value shows ♂.
                if (d.TryGetProperty("growth", out var g) && g.ValueKind == JsonValueKind.Number)
                    card.Children.Add(T($"โต {g.GetDouble() * 100:0}%" + (d.TryGetProperty("gender", out var ge) ? (ge.GetString() == "Female" ? " ♀" : " ♂") : ""), 12, FontWeights.Normal, Soft));
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                var swap = new Button { Content = "🔄  สลับมาเล่น", Style = (Style)FindResource("PillPrimary"), Height = 32, Padding = new Thickness(12, 0, 12, 0) };
                // Disabled at once so one click sends only one swap for this slot.
                swap.Click += async (_, _) => { swap.IsEnabled = false; await SwapFromStorage(id); };
                var discard = new Button { Content = "🗑", Style = (Style)FindResource("Pill"), Height = 32, Margin = new Thickness(6, 0, 0, 0), ToolTip = "ทิ้งออกจากคลังถาวร" };
                discard.Click += async (_, _) => await DiscardFromStorage(id, cls);
                row.Children.Add(swap);
                row.Children.Add(discard);
                card.Children.Add(row);
                grid.Children.Add(card);
            }
            // An empty store shows a message instead of cards.
            if (slots.Count == 0) grid.Children.Add(T("ยังไม่มีไดโนในคลัง", 13, FontWeights.SemiBold, Soft));
            st.Children.Add(grid);
            page.Children.Add(Card(st));
        }
        // The revive panel appears only while reviveOpen is true.
        page.Children.Add(ReviveButton());
        if (reviveOpen) page.Children.Add(RevivePanel());
        return page;
    }

    // ===================== ตั้งค่า =====================

    private UIElement SettingsPage()
    {
        // Builds three cards: voice, notifications and the account and shortcut link.
        var page = new StackPanel();

        // label | ตัวควบคุม
        UIElement Row(string label, UIElement control)
        {
            // The fixed 110 label width lines up every control in one column.
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 8) };
            var head = T(label, 13, FontWeights.SemiBold);
            head.Width = 110;
            head.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(head, Dock.Left);
            row.Children.Add(head);
            row.Children.Add(control);
            return row;
        }
        CheckBox Check(string text, bool on, Action<bool> set)
        {
            // Each toggle writes through its setter and saves cfg at once, so no separate save
            // step exists.
            var c = new CheckBox { Content = text, IsChecked = on, Margin = new Thickness(0, 4, 0, 4), FontSize = 13 };
            c.Checked += (_, _) => { set(true); cfg.Save(); };
            c.Unchecked += (_, _) => { set(false); cfg.Save(); };
            return c;
        }

        // ---- เสียงพูดคุย ----
        var vs = Section("🎙", "เสียงพูดคุยในเกม");
        vs.Children.Add(VoiceCheck("เปิดเสียงพูดคุย", cfg.VoiceEnabled, SetVoiceEnabled));

        // Entry 0 is the Windows default; the rest follow the device numbers.
        var mics = new ComboBox { Height = 32, FontSize = 13 };
        // Item 0 is the default, so device n sits at index n + 1 and a device number of -1 selects
        // the default entry.
        mics.Items.Add("ค่าเริ่มต้นของ Windows");
        for (int i = 0; i < WaveInEvent.DeviceCount; i++) mics.Items.Add(WaveInEvent.GetCapabilities(i).ProductName);
        mics.SelectedIndex = VoiceClient.InputNumber(cfg) + 1;
        // Subscribed after SelectedIndex is set, so the initial selection does not call PickMic.
        mics.SelectionChanged += (_, _) => PickMic(mics);
        vs.Children.Add(Row("ไมค์", mics));
        var outs = new ComboBox { Height = 32, FontSize = 13 };
        outs.Items.Add("ค่าเริ่มต้นของ Windows");
        // Outputs follow the same numbering through WaveOut, and the handler is again attached
        // only after the initial selection.
        for (int i = 0; i < WaveOut.DeviceCount; i++) outs.Items.Add(WaveOut.GetCapabilities(i).ProductName);
        outs.SelectedIndex = VoiceClient.OutputNumber(cfg) + 1;
        outs.SelectionChanged += (_, _) => PickSpeaker(outs);
        vs.Children.Add(Row("ลำโพง", outs));

        var modes = new WrapPanel();
        // The current mode's button uses the PillPrimary style; the other uses the plain Pill
        // style.
        foreach (var (id, text) in new[] { ("push", "⌨ กดปุ่มค้างเพื่อพูด"), ("auto", "🎙 เปิดไมค์อัตโนมัติ") })
        {
            var b = new Button
            {
                Content = text, Style = (Style)FindResource(cfg.VoiceMode == id ? "PillPrimary" : "Pill"),
                Height = 34, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 0, 8, 4),
            };
            // Rebuilt so the key box or the threshold shows for the new mode.
            b.Click += (_, _) => { if (id == "push") UsePushToTalk(); else UseAutoVoice(); Show(current); };
            modes.Children.Add(b);
        }
        vs.Children.Add(Row("วิธีพูด", modes));

        // Auto mode shows a threshold slider and the meter's threshold line; push mode shows the
        // key box instead.
        bool auto = cfg.VoiceMode == "auto";
        if (!auto)
        {
            // Read-only, so typing cannot edit the label; keys are taken through the capture
            // handlers below.
            var keyBox = new TextBox
            {
                Text = VoiceClient.KeyLabel(cfg.VoiceKey), IsReadOnly = true, Height = 32, FontSize = 13, Width = 260,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand,
                ToolTip = "คลิกแล้วกดปุ่มที่ต้องการ · ใช้ปุ่มเมาส์ข้าง/ปุ่มกลางได้",
            };
            // Focus starts the capture and losing it ends it; the capture handlers clear focus.
            keyBox.GotKeyboardFocus += (_, _) => BeginKeyCapture(keyBox);
            keyBox.LostKeyboardFocus += (_, _) => EndKeyCapture(keyBox);
            // Preview events receive keys and mouse buttons before the TextBox handles them.
            keyBox.PreviewKeyDown += (_, e) => CaptureKey(keyBox, e);
            keyBox.PreviewMouseDown += (_, e) => CaptureMouseKey(keyBox, e);
            vs.Children.Add(Row("ปุ่มพูด", keyBox));
        }
        else vs.Children.Add(SliderRow("ความไวไมค์", 0, 1, cfg.VoiceThreshold, v => $"{v:P0}", SetVoiceThreshold));

        // มิเตอร์ไมค์: ระดับเสียง + เส้นเกณฑ์ + สถานะพูด
        var meter = new Grid { Height = 10, VerticalAlignment = VerticalAlignment.Center };
        meter.Children.Add(new Border { CornerRadius = new CornerRadius(5), Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)) });
        // Starts at zero width; only the meter tick resizes it.
        var level = new Border { CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        // The threshold marker is visible only in auto mode, matching the slider shown above.
        var mark = new Border
        {
            Width = 2, HorizontalAlignment = HorizontalAlignment.Left, Background = new SolidColorBrush(Ink),
            Visibility = auto ? Visibility.Visible : Visibility.Collapsed,
        };
        meter.Children.Add(level);
        meter.Children.Add(mark);
        var talkText = T("", 12, FontWeights.SemiBold, Soft);
        var talkDot = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 2, 10, 3), Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, Child = talkText,
        };
        var meterRow = new DockPanel();
        // Docked right, so the meter, added last, fills the space left of the talk badge.
        DockPanel.SetDock(talkDot, Dock.Right);
        meterRow.Children.Add(talkDot);
        meterRow.Children.Add(meter);
        vs.Children.Add(Row("ระดับไมค์", meterRow));
        // The tick stops itself once the meter leaves the settings page.
        var tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        tick.Tick += (_, _) => UpdateVoiceMeter(meter, tick, talkDot, talkText, level, mark);
        // Runs every 60 ms, about 16 updates per second.
        tick.Start();

        // The range 0 to 2 lets others' voices go up to 200%, shown as a percent.
        vs.Children.Add(SliderRow("เสียงคนอื่น", 0, 2, cfg.VoiceVolume, v => $"{v:P0}", SetVoiceVolume));
        vs.Children.Add(VoiceCheck("ลดเสียงรบกวนจากไมค์", cfg.VoiceDenoise, SetVoiceDenoise));
        page.Children.Add(Card(vs));

        // ---- การแจ้งเตือน ----
        var ns = Section("🔔", "การแจ้งเตือนและประกาศ");
        ns.Children.Add(Check("แจ้งเตือนการฆ่าและเหตุการณ์ในเซิร์ฟ", cfg.KillFeed, SetKillFeed));
        ns.Children.Add(Check("แสดงรายชื่อปาร์ตี้บนจอ", cfg.ShowParty, SetShowParty));
        ns.Children.Add(Check("อ่านประกาศเซิร์ฟเป็นเสียง", cfg.AnnounceVoice, SetAnnounceVoice));
        // This slider uses 0 to 100 directly and formats with "%", unlike the voice sliders, which
        // use fractions.
        ns.Children.Add(SliderRow("เสียงประกาศ", 0, 100, cfg.AnnounceVolume, v => $"{v:0}%", SetAnnounceVolume));
        var test = new Button { Content = "▶  ทดสอบเสียงประกาศ", Style = (Style)FindResource("Pill"), HorizontalAlignment = HorizontalAlignment.Left };
        test.Click += (_, _) => TestAnnounce();
        ns.Children.Add(test);
        page.Children.Add(Card(ns));

        // ---- บัญชี + ปุ่มลัด (หน้าต่างตั้งค่า) ----
        var acc = Section("⚙️", "บัญชีและปุ่มลัด");
        acc.Children.Add(T("เข้าสู่ระบบ Steam, ปุ่มแผนที่ และปุ่มพูด ตั้งได้ในหน้าต่างตั้งค่า", 12.5, FontWeights.Normal, Soft));
        var setup = new Button { Content = "⚙️  เปิดหน้าต่างตั้งค่า", Style = (Style)FindResource("PillPrimary"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
        // Rebuilt after the dialog closes so the page shows what was saved there.
        setup.Click += (_, _) => { openSetup(); Show(current); };
        acc.Children.Add(setup);
        page.Children.Add(Card(acc));
        return page;
    }

    // ===================== ผู้เล่นออนไลน์ =====================

    private UIElement OnlinePage()
    {
        // LoadOnline redraws only the server page, so this page redraws itself after a load.
        async Task Reload()
        {
            // Redraws only if the user is still on this page and a list arrived, so a user who
            // moved away is not pulled back and a failed load does not loop.
            await LoadOnline();
            if (current == "online" && onlineList != null) Page.Content = OnlinePage();
        }
        var st = Section("👥", "ผู้เล่นออนไลน์");
        if (onlineList is not JsonElement players)
        {
            st.Children.Add(T("กำลังโหลด…", 13, FontWeights.Normal, Soft));
            // Not awaited, so the loading card returns at once and Reload swaps in the list later.
            _ = Reload();
            st.Children.Add(RefreshButton("online", new Thickness(0, 4, 0, 0), Reload));
            return Card(st);
        }
        // Each player needs "name" and "role", since GetProperty throws if either is missing; null
        // strings become "" and "player".
        var all = players.EnumerateArray()
            .Select(p => (name: p.GetProperty("name").GetString() ?? "", role: p.GetProperty("role").GetString() ?? "player"))
            .ToList();
        st.Children.Add(T($"ออนไลน์ {all.Count} คน", 14, FontWeights.SemiBold));

        // onlineSel = the role shown, "" = everyone. A role chip appears only when someone has it.
        var chips = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
        // Chips keep this fixed order, and "" stands for everyone.
        foreach (var role in new[] { "", "owner", "admin", "staff", "vip", "player" })
        {
            // Example: with 10 online and 2 admins, the chips read "(10)" for all and "(2)" for
            // admin.
            int n = role == "" ? all.Count : all.Count(p => p.role == role);
            // Roles nobody holds are hidden, while the everyone chip always shows.
            if (role != "" && n == 0) continue;
            var (icon, name, _) = RoleBadge(role);
            var b = new Button
            {
                Content = (role == "" ? "ทั้งหมด" : icon + " " + name) + $" ({n})",
                Style = (Style)FindResource(onlineSel == role ? "PillPrimary" : "Pill"),
                Height = 32, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 8, 4),
            };
            // Changing the filter rebuilds from the cached onlineList without reloading.
            b.Click += (_, _) => { onlineSel = role; Page.Content = OnlinePage(); };
            chips.Children.Add(b);
        }
        st.Children.Add(chips);

        // Example: onlineSel "vip" kept through a reload after the last vip left gives an empty
        // list, which is the case where the message below shows with players still online.
        var list = all.Where(p => onlineSel == "" || p.role == onlineSel).OrderBy(p => p.name).ToList();
        if (list.Count == 0) st.Children.Add(T("ตอนนี้ยังไม่มีใครออนไลน์", 13, FontWeights.Normal, Soft));
        var wrap = new WrapPanel();
        foreach (var (name, role) in list) wrap.Children.Add(PlayerChip(name, role));
        st.Children.Add(wrap);
        // The refresh button calls the same Reload as the automatic first load.
        st.Children.Add(RefreshButton("online", new Thickness(0, 4, 0, 0), Reload));
        return Card(st);
    }
}
