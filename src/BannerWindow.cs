/*
 * Shows warning banners in a borderless, topmost overlay window centered horizontally 56 units
 * below the top of the work area. Add queues banners that each fade in, hold for a time based on
 * text length, fade out and then start the next. Present shows one banner that stays up until
 * Dismiss fades it out. The waiting queue, the showing flag and the current presented banner are
 * shared by both paths: a presented banner pauses the queue and Dismiss resumes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolriVan;

public sealed class BannerWindow : Window
{
    private const double BannerWidth = 760;
    private readonly Queue<(string Title, string Text)> waiting = new();
    private bool showing;
    private Border? current;
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
    /// <summary>
    /// Extended style bits ORed onto the window: layered plus transparent lets mouse input pass
    /// through, tool window keeps it out of the task switcher, and no-activate keeps it from taking
    /// focus.
    /// </summary>
    private const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000,
        WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;

    public BannerWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        // Width is fixed and height follows the content, so long text wraps within the 760-unit
        // width and makes the window taller.
        SizeToContent = SizeToContent.Height;
        Width = BannerWidth;
        SoftRender.Use(this);
        // The native handle exists only once SourceInitialized fires, so the style bits are
        // applied here, before the window first appears.
        SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(h, GWL_EXSTYLE,
                GetWindowLong(h, GWL_EXSTYLE) | WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        };
    }

    public void Add(string title, string text)
    {
        waiting.Enqueue((title, text));
        // Starts the queue only when idle; while a banner is cycling, its completion handler picks
        // up the new entry.
        if (!showing) Next();
    }

    /// Shows a banner immediately and keeps it up until Dismiss() hides it.
    public void Present(string title, string text)
    {
        // Replaces the content directly, even over a queued banner mid-animation; that banner's
        // Completed later calls Next, which finds current set and only clears showing.
        current = Build(title, text);
        Content = current;
        var wa = SystemParameters.WorkArea;
        // Centers the fixed width in the work area: a 1920-wide area gives Left = 0 + (1920 - 760)
        // / 2 = 580.
        Left = wa.Left + (wa.Width - BannerWidth) / 2;
        Top = wa.Top + 56;
        if (!IsVisible) Show();
        current.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.25)));
    }

    public void Dismiss()
    {
        var c = current;
        // Nothing was presented, so there is nothing to fade.
        if (c is null) return;
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.6));
        // Acts only if no newer Present replaced current during the 0.6 s fade. Otherwise the new
        // banner stays up. Banners queued meanwhile show next; with none the window hides.
        fade.Completed += (_, _) => { if (ReferenceEquals(current, c)) { current = null; if (!showing) Next(); } };
        c.BeginAnimation(OpacityProperty, fade);
    }

    private void Next()
    {
        // A presented banner stays up until Dismiss, which then resumes the queue.
        if (current is not null) { showing = false; return; }
        // Hiding when the queue runs dry removes the window between bursts; a later Add shows it
        // again through Next.
        if (waiting.Count == 0) { showing = false; Hide(); return; }
        showing = true;
        var (title, text) = waiting.Dequeue();
        var box = Build(title, text);
        Content = box;
        var wa = SystemParameters.WorkArea;
        Left = wa.Left + (wa.Width - BannerWidth) / 2;
        Top = wa.Top + 56;
        if (!IsVisible) Show();
        // Hold seconds grow with text length and stay between 6 and 14: 36 characters give 5 + 2 =
        // 7, 18 characters give 6, and 300 characters would give about 21.7 but clamp to 14.
        double hold = Math.Clamp(5 + text.Length / 18.0, 6, 14);
        // Timeline: fade in over 0.25 s, stay opaque for hold, fade out over 0.6 s, for 0.85 +
        // hold seconds in total.
        var anim = new DoubleAnimationUsingKeyFrames();
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.25))));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.25 + hold))));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.85 + hold))));
        // Next is posted to the dispatcher at Background priority instead of being called inside
        // the Completed handler, so the following banner starts after this callback returns.
        anim.Completed += (_, _) => Dispatcher.BeginInvoke(Next, System.Windows.Threading.DispatcherPriority.Background);
        box.BeginAnimation(OpacityProperty, anim);
    }

    private static Border Build(string title, string text)
    {
        // edge color of the background gradient
        var red = Color.FromRgb(0xDC, 0x26, 0x26);
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = "⚠  " + title, FontSize = 13, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xFE, 0xCA, 0xCA)),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 3),
        });
        stack.Children.Add(new TextBlock
        {
            Text = text, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { Color = Colors.Black, BlurRadius = 6, ShadowDepth = 1, Opacity = 0.7 },
        });
        // Opacity starts at 0 so the banner stays invisible until the caller's animation fades it
        // in.
        var box = new Border
        {
            CornerRadius = new CornerRadius(6), Padding = new Thickness(26, 10, 26, 12), Child = stack,
            Opacity = 0,
            // solid (semi-transparent) crimson top and bottom lines
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xE0, 0xF8, 0x71, 0x71)),
            BorderThickness = new Thickness(0, 2, 0, 2),
        };
        // background: transparent edges fading horizontally into a solid crimson middle
        box.Background = new LinearGradientBrush(new GradientStopCollection
        {
            new(Color.FromArgb(0x00, red.R, red.G, red.B), 0.0),
            new(Color.FromArgb(0xE6, 0xB9, 0x1C, 0x1C), 0.18),
            new(Color.FromArgb(0xF0, 0x99, 0x1B, 0x1B), 0.5),
            new(Color.FromArgb(0xE6, 0xB9, 0x1C, 0x1C), 0.82),
            new(Color.FromArgb(0x00, red.R, red.G, red.B), 1.0),
        }, new Point(0, 0.5), new Point(1, 0.5));
        // FindResource throws if the application defines no HudFont resource; the inherited font
        // family applies to both text blocks.
        System.Windows.Documents.TextElement.SetFontFamily(box, (FontFamily)Application.Current.FindResource("HudFont"));
        return box;
    }
}
