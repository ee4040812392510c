using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace SolriVan;

// Text with an outline, for the HUD and the panels.
//
// The run is rendered into geometry, stroked with a wider pen, then filled.
// One primitive, no seams, and the outline can be any colour.
public sealed class OutlinedText : FrameworkElement
{
    /// <summary>
    /// Init-only plain properties, so they are fixed once constructed and nothing needs re-layout.
    /// </summary>
    public string Text { get; init; } = "";
    public double Size { get; init; } = 24;
    public FontWeight Weight { get; init; } = FontWeights.Bold;
    public Brush Fill { get; init; } = Brushes.White;
    public Brush Stroke { get; init; } = Brushes.Black;
    public double StrokeWidth { get; init; } = 4;

    // Font family inherited through TextElement.
    private FormattedText Format(double maxWidth)
    {
        var ft = new FormattedText(
            Text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, Weight, FontStretches.Normal),
            Size,
            Fill,
            VisualTreeHelper.GetDpi(this).PixelsPerDip)
        { Trimming = TextTrimming.CharacterEllipsis, MaxLineCount = 1 };
        // Room is left for half a pen on each side: a width of 200 with a 4 pen allows 196 for
        // text. Widths at or below the pen get no limit.
        if (!double.IsInfinity(maxWidth) && maxWidth > StrokeWidth) ft.MaxTextWidth = maxWidth - StrokeWidth;
        return ft;
    }

    protected override Size MeasureOverride(Size available)
    {
        var ft = Format(available.Width);
        // A 100×30 run with a 4 pen measures 104×34.
        return new Size(ft.Width + StrokeWidth, ft.Height + StrokeWidth);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Render the glyph run once. Half a pen width of inset keeps the outer
        // half of the stroke inside the element's own bounds.
        var g = Format(ActualWidth).BuildGeometry(new Point(StrokeWidth / 2, StrokeWidth / 2));
        // Drawing the stroke first lets the fill cover its inner half, leaving the outline outside
        // the glyphs. Round joins avoid spikes at sharp corners.
        dc.DrawGeometry(null, new Pen(Stroke, StrokeWidth) { LineJoin = PenLineJoin.Round }, g);
        dc.DrawGeometry(Fill, null, g);
    }
}
