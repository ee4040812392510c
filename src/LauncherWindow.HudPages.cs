/*
 * Builds launcher pages for tuning the in-game HUD, for picking cosmetic looks owned on the
 * server, and for hosting the embedded map. On the HUD page, chips and sliders write straight into
 * `cfg` fields and then call `HudChanged`. The `hudPreview` timer polls `HudSnapshot` into
 * `hudPreviewImg` only while the "hud" tab is current and the window is visible. The looks page
 * draws from the cached JSON in `looks`, which `LoadLooks` fetches. `SetLook` sends one change and
 * then reloads, and `LoadLooks` rebuilds whichever of the looks, profile or bag pages is current.
 * The map page attaches its map events once and resizes the embedded map from the window size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SolriVan;

public partial class LauncherWindow : Window
{
    // ---- ปรับ UI → แสดง HUD จริง (เปลี่ยนที่นี่ = เปลี่ยนในเกมทันที) ----
    private UIElement HudPage()
    {
        var page = new StackPanel();

        // Copies the latest game snapshot into the preview. If the callback is absent or returns
        // null, the previous image stays in place.
        void Snap()
        {
            if (hudPreviewImg != null && HudSnapshot?.Invoke() is { } img)
                hudPreviewImg.Source = img;
        }

        var intro = Section("🧭", "ปรับ UI ในเกม");
        intro.Children.Add(T(
            "เปลี่ยนแล้ว HUD ในเกมเปลี่ยนตามทันที · ลากย้ายเองได้ด้วย Ctrl+F8 · ซ่อน/แสดง HUD ด้วย F8",
            12, FontWeights.Normal, Soft));
        page.Children.Add(Card(intro, null));

        // The field is replaced on every page build, so `HudTick` always writes into the image
        // that is actually on screen.
        hudPreviewImg = new Image
        {
            Stretch = Stretch.Uniform,
            MaxHeight = 230,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        RenderOptions.SetBitmapScalingMode(hudPreviewImg, BitmapScalingMode.HighQuality);
        Snap();

        // Removing the handler before adding it keeps exactly one `HudTick` subscription, however
        // many times the page is rebuilt.
        hudPreview.Tick -= HudTick;
        hudPreview.Tick += HudTick;
        hudPreview.Start();

        var bed = new Border // พื้นหญ้าจำลอง — ให้เห็น HUD เด่นเหมือนอยู่ในเกม
        {
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(16),
            MinHeight = 200,
            Background = new LinearGradientBrush(
                Color.FromRgb(0x3B, 0x55, 0x3E), Color.FromRgb(0x1F, 0x2E, 0x2A), 90),
            Child = hudPreviewImg,
        };
        var preview = Section("👁", "ตัวอย่าง");
        preview.Children.Add(bed);
        page.Children.Add(Card(preview, null));

        // ---- รูปแบบอะไรก็ได้ในหน้าเดียว ----
        var form = Section("🎛", "รูปแบบ");
        // An empty saved corner falls back to "custom" when a dragged position exists (`cfg.Left
        // >= 0`), and to "bl" otherwise. For example, `HudCorner` "" with `Left` 120 highlights
        // the "custom" chip.
        var cur = !string.IsNullOrEmpty(cfg.HudCorner) ? cfg.HudCorner : (cfg.Left >= 0 ? "custom" : "bl");
        form.Children.Add(Choice("ตำแหน่ง", new[]
        {
            ("bl", "↙ ซ้ายล่าง"), ("br", "↘ ขวาล่าง"), ("tl", "↖ ซ้ายบน"), ("tr", "↗ ขวาบน"),
            ("custom", "✋ ที่ลากไว้"),
        }, cur, v => cfg.HudCorner = v));
        form.Children.Add(Choice("มินิแมพ", new[] { ("square", "▢ สี่เหลี่ยม"), ("round", "◯ วงกลม"), ("hidden", "ซ่อน") }, cfg.MapStyle, v => cfg.MapStyle = v));
        form.Children.Add(Choice("มินิแมพอยู่", new[] { ("left", "ซ้ายของหลอด"), ("right", "ขวาของหลอด") }, cfg.MapSide, v => cfg.MapSide = v));
        form.Children.Add(Choice("หลอดเลือด", new[]
        {
            ("full", "แบบเต็ม (มีชื่อ)"), ("compact", "แบบย่อ"), ("segments", "▮▮ แบบช่อง"),
            ("rings", "◯ วงกลม"), ("blocks", "▢ สี่เหลี่ยม"), ("hidden", "ซ่อน"),
        }, cfg.BarsStyle, v => cfg.BarsStyle = v));

        // This row is added only when the bar style is rings or blocks at the time the page is
        // built.
        if (cfg.BarsStyle is "rings" or "blocks")
            form.Children.Add(Choice("เกจอยู่", new[] { ("side", "ข้างมินิแมพ (ใต้ชื่อ)"), ("under", "ใต้มินิแมพ") }, cfg.GaugePlace, v => cfg.GaugePlace = v));
        page.Children.Add(Card(form, null));

        // ---- ขนาด/ความทึบ/ระยะ มินิแมพ ----
        var size = Section("📐", "ขนาด");
        // Each slider stores its value rounded to two decimals, so 1.2345 is saved as 1.23.
        size.Children.Add(Slide("ขนาด HUD", 0.7, 1.5, cfg.Scale, v => $"{v:P0}", v => cfg.Scale = Math.Round(v, 2)));
        // The readout is 260 divided by the zoom, rounded to the nearest ten metres. Zoom 1.00
        // shows ~260, 2.00 shows ~130, and 0.30 gives 866.7, which becomes 86.67, rounds to 87 and
        // shows ~870.
        size.Children.Add(Slide("ระยะมินิแมพ", 0.30, 2.00, cfg.MapZoom, v => $"~{(Math.Round(260 / v / 10.0) * 10):N0} ม.", v => cfg.MapZoom = Math.Round(v, 2)));
        size.Children.Add(Slide("ความทึบ", 0.40, 1.00, cfg.Opacity, v => $"{v:P0}", v => cfg.Opacity = Math.Round(v, 2)));
        page.Children.Add(Card(size, null));
        return page;
    }

    private void HudTick(object sender, EventArgs e)
    {
        // Once the user leaves the tab or the window is hidden, the timer stops itself. Only
        // `HudPage` starts it again.
        if (current != "hud" || !IsVisible) { hudPreview.Stop(); return; } // อยู่แท็บนี้เท่านั้น
        if (hudPreviewImg != null && HudSnapshot?.Invoke() is { } img)
            hudPreviewImg.Source = img;
    }

    // ชิป เลือกได้: แค่กด (สีบันทึกเลย · คงสถานะ HUD ทันที)
    private UIElement Choice(string label, (string id, string text)[] options, string current, Action<string> set)
    {
        // Each option becomes a pill button beside a fixed 110-wide label, and the buttons wrap
        // onto new lines when space runs out.
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 6) };
        var head = T(label, 13, FontWeights.SemiBold);
        head.Width = 110;
        head.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(head, Dock.Left);
        row.Children.Add(head);
        var chips = new WrapPanel();
        foreach (var (id, text) in options)
        {
            // The highlight is chosen once, when the button is built. The click handler below does
            // not restyle any button.
            var btn = new Button
            {
                Content = text,
                Style = (Style)FindResource(id == current ? "PillPrimary" : "Pill"),
                Height = 34,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 0, 8, 4),
            };
            // The `cfg` field is written before `HudChanged` is called.
            btn.Click += (_, _) => { set(id); HudChanged(); };
            chips.Children.Add(btn);
        }
        row.Children.Add(chips);
        return row;
    }

    // แถบลาก: เลื่อนเฉยๆ ไม่บันทึก · ตอนปล่อย/ปิดช่องจึงบันทึก (+ คงสถานะ HUD)
    // แถบเลื่อน + ตัวเลขข้าง: label | แถบ | ค่า ยืดเต็มกว้าง
    private UIElement Slide(string label, double min, double max, double value, Func<double, string> show, Action<double> set)
        => SliderRow(label, min, max, value, show, v => { set(v); HudChanged(); });

    // The same row, saving through the given action only.
    private UIElement SliderRow(string label, double min, double max, double value, Func<double, string> show, Action<double> save)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 8) };
        var head = T(label, 13, FontWeights.SemiBold);
        head.Width = 110;
        head.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(head, Dock.Left);
        row.Children.Add(head);
        // The readout is docked right before the slider is added, so the slider, as the last
        // child, fills the width between label and readout.
        var read = T(show(value), 13, FontWeights.Bold, color: Pink);
        read.Width = 70;
        read.TextAlignment = TextAlignment.Right;
        read.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(read, Dock.Right);
        row.Children.Add(read);
        var slider = new Slider { Minimum = min, Maximum = max, Value = value, VerticalAlignment = VerticalAlignment.Center };
        // The readout follows every movement, but nothing is saved until the mouse button is
        // released or focus leaves the slider.
        slider.ValueChanged += (_, e) => read.Text = show(e.NewValue);
        // A mouse release saves the current value even when it has not changed.
        slider.PreviewMouseLeftButtonUp += (_, _) => save(slider.Value);
        slider.LostKeyboardFocus += (_, _) =>
        {
            // On focus loss the value is compared with its value when the page was built, within
            // 0.001, so keyboard-only changes are saved here too.
            if (Math.Abs(slider.Value - value) > 0.001) save(slider.Value);
        };
        row.Children.Add(slider);
        return row;
    }

    // ===== สไตล์เลือกได้ (กรอบรูป / สีชื่อ / การ์ดฆ่า จากเว็บ) =====
    private string LooksUrl(string path, string extra = "") =>
        $"{cfg.Server.TrimEnd('/')}/api/look{path}?token={Uri.EscapeDataString(cfg.Key)}{extra}";

    private async System.Threading.Tasks.Task LoadLooks()
    {
        try
        {
            // Each call creates its own client with a six-second timeout. Timeouts and connection
            // errors land in the catch below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            var r = await http.GetAsync(LooksUrl(""));
            if (r.IsSuccessStatusCode)
            {
                // `Clone` gives an element that does not depend on the parsed document's lifetime.
                // An empty message then marks the load as successful.
                looks = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.Clone();
                looksMsg = "";
            }
            else
            {
                looks = null;
                // The server's error body becomes the message. Because the message is non-empty,
                // `LooksPage` does not start another load while it is set.
                looksMsg = await r.Content.ReadAsStringAsync();
            }
        }
        catch
        {
            looks = null;
            looksMsg = "เชื่อมต่อเซิร์ฟไม่ได้";
        }
        // These three pages read `looks`, so whichever of them is showing is rebuilt to pick up
        // the new data.
        if (current == "looks") Page.Content = LooksPage();
        else if (current == "profile") Page.Content = ProfilePage();
        else if (current == "bag") Page.Content = BagPage();
    }

    private async System.Threading.Tasks.Task SetLook(string frame, string color, string kill = null)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            // A null argument leaves its parameter out of the URL entirely. An empty string is
            // still sent (for example "&frame="), which is how the "none" chips clear a slot.
            var r = await http.GetAsync(LooksUrl("/set",
                (frame != null ? "&frame=" + frame : "") +
                (color != null ? "&color=" + color : "") +
                (kill != null ? "&kill=" + kill : "")));
            looksMsg = r.IsSuccessStatusCode ? "" : await r.Content.ReadAsStringAsync();
        }
        catch { looksMsg = "บันทึกไม่สำเร็จ"; }
        // The reload runs whether or not the change succeeded, so the page always reflects what
        // the server now holds.
        await LoadLooks(); // โหลดสถานะใหม่จากเซิร์ฟ
    }

    private UIElement LooksPage()
    {
        // The first visit with nothing loaded starts a fetch without awaiting it. The page shows
        // loading text now, and `LoadLooks` replaces it when the fetch finishes.
        if (looks == null && looksMsg == "") LoadLooks();
        var page = new StackPanel();

        var head = Section("🖼", "กรอบรูป & สีชื่อ");
        head.Children.Add(T(
            "ซื้อได้ที่ร้านค้าบนเว็บ myserver.example/shop · ใช้ได้ทั้งในแอปและบนเว็บ" +
            " · เพื่อนในปาร์ตี้เห็นกรอบบนแผนที่และสีชื่อในรายชื่อปาร์ตี้", 12, FontWeights.Normal, Soft));
        // The key must be exactly 48 lowercase hex characters. A null key is checked as empty and
        // fails.
        if (!System.Text.RegularExpressions.Regex.IsMatch(cfg.Key ?? "", "^[0-9a-f]{48}$"))
        {
            head.Children.Add(T("ต้องเข้าสู่ระบบด้วย Steam ก่อน", 14, FontWeights.SemiBold));
            page.Children.Add(Card(head, null));
            return page;
        }
        if (looks == null)
        {
            head.Children.Add(T(looksMsg == "" ? "กำลังโหลด…" : looksMsg, 14, FontWeights.SemiBold, color: Soft));
            page.Children.Add(Card(head, null));
            return page;
        }

        var l = looks.Value;
        // Reads a JSON string array into a set. Null entries become empty strings.
        HashSet<string> Set(string kind) =>
            [.. l.GetProperty(kind).EnumerateArray().Select(e => e.GetString() ?? "")];
        var frame = l.GetProperty("frame").GetString() ?? "";
        var color = l.GetProperty("color").GetString() ?? "";
        // `supUntil` is milliseconds since the Unix epoch. When it is positive, it is shown
        // converted to UTC+7 and formatted with Thai culture.
        var supUntil = l.GetProperty("supUntil").GetInt64();
        if (supUntil > 0)
            head.Children.Add(T("ผู้สนับสนุนถึง " + DateTimeOffset.FromUnixTimeMilliseconds(supUntil)
                .ToOffset(TimeSpan.FromHours(7)).ToString("d MMM yyyy HH:mm", new System.Globalization.CultureInfo("th-TH")),
                13, FontWeights.SemiBold, color: Pink));
        if (looksMsg != "") head.Children.Add(T(looksMsg, 13, FontWeights.SemiBold, color: Pink));
        page.Children.Add(Card(head, null));

        // กรอบรูป
        var own = Set("frames");
        var fr = Section("⭕", "กรอบรูป");
        var frWrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The "none" chip sends an empty frame with a null colour, so only the frame is cleared.
        frWrap.Children.Add(Choice(Swatch(null), "ไม่ใส่", frame == "", () => SetLook("", null)));
        foreach (var (id, name, _) in Looks.Frames)
        {
            var ring = Looks.FrameTurning(id);
            var got = own.Contains(id);
            // An item the user does not own gets a lock mark and a null action, which the picture
            // `Choice` overload draws dimmed and unclickable.
            frWrap.Children.Add(Choice(Swatch(ring, id), got ? name : name + " 🔒", frame == id,
                got ? () => SetLook(id, null) : null));
        }
        fr.Children.Add(frWrap);
        page.Children.Add(Card(fr, null));

        // สีชื่อ
        var own2 = Set("colors");
        var nc = Section("✏", "สีชื่อ");
        var ncWrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // This mirrors the frame chips but changes only the colour. An empty colour means the
        // default white name.
        ncWrap.Children.Add(Choice(NameSample(null), "ปกติ", color == "", () => SetLook(null, "")));
        foreach (var (id, name, p) in Looks.NameColors)
        {
            var brush = Looks.Name(id);
            var got = own2.Contains(id);
            ncWrap.Children.Add(Choice(NameSample(brush), got ? name : name + " 🔒", color == id,
                got ? () => SetLook(null, id) : null));
        }
        nc.Children.Add(ncWrap);
        page.Children.Add(Card(nc, null));

        // ===== การ์ดฆ่า (แท็บ ⚔) — ชิปโชว์การ์ดจริง เหมือนแท็บกรอบ =====
        var hasKills = l.TryGetProperty("kills", out var killsEl);
        // The "kills" array is optional. Without it the owned set is empty and every kill style
        // shows as locked.
        var own3 = hasKills ? Set("kills") : new HashSet<string>();
        // A missing "kill" property counts as "", so the "none" chip is highlighted.
        var kill = l.TryGetProperty("kill", out var kEl) ? kEl.GetString() ?? "" : "";
        var killBox = Section("⚔", "กรอบการ์ดฆ่า");
        killBox.Children.Add(T(
            "ทุกคนเห็นการ์ดนี้มุมขวาบนตอนคุณฆ่าใคร (และตอนคุณตายเอง) · ไม่ใส่ = ใช้กรอบรูปแทน", 12, FontWeights.Normal, Soft));
        var killWrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        killWrap.Children.Add(Choice(KillPreview(null), "ไม่ใส่", kill == "", () => SetLook(null, null, "")));
        foreach (var ks in KillStyles.All)
        {
            var got = own3.Contains(ks.Id);
            killWrap.Children.Add(Choice(KillPreview(ks.Id), got ? ks.Name : ks.Name + " 🔒",
                kill == ks.Id, got ? () => SetLook(null, null, ks.Id) : null));
        }
        killBox.Children.Add(killWrap);
        page.Children.Add(Card(killBox, null));
        return page;
    }

    // การ์ดฆ่าจริง (ค่าจำลอง) มาชิปแท็บ ⚔ เลือกกรอบได้เลย
    private static UIElement KillPreview(string style)
    {
        // Sample data is serialized and parsed back so that `KillCard` gets a `JsonElement` shaped
        // like real event data. An empty style means the card has no kill frame.
        var data = JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            v = new { name = "เพื่อน", cls = "Triceratops" },
            k = new { name = "คุณ", cls = "Tyrannosaurus" },
            style = style ?? "",
        })).RootElement.Clone();
        var card = ToastWindow.KillCard("pvp", data);
        // A fixed width keeps the card small enough to sit inside a chip.
        card.Width = 300;
        return card;
    }

    // ตัวอย่างกรอบ (ชิป)
    private static UIElement Swatch(Brush ring, string id = null)
    {
        var g = new Grid { Width = 46, Height = 46 };
        // With no ring brush the outer disc is light grey. The green inner disc is inset 6 on
        // every side, so the ring shows around it.
        g.Children.Add(new Ellipse { Fill = ring ?? new SolidColorBrush(Color.FromRgb(0xE3, 0xE6, 0xEE)) });
        g.Children.Add(new Ellipse { Margin = new Thickness(6), Fill = new SolidColorBrush(Color.FromRgb(0x2E, 0xC4, 0x7A)), Stroke = Brushes.White, StrokeThickness = 1.5 });
        // Adds the effect keyed by the frame id, sized to match the 46-unit swatch.
        FrameFx.Add(g, id, 46.0); // เอฟเฟกต์ตามกรอบนั้น
        return g;
    }

    /// <summary>
    /// A null brush renders the sample name in white, which stands for the normal colour.
    /// </summary>
    private UIElement NameSample(Brush brush) => new Border
    {
        Background = new SolidColorBrush(Color.FromRgb(0x23, 0x32, 0x5C)),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(8, 3, 8, 3),
        Child = new TextBlock { Text = "ชื่อของคุณ", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = brush ?? Brushes.White },
    };

    // ชิปแบบในรูปอ้างอิง: รูป (กรอบ/สี) บนสุด แล้วป้ายชื่อข้างล่าง — ขัดเงามน
    private UIElement Choice(UIElement picture, string label, bool on, Action pick)
    {
        // The picture sits above the label inside a rounded pill. A pink border marks the current
        // choice, and reduced opacity with no hand cursor marks a locked one.
        var body = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        body.Children.Add(new Border { Child = picture, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 5) });
        body.Children.Add(T(label, 12, FontWeights.SemiBold));
        var pill = new Border
        {
            Child = body,
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 8, 8),
            MinWidth = 96,
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)),
            BorderThickness = new Thickness(2),
            BorderBrush = on ? new SolidColorBrush(Pink) : Brushes.Transparent,
            Opacity = pick == null ? 0.45 : 1,
            Cursor = pick == null ? null : Cursors.Hand,
        };
        // A click handler is attached only when there is an action, so locked pills do nothing.
        if (pick != null) pill.MouseLeftButtonUp += (_, _) => pick();
        return pill;
    }

    // ส่งขนาดกรอบแนวนอนให้แผนที่ฝัง — หักคอลัมน์ซ้าย/การ์ดขวา/กรอบ ออกแล้ว
    private Size MapViewSize()
    {
        var host = (Page.Parent as FrameworkElement);
        // If the page has no sized host, 900 by 650 is assumed, which gives 594 by 622. Each side
        // is then raised to at least 360, so a host 500 wide yields 360 rather than 194.
        var w = (host?.ActualWidth ?? 900) - 282 - 20 - 4;
        var h = (host?.ActualHeight ?? 650) - 20 - 8;
        return new Size(Math.Max(w, 360), Math.Max(h, 360));
    }

    private UIElement MapPage()
    {
        var map = MapProvider?.Invoke();
        // Without a map provider, the page is just an empty titled card.
        if (map == null) return Card(Section("🗺", "แผนที่"), null);
        // `MapPage` runs on every visit to the tab, and the flag ensures these two handlers are
        // attached only once per window.
        if (!mapHooked)
        {
            mapHooked = true;
            // If the map is taken elsewhere while this tab is showing, the content is swapped for
            // `MapAway`.
            map.Taken += () => { if (current == "map") Page.Content = MapAway(); };
            // Window resizes are forwarded to the embedded map only while the map tab is current.
            SizeChanged += (_, _) => { if (current == "map") map.ResizeEmbedded(MapViewSize()); };
        }
        return map.Embed(MapViewSize());
    }
}
