using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace SolriVan;

/// <summary>
/// Shared cosmetic layer for the PGU Map and the minimap. Draws dropped pins and the party from
/// one copy of server map data, using the same coordinate conversion the trackers use.
/// </summary>
public sealed class MarkerLayer : FrameworkElement
{
    private static readonly Typeface EmojiFace = new(
        new FontFamily("Segoe UI Emoji, Segoe UI Symbol"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface LabelFace = new(
        (FontFamily)Application.Current.FindResource("UiFont"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x55));
    private static readonly Brush WaterInk = new SolidColorBrush(Color.FromRgb(0x1D, 0x4E, 0xD8));
    private static readonly Brush LabelBg = new SolidColorBrush(Color.FromArgb(200, 0xFF, 0xFF, 0xFF));
    public const double GlyphSize = 24;

    // Dropped pins draw a colour PNG per glyph and colour, so each keeps its own colour.
    // A failed/absent asset falls back to a solid dot.
    private static readonly Pen Outline = new(new SolidColorBrush(Color.FromRgb(0x1E, 0x29, 0x3B)), 1.4);
    private static readonly Dictionary<(string, Color), ImageSource?> icons = [];
    private const double PlayerR = 16;
    private static readonly Pen PlayerRing = new(Brushes.White, 2.5);
    // Cached per-class portrait icons for our own party members.
    private static readonly Dictionary<string, ImageSource?> portraits = [];

    /// <summary>
    /// Frozen brushes and pens can be shared across every render and skip change tracking; the
    /// statics live for the whole process.
    /// </summary>
    static MarkerLayer()
    {
        Ink.Freeze();
        WaterInk.Freeze();
        LabelBg.Freeze();
        Outline.Freeze();
        PlayerRing.Freeze();
    }

    /// <summary>Our own party members use the same dino portraits as the PGU Map.</summary>
    private static ImageSource? Portrait(string cls)
    {
        if (portraits.TryGetValue(cls, out var hit)) return hit;
        try
        {
            var img = new BitmapImage(new Uri($"pack://application:,,,/Assets/dinos/{cls}.png"));
            img.Freeze();
            hit = img;
        }
        catch { hit = null; }
        // Failures are cached as null too, so a missing portrait costs one failed load rather than
        // one per frame.
        return portraits[cls] = hit;
    }

    public static ImageSource? Icon(string glyph, Color color)
    {
        if (icons.TryGetValue((glyph, color), out var hit)) return hit;
        // The file name is each rune's code point in lowercase hex joined by "_", with U+FE0F
        // dropped, so a glyph with or without that selector finds the same asset.
        var file = string.Join("_", glyph.EnumerateRunes().Where(r => r.Value != 0xFE0F).Select(r => r.Value.ToString("x")));
        try
        {
            var img = new BitmapImage(new Uri($"pack://application:,,,/Assets/markers/{file}-{color.R:X2}{color.G:X2}{color.B:X2}.png"));
            img.Freeze();
            hit = img;
        }
        catch { hit = null; }
        // The key pairs glyph and colour because each colour has its own PNG; a miss is cached as
        // null and the caller falls back to a dot.
        return icons[(glyph, color)] = hit;
    }

    /// <summary>Builds the icon as a WPF element, for reuse in the pin dropdown.</summary>
    public static FrameworkElement Element(string glyph, Color color, double size)
    {
        var icon = Icon(glyph, color);
        if (icon != null)
            return new System.Windows.Controls.Image { Source = icon, Width = size, Height = size,
                RenderTransform = new TranslateTransform(-size / 2, -size / 2) };
        // Fallback dot is 0.6 of the slot, offset by 0.3 of it, so it stays centred on the same
        // point the image would be; size 24 gives a 14.4 dot shifted by 7.2.
        var ellipse = new Ellipse { Width = size * 0.6, Height = size * 0.6, Fill = new SolidColorBrush(color), Stroke = Outline.Brush, StrokeThickness = 1.4 };
        ellipse.RenderTransform = new TranslateTransform(-size * 0.3, -size * 0.3);
        return ellipse;
    }

    /// <summary>Cosmetic records only.</summary>
    public sealed record Mark(Point Img, string Glyph, Color Color, string Name, bool IsLabel, bool Water,
        string? Portrait = null, string? Label = null);
    private readonly Dictionary<Color, Brush> fills = [];
    public List<Mark> Marks { get; } = [];

    /// <summary>Image pixels -> DIPs : the map's current override, as drawn.</summary>
    public double Scale { get; set; } = 1.0;

    /// <summary>Clip every pin to this area (DIPs): the minimap keeps its own inner window.</summary>
    public Rect Area { get; set; } = Rect.Empty;

    protected override void OnRender(DrawingContext dc)
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The competitor's pin and its dino share one round base, so it reads as a player.
        foreach (var m in Marks)
        {
            // Marks are stored in image pixels; Scale maps them to DIPs at draw time, so a zoom
            // change only needs Scale updated and a re-render.
            var p = new Point(m.Img.X * Scale, m.Img.Y * Scale);
            // An empty Area means no clip; otherwise pins outside the minimap's inner window are
            // skipped entirely rather than drawn partly.
            if (!Area.IsEmpty && !Area.Contains(p)) continue;
            if (m.IsLabel) // name text on a light plate: dark ink, blue for water
            {
                var ft = new FormattedText(m.Name, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    LabelFace, 11, m.Water ? WaterInk : Ink, dpi);
                // The plate is 5 DIPs wider each side and 1 taller each side than the text,
                // centred on the point; text then starts at that inset.
                var box = new Rect(p.X - ft.Width / 2 - 5, p.Y - ft.Height / 2 - 1, ft.Width + 10, ft.Height + 2);
                dc.DrawRoundedRectangle(LabelBg, null, box, 7, 7);
                dc.DrawText(ft, new Point(box.X + 5, box.Y + 1));
                continue;
            }
            // One frozen brush per distinct colour, built lazily and kept for the layer's
            // lifetime.
            if (!fills.TryGetValue(m.Color, out var fill))
            {
                fill = new SolidColorBrush(m.Color);
                fill.Freeze();
                fills[m.Color] = fill;
            }
            if (m.Label != null) // competitor: the player's own dino with their guild nametag
            {
                dc.DrawEllipse(fill, PlayerRing, p, PlayerR, PlayerR);
                // The class portrait is tried first, then the glyph icon with a slightly larger
                // inset; with neither, only the filled ring shows.
                var face = m.Portrait != null ? Portrait(m.Portrait) : null;
                if (face != null)
                    dc.DrawImage(face, new Rect(p.X - PlayerR + 2, p.Y - PlayerR + 2, PlayerR * 2 - 4, PlayerR * 2 - 4));
                else if (Icon(m.Glyph, m.Color) is { } fallback)
                    dc.DrawImage(fallback, new Rect(p.X - PlayerR + 3, p.Y - PlayerR + 3, PlayerR * 2 - 6, PlayerR * 2 - 6));
                var lab = new FormattedText(m.Label, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    LabelFace, 11, Ink, dpi);
                // The nametag hangs 2 DIPs below the ring rather than centred, so it never covers
                // the portrait.
                var box = new Rect(p.X - lab.Width / 2 - 5, p.Y + PlayerR + 2, lab.Width + 10, lab.Height + 2);
                dc.DrawRoundedRectangle(LabelBg, null, box, 7, 7);
                dc.DrawText(lab, new Point(box.X + 5, box.Y + 1));
                continue;
            }
            if (Icon(m.Glyph, m.Color) is { } icon)
            {
                dc.DrawImage(icon, new Rect(p.X - GlyphSize / 2, p.Y - GlyphSize / 2, GlyphSize, GlyphSize));
                continue;
            }
            dc.DrawEllipse(fill, Outline, p, 7, 7);
        }
    }

    public Mark? Near(Point p)
    {
        Mark? best = null;
        // Hit radius is 12 DIPs, compared squared to avoid a square root; the nearest mark within
        // it wins, null if none.
        var bd = 12.0 * 12.0;
        foreach (var m in Marks)
        {
            var d = new Vector(m.Img.X * Scale - p.X, m.Img.Y * Scale - p.Y);
            var s = d.X * d.X + d.Y * d.Y;
            if (s < bd) { bd = s; best = m; }
        }
        return best;
    }
}
