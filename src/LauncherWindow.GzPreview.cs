/*
 * Builds the animated colour previews, the game palette picker and the rainbow admin panel for the
 * launcher window. FlowPreview makes a row of rectangles and registers it in flowPreviews; one
 * shared DispatcherTimer then calls FlowTick, which recolours every registered row from a phase
 * derived from the clock or a fixed value. Rows join the list on Loaded, or at creation in clip
 * mode, and leave on Unloaded; the timer stops when the list empties. Palette cell clicks write
 * into gzMix, and the rainbow panel keeps its selection in rainbowParts and rainbowPeriod between
 * openings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shapes;
using MessageBox = System.Windows.MessageBox;
using    System.Windows.Controls.Primitives;

namespace SolriVan;

partial class LauncherWindow
{
    string[] GzStyleFields => gzClassic ? GzClassicFields : GzNewFields;
    /// <summary>
    /// In classic mode every classic field is paired with colourKey as "field:key"; otherwise
    /// colourKey is ignored and all SkinParts keys are joined with commas.
    /// </summary>
    string GzPartsFor(string colourKey) =>
        gzClassic ? string.Join(",", GzClassicFields.Select(f => f + ":" + colourKey))
                  : string.Join(",", SkinParts.Select(x => x.key));
    /// <summary>
    /// With old set, the first two characters of colourKey are replaced by "gzold", so a
    /// three-character key like "gzX" becomes "gzoldX".
    /// </summary>
    static string GzStyleArg(string colourKey, bool old) => old ? "gzold" + colourKey.Substring(2) : colourKey;
    // เลือกชุดฟิลด์/ป้าย ตามรูปแบบ "สีเก่า" (ตา+หงอน) หรือ "สีใหม่" (ทุกส่วน)
    // ใน JSON ของเกม: "gz" = สีใหม่ (ตา หงอน รายละเอียด ปาก ฟัน เล็บ ขน ...), "gzold" = สีเก่า (ตา+หงอน)
    string[] GzRowFields => SkinParts.Select(x => x.key).ToArray();   // สีใหม่ = ทุกส่วน
    /// <summary>
    /// Any field other than MaleDisplayColor must exist in SkinParts, or First throws.
    /// </summary>
    static string GzLabel(string field) => field == "MaleDisplayColor" ? "หงอน" : SkinParts.First(p => p.key == field).label;
    List<string> GzMixTokens() =>
        GzRowFields.Where(f => gzMix != null && gzMix.ContainsKey(f)).Select(f => f + ":" + gzMix[f]).ToList();
    /// <summary>
    /// Linear blend per channel: m=0 gives a, m=1 gives b; a.R=10, b.R=210, m=0.5 gives 110. The
    /// byte cast truncates, so m should stay within 0..1.
    /// </summary>
    static Color Mix(Color a, Color b, double m) =>
        Color.FromRgb((byte)(a.R + (b.R - a.R) * m), (byte)(a.G + (b.G - a.G) * m), (byte)(a.B + (b.B - a.B) * m));
    // ตี t เดียวแบบโพรไฟล์เดิม แยกว่าส่วนนี้สว่างสุดตอนไหน (ตีนตาโผล่เต็มก่อน·ส่วนลึกตามหลังทีหลัง)
    static double GzGlow(double t)
    {
        // Rises slowly to 0.6 by t=0.35 (t=0.2 gives about 0.196), ramps linearly to a peak of 1
        // at t=0.45 (t=0.4 gives 0.8), then falls linearly back to 0 at t=1.
        if (t < 0.35) return Math.Pow(t / 0.35, 2) * 0.6;
        if (t < 0.45) return 0.6 + (t - 0.35) / 0.1 * 0.4;
        return Math.Max(0, 1 - (t - 0.45) / 0.55);
    }

    void FlowTick(double? h0Fixed = null)
    {
        // h0Fixed: โหมดอัดคลิป — ตรึงเฟสเท่านั้น (GzGlow ยังต้องทำงาน ไม่งั้นตัวจะค้างที่เฉดสุดท้าย)
        var h = h0Fixed ?? (DateTime.UtcNow - flowStart).TotalSeconds / Math.Max(1, duoPeriod) % 1;
        // เดโม่: ไล่ + เรือง แบบเกม (ไม่มีสีเทา)
        var unlit = Color.FromRgb(10, 10, 12);
        foreach (var fp in flowPreviews)
        {
            // The key is unused here; h1 is the target colour c2 passed to FlowPreview.
            var (cells, _, h1, gz, mix) = fp;
            for (int i = 0; i < cells.Length; i++)
            {
                Color c;
                if (gz && mix != null) // ส่วนที่ปรับเอง: แต่ละส่วนเรืองในรอบเดียวกัน (ส่วนไหน g สูง → ผสมสีนั้นหนาขึ้น)
                {
                    // Cells beyond the chosen parts stay near-black.
                    if (i >= mix.Length) { c = Color.FromRgb(8, 8, 10); }
                    else
                    {
                        // Each cell lags the previous one by a tenth of a cycle. C# % keeps the
                        // sign, so h=0.05, i=1 gives -0.05; the +1 and second %1 wrap it to 0.95.
                        double g = GzGlow(((h - i * 0.1) % 1 + 1) % 1);
                        // Eyes never drop below a 45% blend, so they stay visibly lit while other
                        // parts fade to 8%.
                        double f = mix[i].fld == "EyesColor" ? 0.45 + 0.55 * g : 0.08 + 0.92 * g;
                        c = Mix(unlit, mix[i].live, f);
                        // Above g=0.85 the colour is pushed toward white, up to 55% at g=1;
                        // g=0.925 gives 27.5%. Classic mode never flashes.
                        if (g > 0.85 && !gzClassic) c = Mix(c, Colors.White, (g - 0.85) / 0.15 * 0.55); // ส้มแดง→(เหลือง)→ขาว
                    }
                }
                else if (gz)
                {
                    // With no custom mix, a fixed count of cells glows and cell 0 is treated as
                    // the eyes.
                    int n = gzClassic ? 2 : 6; // สีเก่า 2 ส่วน · สีใหม่ 6 ส่วน
                    if (i >= n) { c = Color.FromRgb(8, 8, 10); }
                    else
                    {
                        double g = GzGlow(((h - i * 0.1) % 1 + 1) % 1);
                        double f = i == 0 ? 0.45 + 0.55 * g : 0.08 + 0.92 * g;
                        c = Mix(unlit, h1, f);
                        if (g > 0.85 && !gzClassic) c = Mix(c, Colors.White, (g - 0.85) / 0.15 * 0.55); // ส้มแดง→(เหลือง)→ขาว
                    }
                }
                else
                {
                    // Each cell is offset by 1/length of a cycle; the cosine blend is unlit at
                    // ph=0 and full colour at ph=0.5.
                    double ph = (h + (double)i / cells.Length) % 1.0;
                    c = Mix(unlit, h1, 0.5 - 0.5 * Math.Cos(ph * 2 * Math.PI));
                }
                // โหมดอัดคลิป: เปลี่ยนสีสี่เหลี่ยมที่เรนเดอร์อยู่แล้ว ไม่ต้องจับคิว/Relayout (ต้นเหตุของการแค่กพรืด)
                var b0 = cells[i].Fill;
                // Reusing an unfrozen brush changes its colour in place instead of replacing Fill
                // each tick.
                if (b0 is SolidColorBrush sb && !sb.IsFrozen) sb.Color = c;
                else cells[i].Fill = new SolidColorBrush(c);
            }
        }
    }

    // เดโม่สีใน dialog: บล็อกสีไล่ระหว่างสีเดิม↔สีที่เลือก วนเฟส
    UIElement FlowPreview(string key, Color c2, bool gz,
        (string fld, Color live)[] mix = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0),
            Tag = "notheme" }; // เดโม่ =ดำ/เหลืองตายตัว (เกมไล่ดำ↔เหลือง ไม่ใช่ธีม) — ห้ามให้ธีมระบายทับ
        // gz: 8 ช่อง = หงอน ตา เกาะ ตา1 ตา2 ปาก ฟัน เล็บ แบบเกม · อื่น: 8 ช่อง วนไล่
        var cells = new Rectangle[Math.Max(8, mix != null ? mix.Length : 0)];
        for (int i = 0; i < cells.Length; i++)
        {
            cells[i] = new Rectangle { Width = 12, Height = 14, RadiusX = 3, RadiusY = 3,
                                       Margin = new Thickness(1, 0, 1, 0), Fill = new SolidColorBrush(Colors.Black) };
            row.Children.Add(cells[i]);
        }
        // Tooltip picks among plain cycle, custom mix (empty or listing part labels in order), and
        // the classic or new default sequence.
        row.ToolTip = !gz
            ? "ตัวอย่าง: ทุกส่วนไล่ดำ↔สี ทีละส่วน"
            : (mix != null ? (mix.Length == 0 ? "ยังไม่ได้เลือกส่วนที่เรือง"
                : "ตัวอย่างที่ปรับเอง: " + string.Join(" → ", mix.Select(m => GzLabel(m.fld)))) :
               (gzClassic ? "ตัวอย่างสีเก่า: ตา หงอน เรืองทีละส่วน ตัวดำตลอด"
                : "ตัวอย่าง: ตา หงอน รายละเอียด ปาก ฟัน เล็บ เรืองทีละส่วน วาบขาวตอนสุด ตัวดำตลอด"));
        // The value tuple compares equal only with the same cells array, so Contains and Remove
        // match this row alone.
        var entry = (cells, key, c2, gz, mix);
        if (GzShotMode) flowPreviews.Add(entry); // อัดคลิป: วิ่งตั้งแต่ตอนสร้าง ไม่รอ Loaded (คิวพารามิเตอร์บน WPF ค้างระหว่างอัดได้)
        row.Loaded += (_, _) =>
        {
            // The Contains check stops a clip-mode row, already added at creation, from being
            // listed twice.
            if (!flowPreviews.Contains(entry)) flowPreviews.Add(entry);
            // One timer serves every preview at 40 ms, about 25 ticks a second.
            flowTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            // Removing before adding keeps exactly one handler however many rows load.
            flowTimer.Tick -= FlowTimerTick;
            flowTimer.Tick += FlowTimerTick;
            flowTimer.Start();
        };
        row.Unloaded += (_, _) =>
        {
            flowPreviews.Remove(entry);
            // The timer stops only when the last preview row has unloaded.
            if (flowPreviews.Count == 0) flowTimer?.Stop();
        };
        return row;
    }

    void FlowTimerTick(object? s, EventArgs e) => FlowTick();

    UIElement GamePaletteGrid(JsonElement list)
    {
        var wrap = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var cells = new List<(Border box, string hex)>();
        foreach (var hexEl in list.EnumerateArray())
        {
            var hex = hexEl.GetString() ?? "";
            // Entries that are not exactly six characters are skipped without a cell.
            if (hex.Length != 6) continue;
            var cell = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(6), Margin = new Thickness(2),
                Background = new SolidColorBrush(Hex(hex)),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "#" + hex,
            };
            // Clicking creates gzMix if needed, sets the eyes colour, then updates the selection
            // marks and reapplies the gz stripe.
            cell.MouseLeftButtonUp += (_, _) => { gzMix ??= new(); gzMix["EyesColor"] = "#" + hex; RefreshPaletteSel(); ApplyStripe("gz", true); };
            cells.Add((cell, hex)); wrap.Children.Add(cell);
        }
        // palCells now points at this grid, so RefreshPaletteSel marks cells here.
        palCells = cells;
        RefreshPaletteSel();
        return new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 4),
            Children =
            {
                new ScrollViewer { Content = wrap, MaxHeight = 280, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                                   HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled },
                T($"สีที่เกมอนุญาตสำหรับส่วนนี้ ({cells.Count} สี)", 11, FontWeights.Normal, Soft),
            },
        };
    }

    UIElement RainbowPanel(JsonElement s)
    {
        // Stored as "parts|period", e.g. "a,b|8" gives two parts and an 8-second period.
        string cur = s.TryGetProperty("rainbow", out var r) ? r.GetString() : null;
        // Values with more than two segments are treated as off.
        if (cur != null && cur.Split('|').Length > 2) cur = null; // ค่า "bw" เก่า — ถือว่าปิด
        // Loading runs only while rainbowParts has at most one entry, so edits made earlier in the
        // session survive reopening.
        if (cur != null && rainbowParts.Count <= 1) // ครั้งแรก: โหลดค่าปัจจุบัน
        {
            var head = cur.Split('|')[0];
            rainbowParts.Clear();
            foreach (var x in head.Split(',')) rainbowParts.Add(x);
            if (cur.Contains('|') && double.TryParse(cur.Split('|')[1],
                NumberStyles.Float, CultureInfo.InvariantCulture, out var p0)) rainbowPeriod = p0;
        }

        var bg = new Border
        {
            CornerRadius = new CornerRadius(14), Padding = new Thickness(12), Margin = new Thickness(0, 14, 0, 0),
            Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(48, 255, 0, 0), 0),
                new GradientStop(Color.FromArgb(48, 255, 208, 0), 0.25),
                new GradientStop(Color.FromArgb(48, 0, 208, 96), 0.5),
                new GradientStop(Color.FromArgb(48, 0, 144, 255), 0.75),
                new GradientStop(Color.FromArgb(48, 176, 0, 255), 1)
            }, 0)
        };
        var stack = new StackPanel();
        stack.Children.Add(T(cur != null ? "🌈 สีรุ้ง (แอดมิน) · กำลังเปิดอยู่" : "🌈 สีรุ้ง (แอดมิน)", 14, FontWeights.Bold, Pink));
        stack.Children.Add(T("เลือกส่วนที่จะไล่สีรุ้งวนไปเรื่อยๆ ในเกม (ทุกคนเห็น)", 12, FontWeights.Normal, Soft));

        var partsWrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        foreach (var (key, label) in SkinParts)
        {
            var cb = new CheckBox { Content = label, IsChecked = rainbowParts.Contains(key), Margin = new Thickness(0, 2, 12, 2), FontSize = 12 };
            cb.Checked += (_, _) => rainbowParts.Add(key);
            cb.Unchecked += (_, _) => rainbowParts.Remove(key);
            partsWrap.Children.Add(cb);
        }
        stack.Children.Add(partsWrap);

        var sprow = new DockPanel();
        var speedLabel = T($"ความเร็ว: รอบละ {rainbowPeriod:0} วิ", 12, FontWeights.SemiBold);
        speedLabel.Width = 130;
        DockPanel.SetDock(speedLabel, Dock.Left);
        sprow.Children.Add(speedLabel);
        // Period snaps to whole seconds from 1 to 30.
        var slider = new Slider
        {
            Minimum = 1, Maximum = 30, Value = rainbowPeriod, IsSnapToTickEnabled = true, TickFrequency = 1,
        };
        slider.ValueChanged += (_, e) =>
        {
            rainbowPeriod = e.NewValue;
            speedLabel.Text = $"ความเร็ว: รอบละ {rainbowPeriod:0} วิ";
        };
        sprow.Children.Add(slider);
        stack.Children.Add(sprow);

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var apply = new Button
        {
            Content = cur != null ? "🌈  อัปเดตสีรุ้ง" : "🌈  เปิดสีรุ้ง",
            Style = (Style)FindResource("Pill"),
            Margin = new Thickness(0, 0, 8, 0)
        };
        // Parts are URL-escaped, and the period uses invariant culture so the decimal separator is
        // always a dot.
        apply.Click += async (_, _) => await RainbowCall(
            "&parts=" + Uri.EscapeDataString(string.Join(",", rainbowParts)) +
            "&period=" + rainbowPeriod.ToString(CultureInfo.InvariantCulture), "เปิดสีรุ้งแล้ว 🌈");
        row.Children.Add(apply);
        // The off button appears only when a rainbow setting is currently active.
        if (cur != null)
        {
            var off = new Button { Content = "⏹  ปิด (กลับสีเดิม)", Style = (Style)FindResource("Pill") };
            off.Click += async (_, _) => await RainbowCall("&off=1", "ปิดสีรุ้งแล้ว");
            row.Children.Add(off);
        }
        stack.Children.Add(row);

        bg.Child = stack;
        return bg;
    }
}
