using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SolriVan;

/// <summary>ธีมมืด: ไล่ต้นไม้ของหน้าต่างแล้วแปลงสีอ่อนเป็นสีมืด (ปิดธีม = คืนสีเดิมทุกชิ้น)</summary>
public partial class LauncherWindow
{
    /// <summary>
    /// Day value of each recoloured element, per property, and the night brush that replaced it.
    /// Night brushes go in with SetCurrentValue, so style and template triggers (hover, checked)
    /// still win while they are active.
    /// </summary>
    private readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, (object? day, object night)>> themeDay = new();

    /// <summary>Set once the hover hook below is registered (class handlers are for the app's life).</summary>
    private static bool themeHover;

    /// <summary>
    /// Properties the theme repaints, by owner type. Only backgrounds map gradients; gradient
    /// borders are frames and kill styles, which keep their colours.
    /// </summary>
    private static readonly (Type type, DependencyProperty dp, Func<Color, Color> map, bool gradients)[] ThemeProps =
    [
        (typeof(Panel), Panel.BackgroundProperty, Bg, true),
        (typeof(Border), Border.BackgroundProperty, Bg, true),
        (typeof(Border), Border.BorderBrushProperty, Line, false),
        (typeof(Control), Control.BackgroundProperty, Bg, true),
        (typeof(Control), Control.BorderBrushProperty, Line, false),
        (typeof(Control), Control.ForegroundProperty, Fg, false),
        (typeof(TextBlock), TextBlock.ForegroundProperty, Fg, false),
        (typeof(TextElement), TextElement.ForegroundProperty, Fg, false),
    ];

    /// <summary>Perceived brightness 0..1.</summary>
    private static double Luma(Color c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255;

    /// <summary>
    /// Background: light, pale colours become a dark surface of the same hue (grey and white take
    /// the night purple). Saturated and dark colours stay, so buttons and dark cards keep theirs.
    /// </summary>
    private static Color Bg(Color c)
    {
        var (h, s, v) = ToHsv(c);
        if (Luma(c) <= 0.7 || s >= 0.5) return c;
        // White gives about (38, 31, 56); a pastel keeps its hue at the same depth.
        var d = s < 0.05 ? FromHsv(255, 0.45, 0.22) : FromHsv(h, 0.45, 0.22 + (1 - v) * 0.3);
        return Color.FromArgb(c.A, d.R, d.G, d.B);
    }

    /// <summary>
    /// Text: dark colours turn light with the same hue (Ink → pale blue-grey); light text stays.
    /// </summary>
    private static Color Fg(Color c)
    {
        double y = Luma(c);
        if (y >= 0.5) return c;
        var (h, s, _) = ToHsv(c);
        var d = FromHsv(h, s * 0.4, 0.75 + (0.5 - y) * 0.5);
        return Color.FromArgb(c.A, d.R, d.G, d.B);
    }

    /// <summary>Border line: light, pale lines fade to a faint line of the same colour.</summary>
    private static Color Line(Color c)
    {
        var (_, s, _) = ToHsv(c);
        if (Luma(c) <= 0.7 || s >= 0.5) return c;
        return Color.FromArgb((byte)(c.A * 0.2), c.R, c.G, c.B);
    }

    /// <summary>เปิด/ปิดธีมมืด: เปิด = ระบายทั้งหน้าต่างตอนนี้, ปิด = คืนสีเดิมของทุกชิ้นที่เคยระบาย</summary>
    private void ApplyTheme(bool on)
    {
        dark = on;
        if (on && !themeHover)
        {
            themeHover = true;
            EventManager.RegisterClassHandler(typeof(Control), Mouse.MouseLeaveEvent, new MouseEventHandler(ThemeAfterHover), true);
        }
        if (on) { ThemePass(); return; }
        foreach (var w in touched)
            if (w.TryGetTarget(out var d)) ThemeRestore(d);
        touched.Clear();
    }

    /// <summary>ไล่ระบายทั้งหน้าต่าง (หลังเปลี่ยนหน้า) — ชิ้นที่ระบายแล้วไม่ระบายซ้ำ</summary>
    private void ThemePass()
    {
        if (!dark) return;
        ThemeWalk(this, []);
    }

    /// <summary>
    /// A hover trigger that ends puts the style's day colour back, so that control is painted
    /// again.
    /// </summary>
    private static void ThemeAfterHover(object sender, MouseEventArgs e)
    {
        if (sender is Control c && Window.GetWindow(c) is LauncherWindow { dark: true } w) w.ThemeWalk(c, []);
    }

    private void ThemeWalk(DependencyObject d, HashSet<DependencyObject> seen)
    {
        // Tag="notheme" keeps a whole subtree as it is.
        if (!seen.Add(d) || d is FrameworkElement { Tag: "notheme" }) return;
        ThemeNight(d);
        // The visual tree holds template parts; the logical tree adds text runs and content not
        // yet shown.
        if (d is Visual)
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++) ThemeWalk(VisualTreeHelper.GetChild(d, i), seen);
        foreach (var c in LogicalTreeHelper.GetChildren(d))
            if (c is DependencyObject o) ThemeWalk(o, seen);
    }

    private void ThemeNight(DependencyObject d)
    {
        // A childless border is a colour sample (swatch, bar, dot), so it keeps its colour.
        if (d is Border { Child: null }) return;
        themeDay.TryGetValue(d, out var rec);
        foreach (var (type, dp, map, gradients) in ThemeProps)
        {
            if (!type.IsInstanceOfType(d)) continue;
            var cur = d.GetValue(dp);
            // Already night, unless code has set a new brush since.
            if (rec != null && rec.TryGetValue(dp, out var was) && ReferenceEquals(was.night, cur)) continue;
            var src = DependencyPropertyHelper.GetValueSource(d, dp);
            // Bound, animated and trigger values are left alone. The window's own default text
            // colour is mapped too, since unstyled text inherits it.
            if (src.IsExpression || src.IsAnimated) continue;
            if (src.BaseValueSource is not (BaseValueSource.Local or BaseValueSource.Style or BaseValueSource.ParentTemplate
                    or BaseValueSource.DefaultStyle or BaseValueSource.ImplicitStyleReference) && d != this) continue;
            if (cur is not Brush b || NightBrush(b, map, gradients) is not { } night) continue;
            if (rec == null)
            {
                rec = [];
                themeDay.AddOrUpdate(d, rec);
                touched.Add(new WeakReference<DependencyObject>(d));
            }
            rec[dp] = (cur, night);
            d.SetCurrentValue(dp, night);
        }
    }

    /// <summary>
    /// Night copy of a brush, or null when it is not a colour brush (pictures) or is a gradient
    /// that this property keeps. Gradients with a transform (spinning frames) are kept too.
    /// </summary>
    private static Brush? NightBrush(Brush b, Func<Color, Color> map, bool gradients)
    {
        if (b is SolidColorBrush sc) return new SolidColorBrush(map(sc.Color)) { Opacity = sc.Opacity };
        if (!gradients || b is not GradientBrush g || g.ReadLocalValue(Brush.RelativeTransformProperty) != DependencyProperty.UnsetValue) return null;
        var n = g.CloneCurrentValue();
        foreach (var st in n.GradientStops) st.Color = map(st.Color);
        return n;
    }

    private void ThemeRestore(DependencyObject d)
    {
        if (!themeDay.TryGetValue(d, out var rec)) return;
        foreach (var (dp, (day, night)) in rec)
        {
            // A brush code set after the pass is kept.
            if (ReferenceEquals(d.GetValue(dp), night)) d.SetCurrentValue(dp, day);
        }
        themeDay.Remove(d);
    }

    /// <summary>
    /// `--theme-shots DIR`: opens the launcher off-screen on its start page and saves it once per
    /// theme (launcher-light.png, launcher-dark.png) plus a log, then exits.
    /// </summary>
    public static void RunThemeShots(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        var cfg = Settings.Load();
        var win = new LauncherWindow(cfg, new LiveState(), () => { }, new VoiceClient(() => cfg))
        {
            ShowInTaskbar = false, ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual,
        };
        // The constructor centres the window, so it is moved away afterwards.
        win.Left = -20000; win.Top = -20000;
        win.Show();
        var themes = new[] { ("light", false), ("dark", true) };
        int next = 0;
        var started = DateTime.UtcNow;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) =>
        {
            // The first 2.5 s let the page load its data and pictures; then one theme per tick.
            if ((DateTime.UtcNow - started).TotalMilliseconds < 2500) return;
            var (name, night) = themes[next];
            try
            {
                win.ApplyTheme(night);
                win.UpdateLayout();
                var bmp = new RenderTargetBitmap((int)Math.Ceiling(win.ActualWidth), (int)Math.Ceiling(win.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                bmp.Render(win);
                var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
                var file = System.IO.Path.Combine(dir, $"launcher-{name}.png");
                using (var fs = File.Create(file)) enc.Save(fs);
                log.Append($"{name}: OK {bmp.PixelWidth}x{bmp.PixelHeight} -> {file}\n");
            }
            catch (Exception ex) { log.Append($"{name}: FAIL {ex.Message}\n"); }
            if (++next < themes.Length) return;
            timer.Stop();
            // A failed log write is ignored so that Shutdown still runs.
            try { File.WriteAllText(System.IO.Path.Combine(dir, "theme-shots.txt"), log.ToString()); } catch { }
            win.Close();
            Application.Current.Shutdown();
        };
        timer.Start();
    }
}
