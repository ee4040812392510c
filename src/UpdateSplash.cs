/*
 * Builds a frameless, always-on-top update window in code: a rounded card holding an optional
 * pulsing logo, a title, a from→to version line, a progress track and a percent/detail row. The
 * constructor lays out every element and keeps the fill bar and three text blocks in fields.
 * Progress then resizes the fill and rewrites the texts from byte counts, and Done switches
 * everything to the finished state. Both update methods change WPF elements, so they must run on
 * the window's thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace SolriVan;

/// <summary>อัปเดต "ตอนเปิดอยู่" — เรียบ นิ่ง แสดงเปอร์เซ็นต์ดาวน์โหลดจริง</summary>
public sealed class UpdateSplash : Window
{
    /// <summary>
    /// The fill's width is the only thing that moves the bar, and it is always set as a fraction of
    /// the track's rendered width.
    /// </summary>
    private readonly Border fill;
    private readonly Grid track;
    private readonly TextBlock percent, detail, title;

    public UpdateSplash(string from, string to)
    {
        // With no chrome, transparency and a transparent background, only the rounded, shadowed
        // card shows; WPF accepts AllowsTransparency only together with WindowStyle.None.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = true;
        ResizeMode = ResizeMode.NoResize;
        Width = 400;
        // Width stays fixed at 400 while height follows the content, so the window is taller when
        // the logo loads and shorter when it doesn't.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Title = "กำลังอัปเดต Unicorn Island";
        // A missing or unreadable icon resource is ignored, and the default icon stays.
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/app.ico")); } catch { }

        var card = new Border
        {
            CornerRadius = new CornerRadius(26), BorderBrush = Brushes.White, BorderThickness = new Thickness(3),
            Padding = new Thickness(26, 22, 26, 22),
            Background = new LinearGradientBrush(Color.FromRgb(207, 230, 255), Color.FromRgb(253, 239, 246), 90),
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = .35 }
        };
        var sp = new StackPanel();
        // The logo stays null when the image cannot be created, which also skips the pulse
        // animation below.
        Image? logo = null;
        try
        {
            // A centered origin and a starting scale of 1 let the pulse grow the logo around its
            // middle.
            logo = new Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/ui/logo-round.png")),
                Width = 96, Height = 96, Margin = new Thickness(0, 0, 0, 10),
                RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = new ScaleTransform(1, 1)
            };
            sp.Children.Add(logo);
        }
        catch { }

        title = new TextBlock { Text = "กำลังอัปเดต…", FontSize = 20, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(255, 111, 168)) };
        sp.Children.Add(title);
        sp.Children.Add(new TextBlock { Text = $"v{from}  →  v{to}", FontSize = 14, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 14), Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)) });

        track = new Grid { Height = 14 };
        track.Children.Add(new Border { CornerRadius = new CornerRadius(7), Background = new SolidColorBrush(Color.FromArgb(176, 255, 255, 255)) });
        // Left-aligned with zero width in the same Grid cell, the fill draws over the pale
        // background border from the left edge, so the bar starts empty.
        fill = new Border
        {
            CornerRadius = new CornerRadius(7), HorizontalAlignment = HorizontalAlignment.Left, Width = 0,
            Background = new LinearGradientBrush(Color.FromRgb(255, 123, 181), Color.FromRgb(255, 183, 207), 0)
        };
        track.Children.Add(fill);
        sp.Children.Add(track);

        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        percent = new TextBlock { Text = "0%", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(255, 111, 168)) };
        // Docking percent to the right before adding detail lets detail take the remaining width
        // on the left.
        DockPanel.SetDock(percent, Dock.Right);
        row.Children.Add(percent);
        detail = new TextBlock { Text = "กำลังดาวน์โหลด…", FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)) };
        row.Children.Add(detail);
        sp.Children.Add(row);

        sp.Children.Add(new TextBlock { Text = "ไม่ต้องปิดโปรแกรม เดี๋ยวเปิดใหม่ให้เอง", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)) });

        card.Child = sp;
        Content = card;
        // FindResource throws if the application has no UiFont resource, so the window depends on
        // it being defined.
        TextElement.SetFontFamily(this, (FontFamily)Application.Current.FindResource("UiFont"));

        // โลโก้เต้นเบาๆ ระหว่างรอ
        if (logo is not null)
        {
            // One animation drives both ScaleX and ScaleY, so the logo grows uniformly by 6% and
            // back, each half taking 0.9 s, forever.
            var pulse = new DoubleAnimation(1.0, 1.06, TimeSpan.FromSeconds(.9))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase()
            };
            logo.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            logo.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
        }
    }

    /// <summary>อัปเดตแถบ + เปอร์เซ็นต์ (total≤0 = ขนาดไม่รู้ → ไม่ขยับแถบ)</summary>
    public void Progress(long got, long total)
    {
        // f is the clamped fraction: got 5,242,880 of total 20,971,520 gives 0.25, so a 300-wide
        // track gets a 75-wide fill, "25%" and "5.0 / 20.0 MB". Counts past the total stay at 1.
        double f = total > 0 ? Math.Min(1.0, (double)got / total) : 0;
        // ActualWidth is 0 until the window has been laid out, so calls made before then leave the
        // bar empty.
        fill.Width = track.ActualWidth * f;
        percent.Text = total > 0 ? $"{f * 100:0}%" : "";
        // Sizes are divided by 1048576 bytes per MB. With an unknown total, only the downloaded
        // amount is shown.
        detail.Text = total > 0
            ? $"กำลังดาวน์โหลด {got / 1048576.0:0.0} / {total / 1048576.0:0.0} MB"
            : $"กำลังดาวน์โหลด {got / 1048576.0:0.0} MB";
    }

    public void Done()
    {
        // Done forces a full bar and 100% whatever bytes were last reported.
        fill.Width = track.ActualWidth;
        percent.Text = "100%";
        title.Text = "อัปเดตเสร็จแล้ว ✨";
        detail.Text = "กำลังเปิดเวอร์ชันใหม่…";
    }
}
