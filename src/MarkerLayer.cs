using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace SolriVan;

/// <summary>
/// One drawing of every marker. Markers only ever MOVE (the map turning and
/// panning) and REPOINT (a player walking to a new spot), so this renders the
/// whole list by arithmetic instead of building, diffing and re-parenting
/// hundreds of Ellipse/Border/Viewbox elements on every save and scroll.
/// Bitmaps, brushes and pens are frozen and cached, and the label typeface is
/// resolved once.
/// </summary>
public sealed class MarkerLayer : FrameworkElement
{
    // Icons cached per glyph and colour.
    static readonly Dictionary<(string, Color), ImageSource> icons = new();
    static readonly Typeface EmojiFace = new(
        new FontFamily("Segoe UI Emoji, Segoe UI Symbol"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    // The app's chosen UI font resource, not a hardcoded Segoe UI: map labels
    // read in the same voice as the rest of the app.
    static readonly Typeface LabelFace = new((FontFamily)Application.Current.FindResource("UiFont"),
        FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(51, 65, 85));
    static readonly Pen Outline = new(new SolidColorBrush(Color.FromRgb(30, 41, 59)), 1.4);
    static readonly Brush WaterInk = new SolidColorBrush(Color.FromRgb(29, 78, 216));
    static readonly Brush LabelBg = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));
    static readonly Brush PlaceInk = new SolidColorBrush(Color.FromArgb(192, 226, 230, 236));
    static readonly Brush PlaceShadow = new SolidColorBrush(Color.FromArgb(112, 15, 23, 42));
    static readonly Brush MinorInk = new SolidColorBrush(Color.FromRgb(11, 15, 25));
    static readonly Brush EventRingFill = new SolidColorBrush(Color.FromArgb(38, 249, 115, 22));
    static readonly Pen EventRingPen = new(
        new SolidColorBrush(Color.FromRgb(249, 115, 22)), 3) { DashStyle = new DashStyle([2.5, 1.5], 0) };
    static readonly Brush FruitRingFill = new SolidColorBrush(Color.FromArgb(46, 16, 185, 129));
    static readonly Pen FruitRingPen = new(
        new SolidColorBrush(Color.FromRgb(16, 185, 129)), 3) { DashStyle = new DashStyle([2.5, 1.5], 0) };
    static readonly Brush WaterHalo = new SolidColorBrush(Color.FromArgb(176, 15, 42, 74));
    static readonly Brush MinorHalo = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255));
    const double PlayerR = 16;
    static readonly Pen PlayerRing = new(Brushes.White, 2.5);
    static readonly Dictionary<string, ImageSource> portraits = new();
    /// <summary>
    /// Keyed by the brush itself, so each distinct brush gets one pen.
    /// </summary>
    static readonly Dictionary<Brush, Pen> framePens = new();

    // Base drawings the pack ships, by codepoint and colour, used for tinting.
    static readonly string[] Shipped = ["1f996-C09AF0", "1f996-FF5FA3", "1f996-E5484D", "1f995-A7D88F", "1f995-F2C27A", "1f995-7BC86C"];

    static MarkerLayer()
    {
        Ink.Freeze();
        WaterInk.Freeze();
        LabelBg.Freeze();
        PlaceInk.Freeze();
        PlaceShadow.Freeze();
        MinorInk.Freeze();
        MinorHalo.Freeze();
        Outline.Freeze();
        PlayerRing.Freeze();
    }

    /// <summary>
    /// A marker's icon: the pack's own drawing in the marker's color, else a
    /// tinted rendering of a shipped drawing of the same glyph, else null.
    /// </summary>
    public static ImageSource Icon(string glyph, Color color)
    {
        if (icons.TryGetValue((glyph, color), out var hit)) return hit;
        // The file stem is each rune in lowercase hex joined by "_", with U+FE0F dropped. For
        // example, runes 0x1F600 and 0xFE0F give "1f600".
        var cp = string.Join("_", glyph.EnumerateRunes().Where(r => r.Value != 0xFE0F)
                                       .Select(r => r.Value.ToString("x")));
        // A missing pack resource throws, so the catch falls back to tinting. Whatever comes back,
        // null included, is cached, so each glyph and colour pair is resolved once.
        try
        {
            // The colour suffix is uppercase RRGGBB and alpha is ignored. For example, R=1, G=171,
            // B=255 gives "-01ABFF".
            var colored = new BitmapImage(new Uri(
                $"pack://application:,,,/Assets/markers/{cp}-{color.R:X2}{color.G:X2}{color.B:X2}.png"));
            colored.Freeze();
            return icons[(glyph, color)] = colored;
        }
        catch { return icons[(glyph, color)] = Tinted(cp, color); }
    }

    /// <summary>A cached, frozen frame pen for the given brush.</summary>
    static Pen FramePen(Brush b)
    {
        if (framePens.TryGetValue(b, out var pen)) return pen;
        pen = new Pen(b, 4.5);
        // A brush that cannot be frozen leaves its pen unfrozen too. The pen is still cached.
        if (pen.CanFreeze) pen.Freeze();
        return framePens[b] = pen;
    }

    /// <summary>A cached portrait, or null when the class ships none.</summary>
    public static ImageSource? Portrait(string cls)
    {
        if (portraits.TryGetValue(cls, out var hit)) return hit;
        try
        {
            var b = new BitmapImage(new Uri($"pack://application:,,,/Assets/dinos/{cls}.png"));
            b.Freeze();
            return portraits[cls] = b;
        }
        catch { return portraits[cls] = null; }
    }

    /// <summary>The drawing's own luminance, colorized.</summary>
    static ImageSource? Tinted(string cp, Color color)
    {
        // The trailing "-" stops a shorter codepoint from matching a longer one. The first shipped
        // drawing of the glyph is used whatever its colour, since tinting replaces that colour.
        var name = Shipped.FirstOrDefault(n => n.StartsWith(cp + "-", StringComparison.OrdinalIgnoreCase));
        if (name is null) return null;
        try
        {
            // Converting to Bgra32 fixes the byte order to B, G, R, A for every pixel, which the
            // loop's weights depend on.
            var src = new FormatConvertedBitmap(
                new BitmapImage(new Uri($"pack://application:,,,/Assets/markers/{name}.png")),
                PixelFormats.Bgra32, null, 0);
            int w = src.PixelWidth, h = src.PixelHeight;
            var px = new byte[w * h * 4];
            src.CopyPixels(px, w * 4, 0);
            // Blue is weighted 0.11, green 0.59 and red 0.30, then boosted by 1.35 and clamped.
            // Alpha is never touched, so the shape is kept. A grey of 128 gives l≈0.678, so a red
            // channel of 200 becomes 135.
            for (int i = 0; i < px.Length; i += 4)
            {
                // luminance × the color
                double l = (0.11 * px[i] + 0.59 * px[i + 1] + 0.30 * px[i + 2]) / 255.0 * 1.35;
                px[i] = (byte)Math.Min(255, l * color.B);
                px[i + 1] = (byte)Math.Min(255, l * color.G);
                px[i + 2] = (byte)Math.Min(255, l * color.R);
            }
            var img = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    /// <summary>A standalone element for one marker: its icon, else a flat dot.</summary>
    public static FrameworkElement Element(string glyph, Color color, double size)
    {
        var icon = Icon(glyph, color);
        if (icon is not null)
            return new Image
            {
                Source = icon, Width = size, Height = size,
                RenderTransform = new TranslateTransform(-size / 2, -size / 2)
            };
        return new Ellipse
        {
            Width = size * 0.6, Height = size * 0.6, Fill = new SolidColorBrush(color),
            Stroke = Outline.Brush, StrokeThickness = 1.4,
            RenderTransform = new TranslateTransform(-size * 0.3, -size * 0.3)
        };
    }

    // Fills per colour, frozen and cached.
    readonly Dictionary<Color, Brush> fills = new();

    /// <summary>
    /// Marks, Scale and Area are plain properties, so changing them does not redraw. The owner
    /// calls InvalidateVisual. Marks draw in list order, so later ones paint on top.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var m in Marks)
        {
            // Img is in unscaled map coordinates. Near applies the same Scale, so both agree on
            // positions.
            var at = new Point(m.Img.X * Scale, m.Img.Y * Scale);
            // Only the centre point is tested, so a marker centred just outside Area is skipped
            // even if its icon would overlap.
            if (!Area.IsEmpty && !Area.Contains(at))
                continue;              // outside the area: not drawn
            if (m.IsLabel)
            {
                if (m.Minor)
                {
                    // MinorFrom defaults to double.MaxValue, so minor labels stay hidden until it
                    // is set.
                    if (Scale < MinorFrom) continue;
                    // This first text is the halo, drawn at four 1-pixel offsets. The dark text
                    // must be drawn after it to sit on top.
                    var t = new FormattedText(m.Name, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                        LabelFace, 11, MinorHalo, dpi);
                    var tp = new Point(at.X - t.Width / 2, at.Y - t.Height / 2);
                    // A pale halo drawn around dark text.
                    (int dx, int dy)[] out8 = [(-1,0),(1,0),(0,-1),(0,1)];
                    foreach (var (dx, dy) in out8)
                        dc.DrawText(t, new Point(tp.X + dx, tp.Y + dy));
                    dc.DrawText(new FormattedText(m.Name, CultureInfo.CurrentUICulture,
                        FlowDirection.LeftToRight, LabelFace, 11, MinorInk, dpi), tp);
                    continue;
                }
                // The shadow is drawn 1 pixel down and right before the light text.
                if (!m.Water)    // places: a dark shadow under light text
                {
                    var t = new FormattedText(m.Name, CultureInfo.CurrentUICulture,
                        FlowDirection.LeftToRight, LabelFace, 12, PlaceShadow, dpi);
                    var tp = new Point(at.X - t.Width / 2, at.Y - t.Height / 2);
                    dc.DrawText(t, new Point(tp.X + 1, tp.Y + 1));
                    dc.DrawText(new FormattedText(m.Name, CultureInfo.CurrentUICulture,
                        FlowDirection.LeftToRight, LabelFace, 12, PlaceInk, dpi), tp);
                    continue;
                }
                // Water: white text inside a dark-blue halo.
                if (m.Water)
                {
                    var t = new FormattedText(m.Name, CultureInfo.CurrentUICulture,
                        FlowDirection.LeftToRight, LabelFace, 11, WaterHalo, dpi);
                    var tp = new Point(at.X - t.Width / 2, at.Y - t.Height / 2);
                    (int dx, int dy)[] out8 = [(-1,0),(1,0),(0,-1),(0,1)];
                    foreach (var (dx, dy) in out8)
                        dc.DrawText(t, new Point(tp.X + dx, tp.Y + dy));
                    dc.DrawText(new FormattedText(m.Name, CultureInfo.CurrentUICulture,
                        FlowDirection.LeftToRight, LabelFace, 11, Brushes.White, dpi), tp);
                    continue;
                }
            }
            else
            {
                // The per-instance fill cache grows by one brush for each distinct colour seen.
                if (!fills.TryGetValue(m.Color, out var fill))
                {
                    fill = new SolidColorBrush(m.Color);
                    fill.Freeze();
                    fills[m.Color] = fill;
                }
                // A non-null Label makes a player token, and Ring is then ignored.
                if (m.Label is not null)    // a player token: dot + class + name
                {
                    if (m.Frame is not null) dc.DrawEllipse(fill, FramePen(m.Frame), at, 17, 17);
                    else dc.DrawEllipse(fill, PlayerRing, at, PlayerR, PlayerR);
                    // A 28-pixel portrait sits inset 2 pixels inside the 32-pixel disc. Without a
                    // portrait, Glyph must be non-null, because Icon reads its runes.
                    if (m.Portrait is not null && Portrait(m.Portrait) is { } portrait)
                        dc.DrawImage(portrait, new Rect(at.X - PlayerR + 2, at.Y - PlayerR + 2, 28, 28));
                    else if (Icon(m.Glyph!, m.Color) is { } fallback)
                        dc.DrawImage(fallback, new Rect(at.X - PlayerR + 3, at.Y - PlayerR + 3, 26, 26));
                    var ft = new FormattedText(m.Label!, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                               LabelFace, 11, m.NameBrush ?? Ink, dpi);
                    if (m.NameBrush is not null) ft.SetFontWeight(FontWeights.ExtraBold);
                    // The pill adds 5 pixels of padding on each side and sits 2 pixels below the
                    // disc. Text 40 wide gives a 50-wide pill starting 25 left of centre.
                    var rect = new Rect(at.X - ft.Width / 2 - 5, at.Y + PlayerR + 2, ft.Width + 10, ft.Height + 2);
                    dc.DrawRoundedRectangle(LabelBg, null, rect, 7, 7);
                    dc.DrawText(ft, new Point(rect.X + 5, rect.Y + 1));
                    continue;
                }
                var icon = Icon(m.Glyph!, m.Color);
                // Ring is a radius in drawn pixels, not multiplied by Scale, so the zone keeps its
                // size on screen when zooming. Its icon is 36 pixels rather than GlyphSize.
                if (m.Ring > 0) // event objective: the zone ring behind the marker's icon
                {
                    if (m.GreenRing)
                        dc.DrawEllipse(FruitRingFill, FruitRingPen, at, m.Ring, m.Ring);
                    else
                        dc.DrawEllipse(EventRingFill, EventRingPen, at, m.Ring, m.Ring);
                    if (icon is not null) dc.DrawImage(icon, new Rect(at.X - 18, at.Y - 18, 36, 36));
                }
                else if (icon is not null)
                {
                    dc.DrawImage(icon, new Rect(at.X - GlyphSize / 2, at.Y - GlyphSize / 2, GlyphSize, GlyphSize));
                }
                else
                {
                    dc.DrawEllipse(fill, Outline, at, 7, 7);
                }
            }
        }
    }

    /// <summary>The nearest marker within 12 pixels of <paramref name="p"/>,
    /// or null.</summary>
    public Mark? Near(Point p)
    {
        Mark? best = null;
        // Squared distances are compared, so 12 pixels becomes 144. The strict < keeps the earlier
        // mark on a tie. Area and MinorFrom are not applied, so hidden marks can still be found.
        double bestD = 12 * 12;
        foreach (var m in Marks)
        {
            double dx = m.Img.X * Scale - p.X, dy = m.Img.Y * Scale - p.Y, d = dx * dx + dy * dy;
            if (d < bestD) { bestD = d; best = m; }
        }
        return best;
    }

    /// <summary>One record per marker: everything the renderer needs, values
    /// the producer handed over as is.</summary>
    public sealed record Mark(Point Img, string? Glyph, Color Color, string? Name,
        bool IsLabel, bool Water,
        string? Portrait = null, string? Label = null, Brush? Frame = null,
        Brush? NameBrush = null, bool Minor = false, double Ring = 0,
        bool GreenRing = false);
    public List<Mark> Marks { get; } = new();
    public double Scale { get; set; } = 1;
    // Minor labels show once Scale reaches this; hidden below.
    public double MinorFrom { get; set; } = double.MaxValue;
    // Draws only the markers inside this area (scaled coordinates). Empty
    // draws everything.
    public Rect Area { get; set; } = Rect.Empty;
    // Drawn size of a plain marker icon.
    public const double GlyphSize = 24;
}
