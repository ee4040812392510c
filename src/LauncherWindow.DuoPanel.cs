/*
 * Builds the Godzilla glowing-skin panel from the server's "rainbow" skin line, and renders that
 * panel offscreen as a one-shot mode. DuoPanel splits the line on '|' into a per-part list, a
 * period and a style token. When the line differs from the one last seen, it resets the shared
 * fields gzMix and gzClassic. It then builds cards, per-part colour rows, an apply button, pace
 * buttons and an off button. Local clicks change gzMix or gzClassic and rebuild the panel through
 * Show(current); server actions go through GzApply, GzApplyMix or GzRainbow. RunGzShot feeds fixed
 * sample lines through DuoPanel and writes PNGs plus a log.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Drawing.Drawing2D;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using Forms = System.Windows.Forms;

namespace SolriVan;

/// <summary>Launcher window (WPF).</summary>
public partial class LauncherWindow : Window
{
    /// <summary>
    /// Posts with an empty body to SkinUrl("/rainbow", extra) with an 8-second timeout. On success,
    /// skinMsg becomes okMsg; on a non-success status, it becomes the server's response body; on
    /// any exception, including the timeout, it becomes a Thai prefix plus the exception message.
    /// LoadSkin sits outside the try, so it runs after every outcome.
    /// </summary>
    private async Task RainbowCall(string extra, string okMsg)
    {
        try { using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) }; var resp = await http.PostAsync(SkinUrl("/rainbow", extra), null); skinMsg = resp.IsSuccessStatusCode ? okMsg : await resp.Content.ReadAsStringAsync(); }
        catch (Exception ex) { skinMsg = "เชื่อมต่อเซิร์ฟไม่ได้: " + ex.Message; }
        await LoadSkin(false, false);
    }

    /// <summary>
    /// Built anew on every Show(current). Each rebuild reads the same skin element, so the state
    /// kept across rebuilds lives in gzStyleSeenState, gzMix and gzClassic.
    /// </summary>
    private UIElement DuoPanel(System.Text.Json.JsonElement s)
    {
        var rainbow = s.TryGetProperty("rainbow", out var r) ? r.GetString() : null;
        var parts = rainbow?.Split('|');
        // Only a gz* token in the third field can be a Godzilla style.
        var rawStyle = parts is { Length: > 2 } && parts[2].StartsWith("gz") ? parts[2] : null;
        var isOldStyle = rawStyle?.StartsWith("gzold") == true;
        // The old form maps onto its base name by dropping the five-character "gzold" prefix. For
        // example, "gzoldpurple" gives isOldStyle true and running "gzpurple", while "gzgold"
        // passes through unchanged. Running stays null when the line has no gz style.
        var running = rawStyle is null ? null : isOldStyle ? "gz" + rawStyle[5..] : rawStyle;   // running = the base gz name
        // The reset runs only when the skin line changes. Rebuilds caused by swatch or toggle
        // clicks see the same line, so the user's unsaved edits in gzMix and gzClassic survive.
        // When running is null, gzClassic keeps whatever value it had.
        if (rainbow != gzStyleSeenState)
        {
            gzStyleSeenState = rainbow;
            gzMix = null;
            if (running is not null) gzClassic = isOldStyle;   // land on whichever look you're wearing
        }

        var box = new Border
        {
            CornerRadius = new CornerRadius(14), Padding = new Thickness(14), Margin = new Thickness(0, 14, 0, 0),
            Background = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(0x55, 0x0a, 0x0a, 0x0c),
                System.Windows.Media.Color.FromArgb(0x40, 0x30, 0x10, 0x40), 0),
        };
        var stack = new StackPanel();

        // header
        stack.Children.Add(T("🦖 สกินเรืองแสง Godzilla", 16, FontWeights.Bold, Pink));
        stack.Children.Add(T("ตัวดำสนิท ส่วนที่เรืองแสงไล่จากหัวไปหาง · ทุกคนในเกมเห็น", 12, FontWeights.Normal, Soft));
        stack.Children.Add(T("🔒 ตอนนี้เฉพาะแอดมิน · เปิดให้ผู้เล่นผ่านกล่องสุ่มสกินเร็วๆ นี้", 11.5, FontWeights.SemiBold, System.Windows.Media.Color.FromRgb(245, 158, 11)));
        var picLbl = T("① เลือกชุดก่อน", 13, FontWeights.Bold);
        picLbl.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(picLbl);

        var toggle = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // These buttons only flip gzClassic and rebuild; nothing is sent to the server until a
        // card or the apply button is used.
        foreach (var (text, classic) in new[] { ("สีปัจจุบัน (สีเยอะ)", false), ("สีเก่า (ก่อนปรับ)", true) })
        {
            var b = new Button { Content = text, Style = (Style)FindResource(gzClassic == classic ? "PillPrimary" : "Pill"), Height = 30, Margin = new Thickness(0, 0, 6, 0) };
            b.Click += (_, _) => { gzClassic = classic; Show(current); };
            toggle.Children.Add(b);
        }
        stack.Children.Add(toggle);
        stack.Children.Add(T(gzClassic
            ? "สีเก่า (ก่อน 7 พ.ย.): ตัวดำ การ์ดเรือง ตา กับ หงอน ไม่มีวาบขาว · ปรับเองได้ทุกส่วน"
            : "สีปัจจุบัน: ตัวดำ การ์ดเรือง ตา หงอน รายละเอียด ปาก ฟัน เล็บ วาบขาวตอนชาร์จเต็ม · ปรับเองได้ทุกส่วน",
            11.5, FontWeights.Normal, Soft));
        var pick = T("② ใส่สีทั้งชุดจากการ์ด หรือ ③ ปรับเองทีละส่วนด้านล่าง (ในหมวดที่เลือก)", 13, FontWeights.Bold);
        pick.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(pick);
        var cards = new WrapPanel { Margin = new Thickness(0, 10, 0, 4) };
        foreach (var (k, bg, by) in GzSets)
        {
            // A card counts as worn only if its key is the running style and every non-empty entry
            // in the part list ends with ":" plus that key. The k == running test short-circuits
            // first, so parts is non-null whenever it is read. A bare field list such as
            // "BodyColor,FlankColor|4.0|gzred" marks no card, because "BodyColor" lacks the
            // ":gzred" suffix.
            var on = k == running && parts![0].Split(',', StringSplitOptions.RemoveEmptyEntries).All(p => p.EndsWith(":" + k));
            var cv = new StackPanel { Width = 132 };
            cv.Children.Add(new TextBlock { Text = bg, Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 14, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            cv.Children.Add(FlowPreview(k, by, true));
            // The worn card's button is disabled and styled plainly, so re-applying the same set
            // isn't offered.
            var b = new Button { Content = on ? "✓ กำลังใช้" : "ใส่", Style = (Style)FindResource(on ? "Pill" : "PillPrimary"), Height = 30, Margin = new Thickness(0, 8, 0, 0), IsEnabled = !on };
            // The finally block resets pillInPlace and disposes the watch even when GzApply
            // throws.
            b.Click += async (_, _) => { var watch = StartPillProgress(); try { await GzApply(k, bg); } finally { pillInPlace = false; watch.Stop(); watch.Dispose(); } };
            cv.Children.Add(b);
            // The card's gradient runs from near-black to the card colour at a quarter of each
            // channel; for example, R=200 gives 50. A worn card gets a thicker white border
            // instead of its own colour.
            cards.Children.Add(new Border
            {
                Child = cv, CornerRadius = new CornerRadius(14), Padding = new Thickness(10), Margin = new Thickness(0, 0, 10, 10),
                Background = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(12, 12, 16), System.Windows.Media.Color.FromArgb(255, (byte)(by.R / 4), (byte)(by.G / 4), (byte)(by.B / 4)), 90),
                BorderBrush = new SolidColorBrush(on ? System.Windows.Media.Colors.White : by),
                BorderThickness = new Thickness(on ? 2.5 : 1.2),
            });
        }
        stack.Children.Add(cards);

        // Build the editable mix from the exact per-part entries ("BodyColor:gzred,...") of the running skin.
        var showExact = running is not null && parts![0].Contains(':');
        // The mix is built only when it is null, which happens after the reset above or when the
        // caller passed none. A mix already filled by swatch clicks, or preset by RunGzShot, is
        // kept.
        if (gzMix == null)
        {
            gzMix = new();
            foreach (var ent in showExact ? parts![0].Split(',') : Array.Empty<string>())
            {
                var kv = ent.Split(':');
                // Entries that don't split into exactly two pieces are skipped; a repeated field
                // keeps its last value.
                if (kv.Length == 2) gzMix[kv[0]] = kv[1];
            }
            // no per-part entries: seed a uniform mix across ALL parts with the running style
            if (gzMix.Count == 0)
                foreach (var f in GzStyleFields) gzMix[f] = running ?? "gzred";
        }

        stack.Children.Add(T(gzClassic ? "③ ปรับเอง (สีเก่า): เลือกสีให้แต่ละส่วน (ผสมได้) · — = ไม่เรือง (ดำ)" : "③ ปรับเอง (สีปัจจุบัน): เลือกสีให้แต่ละส่วน (ผสมได้) · — = ไม่เรือง (ดำ)", 13, FontWeights.Bold));

        // Stops follow GzRowFields order, not mix order: each part in the mix, with the colour of
        // the GzSets entry it names ("" or an unknown key gives a transparent black stop).
        var previewStops = GzRowFields.Where(f => gzMix.ContainsKey(f))
                                      .Select(f => (f, GzSets.FirstOrDefault(g => g.k == gzMix[f]).hx)).ToArray();
        var customPreview = FlowPreview("mix", System.Windows.Media.Colors.Black, true, previewStops);
        // Alignment is set only when FlowPreview returns a FrameworkElement; otherwise the preview
        // is added as is.
        if (customPreview is FrameworkElement pfe) pfe.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        stack.Children.Add(customPreview);

        var rows = new StackPanel { Margin = new Thickness(0, 4, 0, 6) };
        foreach (var fld in GzRowFields)
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            var lbl = T(GzLabel(fld), 12.5, FontWeights.SemiBold); lbl.Width = 100; lbl.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            row.Children.Add(lbl);
            // A field missing from the mix leaves cur null, which highlights the "—" swatch, the
            // same as an explicit "".
            gzMix.TryGetValue(fld, out var cur);
            // A "—" option with key "" and a dark swatch is prepended to the GzSets colours.
            // Picking it stores "" in gzMix rather than removing the key, so the part stays in the
            // mix and shows in the preview as a transparent black stop.
            foreach (var (k, bg, hx) in new[] { ("", "—", System.Windows.Media.Color.FromRgb(24, 24, 28)) }.Concat(GzSets))
            {
                var on = (cur ?? "") == k;
                var b = new Button
                {
                    Content = k == "" ? "—" : "", ToolTip = k == "" ? "ไม่เรือง" : bg,
                    Width = 30, Height = 24, Margin = new Thickness(0, 0, 6, 0),
                    Foreground = Brushes.White, Background = new SolidColorBrush(hx),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    BorderBrush = on ? Brushes.White : new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x55, 0xff, 0xff, 0xff)),
                    BorderThickness = new Thickness(on ? 2.5 : 1),
                };
                b.Click += (_, _) =>
                {
                    // The change is local to gzMix; Show(current) redraws the rows and preview,
                    // and the reset above doesn't fire because the skin line is unchanged.
                    gzMix[fld] = k;
                    Show(current);
                };
                row.Children.Add(b);
            }
            rows.Children.Add(row);
        }
        stack.Children.Add(rows);

        var apply = new Button { Content = gzClassic ? "ใส่สีเก่าที่ปรับเอง" : "ใส่แบบที่เลือก", Style = (Style)FindResource("PillPrimary"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
        apply.Click += async (_, _) =>
        {
            // Same progress pattern as the card buttons: pillInPlace is cleared and the watch is
            // stopped and disposed even if GzApplyMix throws.
            var watch = StartPillProgress();
            try { await GzApplyMix(); }
            finally { pillInPlace = false; watch.Stop(); watch.Dispose(); }
        };
        stack.Children.Add(apply);

        var pace = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
        pace.Children.Add(T("จังหวะ  ", 12.5, FontWeights.SemiBold));
        // The pace options are periods in seconds, so a smaller number means faster.
        foreach (var (label, v) in new[] { ("ช้า", 6.0), ("ปกติ", 4.0), ("เร็ว", 2.0) })
        {
            // The current pace is matched within 0.01 rather than with ==, because duoPeriod is a
            // double.
            var b = new Button { Content = label, Style = (Style)FindResource(Math.Abs(duoPeriod - v) < 0.01 ? "PillPrimary" : "Pill"), Height = 28, Margin = new Thickness(0, 0, 6, 0) };
            b.Click += async (_, _) => { await GzRainbow("", label, v); };
            pace.Children.Add(b);
        }
        stack.Children.Add(pace);
        // The remove button appears only while a gz style is being worn.
        if (running is not null)
        {
            var off = new Button { Content = "ถอดสกินเรืองแสง (กลับสีเดิม)", Style = (Style)FindResource("Pill"), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            off.Click += async (_, _) => { await GzRainbow("&off=1", "ถอดแล้ว"); };
            stack.Children.Add(off);
        }

        box.Child = stack;
        return box;
    }

    /// <summary>Headless render for the design loop: `--gzshot path.png` builds the duo panel offscreen for a set of
    /// sample skins and saves a PNG per case plus a text log next to the given path.</summary>
    public static void RunGzShot(string png)
    {
        // Set before the window is constructed, so the window is built with the static flag
        // already on.
        GzShotMode = true;
        // GetFullPath anchors a bare file name to the current directory, so GetDirectoryName
        // yields a directory. For "shots/a.png", the outputs are "shots/a-new-card.png" and so on,
        // plus "shots/a.txt".
        var dir = Path.GetDirectoryName(Path.GetFullPath(png))!;
        Directory.CreateDirectory(dir);
        var baseName = Path.Combine(dir, Path.GetFileNameWithoutExtension(png));
        var log = new System.Text.StringBuilder();
        var cfg = Settings.Load();
        // The window is never shown; it serves only to supply DuoPanel and its shared fields.
        var win = new LauncherWindow(cfg, new LiveState(), () => { }, new VoiceClient(() => cfg));
        // Several cases pass a classic flag opposite to their style to test the reset. For
        // example, "new-card" wears gzred with Classic true, and the reset lands on false. The
        // last case has no skin line but a preset mix: its null line equals the cleared
        // gzStyleSeenState, so no reset runs and the preset mix and Classic true survive.
        var cases = new (string Tag, string? Rainbow, bool Classic, Dictionary<string, string>? Mix)[]
        {
            ("new-card",       "BodyColor,FlankColor,UnderbellyColor,MarkingsColor,Detail1Color,MaleDisplayColor,EyesColor,MouthColor,TeethColor,ClawsColor|4.0|gzred", true,  null),
            ("old-card",       "EyesColor:gzpurple,MaleDisplayColor:gzpurple|4.0|gzoldpurple",                                                                        false, null),
            ("old-custom",     "EyesColor:gzred,MaleDisplayColor:gzblue|4.0|gzoldred",                                                                               false, null),
            ("new-custom",     "EyesColor:gzgold,MaleDisplayColor:gzred,Detail1Color:gzblue,MouthColor:gzred,TeethColor:gzpurple,ClawsColor:gzblue|4.0|gzgold",       true,  null),
            ("new-2parts",     "EyesColor:gzred,MaleDisplayColor:gzblue|4.0|gzred",                                                                                  true,  null),
            ("old-custom-all", "BodyColor:gzpurple,FlankColor:gzpurple,MarkingsColor:gzblue,Detail1Color:gzblue,MaleDisplayColor:gzred,EyesColor:gzred,ClawsColor:gzgold|4.0|gzoldpurple", false, null),
            ("new-custom-all", "BodyColor:gzgold,UnderbellyColor:gzred,Detail1Color:gzblue,MaleDisplayColor:gzred,EyesColor:gzgold,TeethColor:gzpurple|4.0|gzgold", true,  null),
            ("old-off-picking", null, true,  new Dictionary<string, string> { ["EyesColor"] = "gzblue", ["MaleDisplayColor"] = "gzred" }),
        };
        foreach (var (tag, line, classic, mix) in cases)
        {
            try
            {
                // Emptied before each case so entries left from the previous case don't carry into
                // this render.
                win.flowPreviews.Clear();
                win.gzClassic = classic;
                win.gzStyleSeenState = null;           // a skin line forces the "land on your current look" reset
                win.gzMix = mix;
                // Serialize escapes the line as a JSON string literal. Clone detaches the element
                // from its JsonDocument so it stays usable afterwards.
                var s = JsonDocument.Parse(line == null ? "{}" : "{\"rainbow\":" + JsonSerializer.Serialize(line) + "}").RootElement.Clone();
                var content = win.DuoPanel(s);
                var border = new Border { Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(247, 242, 248)), Padding = new Thickness(18), Width = 700, Child = content };
                if (Application.Current.TryFindResource("UiFont") is FontFamily fam) TextElement.SetFontFamily(border, fam);
                // The panel is never in a shown window, so measure (at fixed width and unbounded
                // height), arrange and update are run by hand before rendering.
                border.Measure(new Size(700, double.PositiveInfinity));
                border.Arrange(new Rect(border.DesiredSize));
                border.UpdateLayout();
                win.FlowTick(0.44);                    // a moment into the flow, so colour should be VISIBLY mid-travel
                border.UpdateLayout();
                // Rendered at 96 DPI, so one pixel equals one layout unit; sizes are rounded up so
                // no edge is cut off.
                var bmp = new RenderTargetBitmap((int)Math.Ceiling(border.ActualWidth), (int)Math.Ceiling(border.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bmp.Render(border);
                var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
                var outp = $"{baseName}-{tag}.png";
                using (var fs = File.Create(outp)) enc.Save(fs);
                log.Append($"{tag}: classic={win.gzClassic} mix={string.Join(",", win.GzMixTokens())} rows={string.Join(",", win.GzRowFields)} -> {outp}\n");
            }
            catch (Exception ex) { log.Append($"{tag}: ERROR {ex}\n"); }
        }
        File.WriteAllText(baseName + ".txt", log.ToString());
        // Shuts the application down, since this mode renders once and exits.
        Application.Current.Shutdown();
    }
}
