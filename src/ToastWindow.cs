/*
 * Shows small notification cards in a borderless, always-on-top window that never takes focus or
 * mouse input. Plain messages enter through Add and kill events through AddKill, which builds its
 * card from JSON with KillCard. Both paths end in Show, which puts the newest card on top of the
 * shared stack, trims the stack to four cards, places the window at a top corner of the work area
 * and starts a delayed fade. A faded card is removed, and the window hides once the stack is
 * empty. KillCard and Ornament are static, so they build cards without needing a window instance.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolriVan;

/// <summary>
/// Toast มุมบน ค่อยๆ จางหาย ไม่แย่ง focus ไม่บังการเล่น
/// </summary>
public sealed class ToastWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    /// <summary>
    /// These extended styles are OR'ed in once the handle exists. Layered plus transparent lets
    /// mouse clicks fall through to whatever is underneath, tool-window keeps the toast out of
    /// Alt+Tab, and no-activate stops it from taking focus.
    /// </summary>
    private const int WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);

    private const double ToastWidth = 440;
    private static readonly Brush TextInk = new SolidColorBrush(Color.FromRgb(30, 41, 59));
    private static readonly Brush SoftInk = new SolidColorBrush(Color.FromRgb(100, 116, 139));

    private readonly bool topLeft;
    /// <summary>
    /// Cards are stored newest first. The window height follows this panel through
    /// SizeToContent.Height, while the width stays fixed at 440.
    /// </summary>
    private readonly StackPanel stack = new() { Width = ToastWidth };

    /// <param name="topLeft">true = มุมซ้ายบน</param>
    public ToastWindow(bool topLeft = false)
    {
        this.topLeft = topLeft;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.Height;
        Width = ToastWidth;
        Content = stack;
        SoftRender.Use(this);
        // The native handle only exists after SourceInitialized, so the style change has to wait
        // for this event. Reading the current style first keeps the flags WPF already set.
        SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE)
                | WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        };
    }

    /// <summary>
    /// Any kind not listed, null included, falls through to the last arm and gets the grey nature
    /// style.
    /// </summary>
    private static (string icon, Color color, string title) Style(string kind) => kind switch
    {
        "pvp" => ("⚔", Color.FromRgb(225, 29, 72), "PvP"),
        "ai" => ("🦖", Color.FromRgb(249, 115, 22), "AI"),
        "announce" => ("📢", Color.FromRgb(59, 130, 246), "ประกาศจากเซิร์ฟ"),
        "prime" => ("✦", Color.FromRgb(224, 154, 27), "เควส Prime"),
        _ => ("🍂", Color.FromRgb(71, 85, 105), "ธรรมชาติ")
    };

    /// <summary>
    /// Uses the class portrait when MarkerLayer returns one and a grey fill otherwise. The ring is
    /// white unless Looks.Frame gives a brush, and it is 3px wide when the look has a non-empty
    /// frame string, otherwise 2px.
    /// </summary>
    private static FrameworkElement Face(JsonElement who)
    {
        var cls = who.TryGetProperty("cls", out var c) ? c.GetString() ?? "" : "";
        var look = Look.Parse(who);
        var img = MarkerLayer.Portrait(cls);
        return new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = img is not null ? new ImageBrush(img) { Stretch = Stretch.UniformToFill }
                : new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderBrush = Looks.Frame(look?.Frame) ?? Brushes.White,
            BorderThickness = new Thickness(look?.Frame?.Length > 0 ? 3 : 2)
        };
    }

    private static string Name(JsonElement who)
        => (who.TryGetProperty("name", out var n) ? n.GetString() : "") + (Look.Parse(who)?.Sup == true ? " 💎" : "");

    private static string Cls(JsonElement who)
        => who.TryGetProperty("cls", out var c) ? c.GetString() ?? "" : "";

    public void AddKill(string kind, JsonElement e) => Show(KillCard(kind, e));

    /// <summary>
    /// The "v" (victim) property is required, since GetProperty throws when it is absent. A "k"
    /// property turns the card into a killer-kills-victim line. When KillStyles.Get returns a style
    /// for "style", the text turns white on a gradient card; otherwise it is dark text on a white
    /// card.
    /// </summary>
    public static Border KillCard(string kind, JsonElement e)
    {
        var (_, color, title) = Style(kind);
        var ks = KillStyles.Get(e.TryGetProperty("style", out var style) ? style.GetString() : null);
        var ink = ks is null ? TextInk : Brushes.White;
        var soft = ks is null ? SoftInk : new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));
        var victim = e.GetProperty("v");
        bool duel = e.TryGetProperty("k", out var killer);
        var line = new WrapPanel();
        void Word(string s, bool bold) => line.Children.Add(new TextBlock
        {
            Text = s, FontSize = 13, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Foreground = bold ? ink : soft, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        string sub;
        if (duel)
        {
            line.Children.Add(Face(killer)); Word(Name(killer), true); Word("ฆ่า", false);
            line.Children.Add(Face(victim)); Word(Name(victim), true);
            // Only pvp shows both classes, for example "archer · knight". Every other kind shows
            // just the victim's class.
            sub = kind == "pvp" ? Cls(killer) + " · " + Cls(victim) : Cls(victim);
        }
        else
        {
            line.Children.Add(Face(victim)); Word(Name(victim), true); Word("ตาย", false);
            sub = Cls(victim);
        }
        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = title, FontSize = 11, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4),
            Foreground = ks is null ? new SolidColorBrush(color) : new SolidColorBrush(KillStyles.C(ks.Accent))
        });
        body.Children.Add(line);
        // Cause is never shown for pvp. For kind "ai" with cause "fall" and victim class "knight",
        // the sub line reads "knight · fall".
        var cause = kind == "pvp" || !e.TryGetProperty("cause", out var cs) ? "" : cs.GetString() ?? "";
        body.Children.Add(new TextBlock
        {
            Text = sub + (cause.Length > 0 ? " · " + cause : ""),
            FontSize = 11, Foreground = soft, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
        });

        Border card;
        if (ks is not null)
        {
            var fr = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            // The border colours are spread evenly along the diagonal. With three colours, the
            // stops fall at offsets 0, 0.5 and 1.
            for (int i = 0; i < ks.Border.Length; i++)
                fr.GradientStops.Add(new GradientStop(KillStyles.C(ks.Border[i]), (double)i / (ks.Border.Length - 1)));
            // Grid children draw in insertion order, so the KillFx layer sits at the bottom, the
            // ornament above it and the text on top.
            var stage2 = new Grid();
            var orn = Ornament(ks);
            stage2.Children.Add(KillFx.Attach(ks, fr, orn));
            stage2.Children.Add(orn);
            stage2.Children.Add(body);
            card = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 9, 14, 9),
                BorderBrush = fr, BorderThickness = new Thickness(3),
                Child = stage2,
                Background = new LinearGradientBrush(
                    Color.FromArgb(242, KillStyles.C(ks.BgTop).R, KillStyles.C(ks.BgTop).G, KillStyles.C(ks.BgTop).B),
                    Color.FromArgb(242, KillStyles.C(ks.BgBottom).R, KillStyles.C(ks.BgBottom).G, KillStyles.C(ks.BgBottom).B), 90),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                { Color = KillStyles.C(ks.Border[1]), BlurRadius = 14, ShadowDepth = 0, Opacity = 0.75 }
            };
        }
        else
        {
            // A member frame from "frame" gives a 4px border all round. Without one, the card gets
            // a 3px bottom strip in the kind's colour.
            var memberFrame = Looks.Frame(
                e.TryGetProperty("frame", out var ef) ? ef.GetString() : null);
            card = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Color.FromArgb(240, 255, 255, 255)),
                Padding = new Thickness(10, 8, 12, 8),
                BorderBrush = memberFrame ?? new SolidColorBrush(color),
                BorderThickness = memberFrame is not null
                    ? new Thickness(4) : new Thickness(0, 0, 0, 3),
                Child = body
            };
        }
        // Both branches share this margin and font, so a card looks the same wherever KillCard's
        // result is placed.
        card.Margin = new Thickness(6, 0, 6, 10);
        TextElement.SetFontFamily(card, (FontFamily)Application.Current.FindResource("HudFont"));
        return card;
    }

    /// <summary>
    /// Ornaments are decoration only and have hit testing turned off. An empty glyph draws three
    /// blade shapes; any other glyph is drawn twice, once large, faint and tilted 12°, and once
    /// small at the top tilted -10°.
    /// </summary>
    internal static UIElement Ornament(KillStyle ks)
    {
        var accent = KillStyles.C(ks.Accent);
        TextBlock Mark(string text, double size, HorizontalAlignment d, VerticalAlignment va, double opacity, double angle) => new()
        {
            Text = text, FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = size,
            Foreground = new SolidColorBrush(accent),
            HorizontalAlignment = d, VerticalAlignment = va,
            Opacity = opacity,
            RenderTransformOrigin = new Point(.5, .5), RenderTransform = new RotateTransform(angle)
        };
        if (ks.Glyph == "")
        {
            var deco = new Canvas { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Width = 70, Height = 56, IsHitTestVisible = false };
            for (int i = 0; i < 3; i++)
                deco.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse($"M {14 + i * 16},2 Q {24 + i * 16},28 {6 + i * 16},54 Q {20 + i * 16},28 {14 + i * 16},2 Z"),
                    Fill = new SolidColorBrush(Color.FromArgb(112, accent.R, accent.G, accent.B))
                });
            return deco;
        }
        var g = new Grid { IsHitTestVisible = false };
        g.Children.Add(Mark(ks.Glyph, 30, HorizontalAlignment.Right, VerticalAlignment.Center, .35, 12));
        g.Children.Add(Mark(ks.Glyph, 13, HorizontalAlignment.Right, VerticalAlignment.Top, .8, -10));
        return g;
    }

    /// <summary>
    /// Builds a plain card: a round icon badge docked left, then the kind's title and the wrapping
    /// message text.
    /// </summary>
    public void Add(string kind, string text)
    {
        var (icon, color, title) = Style(kind);

        var dock = new DockPanel();
        var left = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
            Background = new SolidColorBrush(color), Margin = new Thickness(0, 0, 10, 0),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(2),
            Child = new TextBlock
            {
                Text = icon, FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 14,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        DockPanel.SetDock(left, Dock.Left);
        dock.Children.Add(left);

        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = title, FontSize = 11, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(color)
        });
        body.Children.Add(new TextBlock
        {
            Text = text, FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            TextWrapping = TextWrapping.Wrap
        });
        dock.Children.Add(body);

        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromArgb(240, 255, 255, 255)),
            Padding = new Thickness(10, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8),
            BorderBrush = new SolidColorBrush(color),
            BorderThickness = new Thickness(0, 0, 0, 3), // แถบสีด้านล่าง ให้เห็นชนิดทันตา
            Child = dock
        };
        Show(card);
    }

    /// <summary>
    /// Order matters here. Watch runs before the card is inserted, and every card that leaves the
    /// stack, whether trimmed or faded, is passed to FxGate.Release.
    /// </summary>
    private void Show(Border card)
    {
        TextElement.SetFontFamily(card, (FontFamily)Application.Current.FindResource("HudFont"));
        FxGate.Watch(this);
        stack.Children.Insert(0, card);
        // When a fifth card goes in at index 0, the oldest card, now at index 4, is removed.
        while (stack.Children.Count > 4) // เก็บไว้ไม่เกิน 4 ใบ
        {
            var old = stack.Children[stack.Children.Count - 1];
            stack.Children.RemoveAt(stack.Children.Count - 1);
            FxGate.Release(old);
        }

        var area = SystemParameters.WorkArea;
        // The position is recomputed on each card, so it follows work-area changes. On the right
        // side, the window's left edge is area.Right − 456 (440 width plus a 16px gap).
        Left = topLeft ? area.Left + 16 : area.Right - Width - 16;
        Top = area.Top + 16;
        if (!IsVisible) Show();

        // Each card stays fully visible for 6 seconds, then fades from 1 to 0 over 0.6 seconds.
        var anim = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(.6))
        { BeginTime = TimeSpan.FromSeconds(6) };
        anim.Completed += (_, _) =>
        {
            stack.Children.Remove(card);
            FxGate.Release(card);
            // The window is hidden rather than closed, so the next Show can reuse it.
            if (stack.Children.Count == 0) Hide();
        };
        card.BeginAnimation(OpacityProperty, anim);
    }
}
