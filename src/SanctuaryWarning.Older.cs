/*
 * Shows a full-screen, always-on-top overlay that tints the screen edges with a pulsing red and
 * puts a warning badge near the top, while mouse clicks pass through to whatever is beneath. The
 * window is built entirely in code. Once its native handle exists, extended styles make it
 * click-through, keep it out of the task switcher and stop it from taking focus. Callers toggle it
 * with SetActive.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;

namespace SolriVan;

/// <summary>หน้าจอเตือนแดงรอบขอบจอ เมื่อออกจาก Sanctuary (โตเกิน 40%)</summary>
public sealed class SanctuaryWarning : Window
{
    const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000,
              WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x8000000;
    [DllImport("user32.dll")] static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll")] static extern int SetWindowLong(nint h, int i, int v);

    public SanctuaryWarning()
    {
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false;
        // Sized to the primary screen and placed at its origin, so other monitors get no overlay.
        Left = 0; Top = 0; Width = SystemParameters.PrimaryScreenWidth; Height = SystemParameters.PrimaryScreenHeight;

        // ไล่สีแดงรอบขอบจอ ตรงกลางโปร่ง คลิกทะลุได้
        var frame = new Border
        {
            Background = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0, 225, 29, 72), 0.55),   // โปร่งตรงกลาง
                    new GradientStop(Color.FromArgb(112, 225, 29, 72), 0.85), // ขอบเริ่มแดง
                    new GradientStop(Color.FromArgb(192, 176, 16, 48), 1.0),  // ขอบนอกแดงเข้ม
                },
                RadiusX = 0.75, RadiusY = 0.75,
            },
        };
        // The badge font is looked up by key in the application resources, and FindResource throws
        // if "HudFont" is absent, so the constructor depends on that resource.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromArgb(230, 225, 29, 72)),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(2),
            Padding = new Thickness(18, 8, 18, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 60, 0, 0),
            Child = new TextBlock
            {
                Text = "⚠ ออกจาก Sanctuary!  โตเกิน 40% เลือดจะลดเรื่อย ๆ",
                FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("HudFont"),
            },
        };
        // WPF hit testing is off for all of the content, which matches the native transparent
        // style so neither layer reacts to the mouse.
        var grid = new Grid { IsHitTestVisible = false };
        grid.Children.Add(frame); grid.Children.Add(badge);
        Content = grid;

        // ขอบแดงกระพริบช้า ๆ
        frame.BeginAnimation(OpacityProperty, new DoubleAnimation(0.55, 1.0, TimeSpan.FromSeconds(0.8))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });

        // The handle only exists after SourceInitialized, so the extended styles are ORed onto the
        // current ones here rather than in the constructor.
        SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        };
    }

    /// <summary>
    /// Calls Show or Hide only when the visibility actually changes, so repeated calls with the
    /// same value do nothing.
    /// </summary>
    public void SetActive(bool on) { if (on && !IsVisible) Show(); else if (!on && IsVisible) Hide(); }
}
