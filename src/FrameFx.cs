using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace SolriVan;

// Frames are vector gear now, so their animations are vector too.
public static class FrameFx
{
    // relative tempo of each frame's ring
    public static double Spin(string id) => id switch
    {
        "gold" or "rose" => 7,
        "silver" => 9,
        "rainbow" => 3,
        "fire" or "leaf" => 5,
        "crystal" => 4,
        _ => 6,
    };

    /// <summary>
    /// Adds the animated layer for one frame id onto face, scaled from size. Ids not listed below
    /// add nothing.
    /// </summary>
    public static void Add(Grid face, string id, double size)
    {
        // A null or empty id, or client-area animation turned off in the Windows settings, leaves
        // the face untouched.
        if (string.IsNullOrEmpty(id) || !SystemParameters.ClientAreaAnimation) return;

        if (id is "gold" or "silver")
        {
            // gold scans faster and brighter than silver
            face.Children.Add(Glint(face, size, id == "gold" ? 0.75 : 0.55, id == "gold" ? 3.6 : 5.0));
        }
        else if (id == "rose")
        {
            // hearts rise off the face; offsets alternate so the three hearts don't move
            // as one unit, and they don't start in sync with each other
            for (int i = 0; i < 3; i++)
                face.Children.Add(Float(face, Text("♥", size * 0.24, Color.FromRgb(255, 95, 163)),
                    size * (0.08 + i * 0.28), size * 1.3, 3.6, i * 1.2));
        }
        else if (id == "fire")
        {
            // Glow runs before any spark is added, so its effect lands on the face's existing
            // first child and not on a spark.
            Glow(face, [Color.FromRgb(255, 138, 31), Color.FromRgb(255, 179, 71)],
                1.3, size * 0.25);
            void Spark(int i)
            {
                // Sparks never drop below 3 px: at size 40, 40 * 0.07 = 2.8 becomes 3.
                var d = new Ellipse { Width = Math.Max(3, size * 0.07), Height = Math.Max(3, size * 0.07),
                    Fill = new SolidColorBrush(Color.FromRgb(255, 227, 92)),
                    Effect = new DropShadowEffect { Color = Color.FromRgb(255, 138, 31), BlurRadius = 6, ShadowDepth = 0 } };
                // For i = 0, 1 and 2 the sparks sit at 0.18, 0.48 and 0.78 of size and start 0,
                // 0.6 and 1.2 s late. That puts them a third of the 1.8 s cycle apart.
                face.Children.Add(Float(face, d, size * (0.18 + i * 0.30), size * 0.7, 1.8, i * 0.6));
            }
            for (int i = 0; i < 3; i++) Spark(i);
        }
        else if (id == "leaf")
        {
            // Side 0 starts just past the left edge and side 1 near the right. The second starts
            // 1.8 s late, close to half of its 3.8 s fall.
            foreach (int side in new[] { 0, 1 })
            {
                // Leaves stay at least 6 by 4 px on small faces.
                var l = new Border { Width = Math.Max(6, size * 0.16), Height = Math.Max(4, size * 0.1),
                    CornerRadius = new CornerRadius(0, 8, 0, 8),
                    Background = new LinearGradientBrush(Color.FromRgb(155, 224, 122),
                        Color.FromRgb(31, 138, 76), 45) };
                face.Children.Add(Drift(face, l, side == 0 ? -size * 0.06 : size * 0.74, size * 1.2, 3.8, side * 1.8));
            }
        }
        else if (id == "crystal")
        {
            // small stars flash at fixed points
            (double x, double y)[] sp = { (-0.06, -0.08), (0.9, 0.1), (0.84, 0.9), (0.08, 0.94) };
            // Delays of 0, 0.7, 1.4 and 2.1 s spread the four stars a quarter of the 2.8 s twinkle
            // apart.
            for (int i = 0; i < sp.Length; i++)
                face.Children.Add(Twinkle(face, Text("✦", size * 0.2, Colors.White), size * sp[i].x, size * sp[i].y, i * 0.7));
        }
        else if (id == "rainbow")
        {
            // no shine to drift, so this one animates the hue and the glow on a fixed tempo
            Glow(face, [Color.FromRgb(255, 95, 143), Color.FromRgb(245, 196, 0),
                        Color.FromRgb(60, 201, 138), Color.FromRgb(61, 139, 253)], 4, size * 0.18);
        }
    }

    // animations run forever, so they are throttled like the app-side ones
    static void Go(FrameworkElement owner, IAnimatable target, DependencyProperty prop, AnimationTimeline a)
        => FxGate.Run(owner, target, prop, a);

    static TextBlock Text(string t, double size, Color c)
    {
        // Glyphs stay at least 7 so they still render on tiny faces.
        return new TextBlock { Text = t, FontSize = Math.Max(7, size), Foreground = new SolidColorBrush(c),
            IsHitTestVisible = false,
            Effect = new DropShadowEffect { Color = Colors.White, BlurRadius = 4, ShadowDepth = 0, Opacity = 0.9 } };
    }

    static void Place(FrameworkElement e, double x, double y)
    {
        // Left and top alignment make the margin an offset from the cell's corner instead of
        // centring the element.
        e.HorizontalAlignment = HorizontalAlignment.Left;
        e.VerticalAlignment = VerticalAlignment.Top;
        e.Margin = new Thickness(x, y, 0, 0);
        // Decorations never take the mouse from the frame beneath.
        e.IsHitTestVisible = false;
    }

    // small drifting things fade in and out near their edges instead of holding still.
    // peakAt is where the fade-in reaches full opacity
    static DoubleAnimationUsingKeyFrames Fade(double seconds, double delay, double peakAt = 0.2)
    {
        // The delay only holds off the first cycle. After that, cycles repeat back to back.
        var a = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromSeconds(delay),
            Duration = TimeSpan.FromSeconds(seconds),
            RepeatBehavior = RepeatBehavior.Forever,
        };
        a.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
        a.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(peakAt)));
        a.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
        return a;
    }

    // floats up off the face and fades, with a cycle delay. the fade is applied
    // through the gate like every other animation
    static FrameworkElement Float(FrameworkElement owner, FrameworkElement e,
        double x, double height, double seconds, double delay)
    {
        Place(e, x, 0);
        // Starts hidden, so nothing shows at rest while the delay runs.
        e.Opacity = 0;
        var tr = new TranslateTransform();
        e.RenderTransform = tr;
        Go(owner, tr, TranslateTransform.YProperty, new DoubleAnimation(0, -height, TimeSpan.FromSeconds(seconds))
        { BeginTime = TimeSpan.FromSeconds(delay), RepeatBehavior = RepeatBehavior.Forever });
        // Uses the same length and delay as the rise, so the fade stays in step with the position.
        Go(owner, e, UIElement.OpacityProperty, Fade(seconds, delay));
        return e;
    }

    // floats down, drifts sideways and spins while it falls
    static FrameworkElement Drift(FrameworkElement owner, FrameworkElement e, double x, double height,
        double seconds, double delay)
    {
        // Starts 10% of height above the top, so the leaf enters from outside.
        Place(e, x, -height * 0.1);
        e.Opacity = 0;
        var group = new TransformGroup();
        // Turns about its own centre, which needs Width and Height set. Rotation comes first in
        // the group, so the fall and sway are not turned by the spin.
        var rot = new RotateTransform(0, e.Width / 2, e.Height / 2);
        var tr = new TranslateTransform();
        group.Children.Add(rot); group.Children.Add(tr);
        e.RenderTransform = group;
        var begin = TimeSpan.FromSeconds(delay);
        var dur = TimeSpan.FromSeconds(seconds);
        Go(owner, tr, TranslateTransform.YProperty,
            new DoubleAnimation(0, height, dur) { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever });
        // Sways out and back once per fall, 15% of height wide: a height of 48 gives 7.2 px.
        Go(owner, tr, TranslateTransform.XProperty,
            new DoubleAnimation(0, height * 0.15, TimeSpan.FromSeconds(seconds / 2)) { BeginTime = begin, AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
        Go(owner, rot, RotateTransform.AngleProperty,
            new DoubleAnimation(0, 260, dur) { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever });
        Go(owner, e, UIElement.OpacityProperty, Fade(seconds, delay, 0.15));
        return e;
    }

    static FrameworkElement Twinkle(FrameworkElement owner, FrameworkElement e, double x, double y, double delay)
    {
        Place(e, x, y);
        e.Opacity = 0;
        // Scales around the centre, not the top-left corner.
        e.RenderTransformOrigin = new Point(.5, .5);
        var st = new ScaleTransform(.3, .3);
        e.RenderTransform = st;
        var dur = TimeSpan.FromSeconds(2.8);
        var begin = TimeSpan.FromSeconds(delay);
        // One timeline gives two separate clocks with the same start, so X and Y scale together.
        var scale = new DoubleAnimationUsingKeyFrames { BeginTime = begin, Duration = dur, RepeatBehavior = RepeatBehavior.Forever };
        scale.KeyFrames.Add(new LinearDoubleKeyFrame(.3, KeyTime.FromPercent(0)));
        scale.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromPercent(.45)));
        scale.KeyFrames.Add(new LinearDoubleKeyFrame(.3, KeyTime.FromPercent(1)));
        Go(owner, st, ScaleTransform.ScaleXProperty, scale);
        Go(owner, st, ScaleTransform.ScaleYProperty, scale);
        // Fade supplies the start, length and repeat. Its frames are replaced so the star peaks at
        // 45% along with the scale, is dark by 70% and stays dark. At 2.8 s it is full at 1.26 s
        // and out from 1.96 s.
        var fade = Fade(2.8, delay, 0.15);
        fade.KeyFrames.Clear();
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(.45)));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(.7)));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
        Go(owner, e, UIElement.OpacityProperty, fade);
        return e;
    }

    // glint: a bright diagonal band sweeps across and pauses. canvas edges are
    // transparent so the band is seen against the metal itself, not a flat streak.
    // seconds carries the cadence of the sweep
    static FrameworkElement Glint(FrameworkElement owner, double size, double strength, double seconds)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, .4) };
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, .35));
        // Alpha is 255 * strength, truncated: gold at 0.75 gives 191 and silver at 0.55 gives 140.
        brush.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(255 * strength), 255, 255, 255), .5));
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, .65));
        var d = new Border { Background = brush, IsHitTestVisible = false,
            CornerRadius = new CornerRadius(size * 0.28) };
        // The band spans 0.35 to 0.65 of the brush. Shifting it by 1.3 brush widths puts it wholly
        // outside, so no band shows at rest.
        var grad = new TranslateTransform(1.3, 0);
        brush.RelativeTransform = grad;
        const double hold = .85;
        // With no 0% frame, it interpolates from the base value 1.3. The band therefore waits off
        // to one side until 55%, sweeps across to -1.3 by 85%, then waits again. For gold's 3.6 s,
        // the sweep runs from 1.98 s to 3.06 s.
        var a = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(seconds), RepeatBehavior = RepeatBehavior.Forever };
        a.KeyFrames.Add(new LinearDoubleKeyFrame(1.3, KeyTime.FromPercent(.55)));
        a.KeyFrames.Add(new EasingDoubleKeyFrame(-1.3, KeyTime.FromPercent(hold)) { EasingFunction = new SineEase() });
        a.KeyFrames.Add(new LinearDoubleKeyFrame(-1.3, KeyTime.FromPercent(1)));
        Go(owner, grad, TranslateTransform.XProperty, a);
        return d;
    }

    // pulsing coloured light around the whole frame. gold stays metal and does not reach here
    static void Glow(Grid face, Color[] colors, double seconds, double blur)
    {
        var eff = new DropShadowEffect { Color = colors[0], BlurRadius = blur, ShadowDepth = 0, Opacity = .85 };
        var a = new ColorAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(seconds), RepeatBehavior = RepeatBehavior.Forever };
        // Runs to colors.Length inclusive, so the last frame returns to the first colour at 100%
        // and the loop has no jump. Four colours give frames at 0, 25, 50, 75 and 100%. colors
        // must hold at least one entry.
        for (int i = 0; i <= colors.Length; i++)
            a.KeyFrames.Add(new LinearColorKeyFrame(colors[i % colors.Length], KeyTime.FromPercent((double)i / colors.Length)));
        Go(face, eff, DropShadowEffect.ColorProperty, a);
        // Blur swings between 0.6 and 1.3 times blur, out and back once per colour cycle. Fire at
        // size 40 pulses from 6 to 13 every 1.3 s.
        Go(face, eff, DropShadowEffect.BlurRadiusProperty,
            new DoubleAnimation(blur * 0.6, blur * 1.3, TimeSpan.FromSeconds(seconds / 2))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        // effect has to live on the glyph, not the grid, or the pixels get clipped to nothing
        if (face.Children.Count > 0 && face.Children[0] is { } glyph) glyph.Effect = eff;
    }
}
