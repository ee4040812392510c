/*
 * Builds a clipped, non-interactive overlay of looping WPF animations for a styled row, scaled by
 * a rarity tier taken from the style id. Attach makes the overlay grid, spins the caller's border
 * gradient, bobs the ornament, then adds particles for the id from Rise, Fall, Slash and Bolt,
 * plus a sheen for tiers 2 and 3. Every animation goes through Go to FxGate.Run, with the overlay
 * grid as owner. Attach replaces the brush's RelativeTransform and the ornament's RenderTransform.
 * When client-area animation is off, neither is touched and an empty grid comes back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;



namespace SolriVan;

public static class KillFx
    {
        // Rarity tiers gate how loud the attached effects read: fossil is low,
        // claw..blood are mid, storm is the full show.
        public static int Tier(string id) => id switch { "fossil" => 1, "claw" or "blaze" or "skull" or "blood" => 2, "storm" => 3, _ => 1 };
        /// <summary>
        /// Read on every access, so each Attach call sees the current system setting rather than a
        /// cached one.
        /// </summary>
        static bool Motion => SystemParameters.ClientAreaAnimation;

        // Builds the clipped, hit-test-free layer for a styled row: the border gradient
        // rotates, the ornament bobs, and the style id picks its looping particles.
        // Without client-area animation the empty layer is returned.
        public static UIElement Attach(KillStyle ks, LinearGradientBrush border, UIElement ornament, Thickness? pad = null)
        {
            // The default padding is asymmetric: 12 left, 9 top, 14 right, 9 bottom.
            var p = pad ?? new Thickness(12, 9, 14, 9);
            // The negated padding makes the grid grow outward past its slot by the padding on each
            // side, so effects cover the padded card. ClipToBounds stops particles that start
            // below the edge or drift past it from drawing over neighbouring rows.
            var wrap = new Grid { IsHitTestVisible = false, ClipToBounds = true, Margin = new Thickness(-p.Left, -p.Top, -p.Right, -p.Bottom) };
            // Returning before the transforms are assigned leaves the caller's brush and ornament
            // exactly as they were.
            if (!Motion) return wrap;

            int tier = Tier(ks.Id);
            // RelativeTransform works in the brush's 0..1 unit space, so (.5, .5) turns the
            // gradient about its centre, not the element's corner.
            var spin = new RotateTransform(0, .5, .5);
            border.RelativeTransform = spin;
            // One full turn takes 2.2s at tier 3, 4s at tier 2 and 6s otherwise; a "blood" row
            // therefore spins once every 4s.
            Go(wrap, spin, RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(tier == 3 ? 2.2 : tier == 2 ? 4 : 6)) { RepeatBehavior = RepeatBehavior.Forever });

            var rise = new TranslateTransform();
            ornament.RenderTransform = rise;
            // Negative Y is upward: 0 to -5 in 2.5s, then back by AutoReverse, for a 5s bob.
            Go(wrap, rise, TranslateTransform.YProperty,
                new DoubleAnimation(0, -5, TimeSpan.FromSeconds(2.5)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });

            KillStyles.C(ks.Accent);
            // Each style id adds its own looping particles, staggered by delay.
            switch (ks.Id)
            {
                case "fossil":
                    // Gives x = 40, 120 and 200 with delays 0, 2 and 4s; on a 6s cycle the three
                    // motes stay a third of a cycle apart.
                    for (int i = 0; i < 3; i++) // gold motes rise 60px over 6s
                        wrap.Children.Add(Rise(wrap, Dot(4, KillStyles.C("#F3D58A")), 40 + i * 80, 60, 6, i * 2, .8));
                    break;
                case "claw":
                    for (int i = 0; i < 3; i++) wrap.Children.Add(Slash(wrap, i)); // one streak per claw
                    break;
                case "blaze":
                    var glow = new Border // flickering glow along the bottom edge
                    {
                        VerticalAlignment = VerticalAlignment.Bottom, Height = 46,
                        Background = new RadialGradientBrush(Color.FromArgb(0x88, 0xFF, 0x8A, 0x1F), Colors.Transparent)
                        { Center = new Point(.5, 1), GradientOrigin = new Point(.5, 1), RadiusX = .7, RadiusY = 1 }
                    };
                    // The keyframes run .55, .9, .45, .8 and back to .55, so the end value equals
                    // the start and the repeat has no visible jump.
                    Go(wrap, glow, UIElement.OpacityProperty, new DoubleAnimationUsingKeyFrames
                    {
                        Duration = TimeSpan.FromSeconds(1.4), RepeatBehavior = RepeatBehavior.Forever,
                        KeyFrames =
                        {
                            new LinearDoubleKeyFrame(.55, KeyTime.FromPercent(0)), new LinearDoubleKeyFrame(.9, KeyTime.FromPercent(.4)),
                            new LinearDoubleKeyFrame(.45, KeyTime.FromPercent(.6)), new LinearDoubleKeyFrame(.8, KeyTime.FromPercent(.8)),
                            new LinearDoubleKeyFrame(.55, KeyTime.FromPercent(1))
                        }
                    });
                    wrap.Children.Add(glow);
                    // The delays are deliberately irregular so the embers never rise in step; the
                    // array needs at least as many entries as the loop count of 5.
                    double[] emberDelay = [0, .7, 1.4, .35, 2];
                    for (int i = 0; i < 5; i++) // ember dots rise 80px over 2.8s
                    {
                        var ember = Dot(6, Color.FromRgb(0xFF, 0xC2, 0x4D));
                        ember.Effect = new DropShadowEffect { Color = Color.FromRgb(0xFF, 0x8A, 0x1F), BlurRadius = 8, ShadowDepth = 0 };
                        // Spaces embers at x = 24, 80, 136, 192 and 248 with full opacity at their
                        // peak.
                        wrap.Children.Add(Rise(wrap, ember, 24 + i * 56, 80, 2.8, emberDelay[i], 1));
                    }
                    break;
                case "skull":
                    for (int i = 0; i < 3; i++) // smoke puffs drift up, grow 80%->160%
                    {
                        // At 80px the puffs are large; Rise gives grown elements a -40 bottom
                        // margin so each starts half below the edge.
                        var puff = new Ellipse { Width = 80, Height = 80 };
                        puff.Fill = new RadialGradientBrush(Color.FromArgb(0x55, 0xDC, 0xDC, 0xDC), Colors.Transparent);
                        // Gives x = -10, 90 and 190 (the first partly clipped off the left) with
                        // delays 0, 2.3 and 4.6s inside a 7s cycle.
                        wrap.Children.Add(Rise(wrap, puff, -10 + i * 100, 60, 7, i * 2.3, .6, grow: true));
                    }
                    break;
                case "blood":
                    // One delay per drip; the loop indexes this array, so it must hold at least
                    // four entries.
                    double[] dripDelay = [0, .9, 1.7, .4];
                    for (int i = 0; i < 4; i++) // drips fall 80px, 6x13 corners (0 0 4 4)
                    {
                        var drip = new Border
                        {
                            Width = 6, Height = 13, CornerRadius = new CornerRadius(0, 0, 4, 4),
                            Background = new LinearGradientBrush(Color.FromRgb(0xFF, 0x4D, 0x63), Color.FromRgb(0x8A, 0x00, 0x18), 90)
                        };
                        // Places drips at x = 30, 100, 170 and 240.
                        wrap.Children.Add(Fall(wrap, drip, 30 + i * 70, dripDelay[i]));
                    }
                    break;
                case "storm":
                    // Full-card flash + staggered bolt strikes, recolored ice-blue/lavender.
                    var flash = new Border
                    {
                        Background = new RadialGradientBrush(Color.FromArgb(0xE0, 0xE0, 0xFB, 0xFF), Color.FromArgb(0x00, 0xA0, 0x6B, 0xFF))
                        { Center = new Point(.5, .3), GradientOrigin = new Point(.5, .3) },
                        Opacity = 0
                    };
                    // The flash peaks at half opacity, dimmer than the bolts, and has no delay, so
                    // it fires together with the first bolt.
                    Go(wrap, flash, UIElement.OpacityProperty, Strike(.5));
                    wrap.Children.Add(flash);
                    wrap.Children.Add(Bolt(wrap, 34, HorizontalAlignment.Right, new Thickness(0, -4, 70, 0), "#E0FBFF", 0));
                    // The 1.7s delay is half of Strike's 3.4s cycle, so the two bolts alternate
                    // instead of striking together.
                    wrap.Children.Add(Bolt(wrap, 26, HorizontalAlignment.Left, new Thickness(120, 0, 0, 0), "#B9A6FF", 1.7));
                    break;
            }

            // Shine sweep across a 4.5s cycle for mid and top tiers.
            if (tier >= 2)
            {
                // The stops at .35, .5 and .65 leave a narrow bright band in the middle with
                // transparent sides.
                var sheen = new LinearGradientBrush { StartPoint = new Point(0, .5), EndPoint = new Point(1, .5) };
                sheen.GradientStops.Add(new GradientStop(Colors.Transparent, .35));
                sheen.GradientStops.Add(new GradientStop(Color.FromArgb(0x38, 255, 255, 255), .5));
                sheen.GradientStops.Add(new GradientStop(Colors.Transparent, .65));
                // X is in relative units: -1 shifts the band a full width left, out of view, and
                // +1 a full width right.
                var drift = new TranslateTransform(-1, 0);
                sheen.RelativeTransform = drift;
                // The sweep reaches +1 at 55% (about 2.5s of 4.5s) and then holds there for about
                // 2s, which gives a pause between sweeps.
                Go(wrap, drift, TranslateTransform.XProperty, new DoubleAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromSeconds(4.5), RepeatBehavior = RepeatBehavior.Forever,
                    KeyFrames =
                    {
                        new LinearDoubleKeyFrame(-1, KeyTime.FromPercent(0)),
                        new EasingDoubleKeyFrame(1, KeyTime.FromPercent(.55)) { EasingFunction = new SineEase() },
                        new LinearDoubleKeyFrame(1, KeyTime.FromPercent(1))
                    }
                });
                // Added last, so in the Grid it draws above every particle.
                wrap.Children.Add(new Border { Background = sheen });
            }
            return wrap;
        }

        // Hands each animation to FxGate together with its owning element.
        static void Go(FrameworkElement owner, IAnimatable target, DependencyProperty prop, AnimationTimeline a) =>
            FxGate.Run(owner, target, prop, a);

        static Ellipse Dot(double size, Color c) => new() { Width = size, Height = size, Fill = new SolidColorBrush(c) };

        // Floats an element up from the bottom edge by height over the given seconds,
        // fading in to peak at 20% and out again; grow also scales it 80%->160%.
        static FrameworkElement Rise(FrameworkElement owner, FrameworkElement e, double x, double height, double seconds, double delay, double peak, bool grow = false)
        {
            e.HorizontalAlignment = HorizontalAlignment.Left;
            e.VerticalAlignment = VerticalAlignment.Bottom;
            // Grown elements sit 40px below the bottom, half of an 80px puff; others sit 4px
            // below, so each one rises into view from under the clipped edge.
            e.Margin = new Thickness(x, 0, 0, grow ? -40 : -4);
            // Starting at 0 keeps the element invisible during its BeginTime delay, before the
            // opacity keyframes take over.
            e.Opacity = 0;
            var drift = new TranslateTransform();
            // The scale centre comes from Width and Height, which every caller here sets
            // explicitly. Scaling comes before the translate so growth happens about the element's
            // own centre.
            var tg = new TransformGroup { Children = { new ScaleTransform(1, 1, e.Width / 2, e.Height / 2), drift } };
            e.RenderTransform = tg;
            var begin = TimeSpan.FromSeconds(delay);
            var span = TimeSpan.FromSeconds(seconds);
            Go(owner, drift, TranslateTransform.YProperty, new DoubleAnimation(0, -height, span) { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever });
            if (grow)
            {
                // Children[0] is the ScaleTransform built above; without grow it stays at 1,1.
                var sc = tg.Children[0] as ScaleTransform;
                Go(owner, sc, ScaleTransform.ScaleXProperty, new DoubleAnimation(.8, 1.6, span) { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever });
                Go(owner, sc, ScaleTransform.ScaleYProperty, new DoubleAnimation(.8, 1.6, span) { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever });
            }
            // Shares begin and span with the translate so fade and travel stay in phase; for a
            // fossil mote, opacity peaks at .8 after 1.2s and is 0 at the top of its 60px climb.
            Go(owner, e, UIElement.OpacityProperty, new DoubleAnimationUsingKeyFrames
            {
                BeginTime = begin, Duration = span, RepeatBehavior = RepeatBehavior.Forever,
                KeyFrames = { new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)), new LinearDoubleKeyFrame(peak, KeyTime.FromPercent(.2)), new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)) }
            });
            return e;
        }

        // Drops an element from -8 to 80px over 2.6s, easing in, fading in by 15%.
        static FrameworkElement Fall(FrameworkElement owner, FrameworkElement e, double x, double delay)
        {
            e.HorizontalAlignment = HorizontalAlignment.Left;
            // Top alignment means the -8 start lies just above the top edge, and 80 is measured
            // downward from there.
            e.VerticalAlignment = VerticalAlignment.Top;
            e.Margin = new Thickness(x, 0, 0, 0);
            e.Opacity = 0;
            var drip = new TranslateTransform();
            e.RenderTransform = drip;
            var span = TimeSpan.FromSeconds(2.6);
            var begin = TimeSpan.FromSeconds(delay);
            // EaseIn makes each drip speed up as it falls, slow at first and fastest at 80px.
            Go(owner, drip, TranslateTransform.YProperty, new DoubleAnimation(-8, 80, span) { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseIn } });
            // Opacity reaches 1 at 15% (about 0.39s) and then fades linearly to 0 as the drip ends
            // its fall.
            Go(owner, e, UIElement.OpacityProperty, new DoubleAnimationUsingKeyFrames
            {
                BeginTime = begin, Duration = span, RepeatBehavior = RepeatBehavior.Forever,
                KeyFrames = { new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)), new LinearDoubleKeyFrame(1, KeyTime.FromPercent(.15)), new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)) }
            });
            return e;
        }

        // 150px streak tilted -12deg that wipes in (scaleX 0->1, cubic ease) late in a
        // 3.2s cycle, staggered 0.12s across the three claws.
        static FrameworkElement Slash(FrameworkElement owner, int i)
        {
            var b = new Border
            {
                Width = 150, Height = 4, CornerRadius = new CornerRadius(2),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 18 + i * 14, 40, 0),
                Opacity = 0,
                Background = new LinearGradientBrush(Color.FromArgb(0, 255, 154, 154), Color.FromRgb(255, 255, 255), 0),
                Effect = new DropShadowEffect { Color = Color.FromRgb(255, 107, 107), BlurRadius = 8, ShadowDepth = 0 }
            };
            var tg = new TransformGroup();
            // ScaleX starts at 0 with its centre at (0, 2), the left end at the middle of the 4px
            // height, so the streak grows rightward from its left end.
            var sc = new ScaleTransform(0, 1, 0, 2);
            tg.Children.Add(sc);
            // Rotation follows the scale, so the already wiped-in streak is what gets tilted.
            tg.Children.Add(new RotateTransform(-12));
            b.RenderTransform = tg;
            var span = TimeSpan.FromSeconds(3.2);
            var begin = TimeSpan.FromSeconds(i * 0.12);
            // Scale stays 0 until 55% (1.76s), eases to full length by 75% (2.4s), then holds
            // until the cycle restarts.
            Go(owner, sc, ScaleTransform.ScaleXProperty, new DoubleAnimationUsingKeyFrames
            {
                BeginTime = begin, Duration = span, RepeatBehavior = RepeatBehavior.Forever,
                KeyFrames = { new LinearDoubleKeyFrame(0, KeyTime.FromPercent(.55)), new EasingDoubleKeyFrame(1, KeyTime.FromPercent(.75)) { EasingFunction = new CubicEase() }, new LinearDoubleKeyFrame(1, KeyTime.FromPercent(1)) }
            });
            // Hidden until 55%, fully opaque by 62%, held to 80%, then faded out by the cycle end;
            // at i = 2 the whole cycle is shifted by 0.24s.
            Go(owner, b, UIElement.OpacityProperty, new DoubleAnimationUsingKeyFrames
            {
                BeginTime = begin, Duration = span, RepeatBehavior = RepeatBehavior.Forever,
                KeyFrames = { new LinearDoubleKeyFrame(0, KeyTime.FromPercent(.55)), new LinearDoubleKeyFrame(1, KeyTime.FromPercent(.62)), new LinearDoubleKeyFrame(1, KeyTime.FromPercent(.8)), new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)) }
            });
            return b;
        }

        // Lightning zigzag path stroked at 2.4px that flashes on the strike keyframes.
        static FrameworkElement Bolt(FrameworkElement owner, double width, HorizontalAlignment h, Thickness margin, string color, double delay)
        {
            // Stretch.Uniform fits the fixed zigzag into a width by 2×width box; with width 34
            // that box is 34×68.
            var bolt = new Path
            {
                Data = Geometry.Parse("M20,0 L8,26 L16,26 L6,60 L26,20 L17,20 L24,0"),
                Stroke = new SolidColorBrush(KillStyles.C(color)),
                StrokeThickness = 2.4,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.Uniform,
                Width = width, Height = width * 2,
                HorizontalAlignment = h, VerticalAlignment = VerticalAlignment.Top,
                Margin = margin,
                Opacity = 0,
                Effect = new DropShadowEffect { Color = KillStyles.C("#7FD8FF"), BlurRadius = 12, ShadowDepth = 0 }
            };
            // Strike builds a new timeline on every call, so setting BeginTime here leaves the
            // flash's timeline unchanged. Over 3.4s the bolt is dark until about 2.96s and dark
            // again from about 3.23s.
            var anim = Strike(1);
            anim.BeginTime = TimeSpan.FromSeconds(delay);
            Go(owner, bolt, UIElement.OpacityProperty, anim);
            return bolt;
        }


        /// <summary>
        /// Storm strike keyframes: 3.4s cycle, dark until the 87% mark, then a discrete
        /// double flicker that clears at 95%.
        /// </summary>
        static DoubleAnimationUsingKeyFrames Strike(double peak) => new()
        {
            Duration = TimeSpan.FromSeconds(3.4),
            RepeatBehavior = RepeatBehavior.Forever,
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0, KeyTime.FromPercent(0)),
                new DiscreteDoubleKeyFrame(peak, KeyTime.FromPercent(.87)),
                new DiscreteDoubleKeyFrame(peak * .2, KeyTime.FromPercent(.88)),
                new DiscreteDoubleKeyFrame(peak, KeyTime.FromPercent(.9)),
                new DiscreteDoubleKeyFrame(peak * .2, KeyTime.FromPercent(.92)),
                new DiscreteDoubleKeyFrame(0, KeyTime.FromPercent(.95))
            }
        };
    }
