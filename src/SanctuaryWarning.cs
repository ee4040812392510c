/*
 * Shows a warning overlay over the primary screen: a red radial vignette whose opacity pulses, and
 * a text banner near the top. The window is borderless, transparent, topmost and kept out of the
 * taskbar. Extended styles added once its handle exists let clicks pass through and keep it from
 * taking focus. SetActive is the only switch between showing with the pulse running and hiding
 * with it stopped.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;

namespace SolriVan;

/// <summary>
/// แจ้งเตือนออกนอก Sanctuary: ขอบจอแดงกระพริบ + แบนเนอร์ด้านบน
/// คลิกทะลุ ไม่แย่ง focus; ซ่อนเมื่อ SetActive(false)
/// </summary>
public sealed class SanctuaryWarning : Window
{
    private readonly System.Windows.Controls.Border vignette;
    private readonly DoubleAnimation pulse;

    public SanctuaryWarning()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Left = 0;
        Top = 0;
        // Size is taken from the primary screen only, once, at construction.
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;
        // The radius of 0.75 in box-relative units reaches past the edges. An edge midpoint sits
        // at 0.5/0.75, about 0.67 of the gradient, and a corner near 0.94, so corners are darker
        // than edge centers while the middle up to 0.55 stays clear.
        vignette = new System.Windows.Controls.Border
        {
            Background = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0, 225, 29, 72), 0.55),   // ใน: โปร่งใส
                    new GradientStop(Color.FromArgb(112, 225, 29, 72), 0.85), // เส้น
                    new GradientStop(Color.FromArgb(192, 176, 16, 48), 1),    // นอก: แดงเข้ม
                },
                RadiusX = 0.75, RadiusY = 0.75,
            },
        };
        var pill = new System.Windows.Controls.Border // แบนเนอร์ข้อความด้านบน
        {
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromArgb(230, 0xE1, 0x1D, 0x48)),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(2),
            Padding = new Thickness(18, 8, 18, 8),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 60, 0, 0), // เว้นจากขอบบน
            Child = new System.Windows.Controls.TextBlock
            {
                Text = "⚠ ออกจาก Sanctuary!  โตเกิน 40% เลือดจะลดเรื่อย ๆ",
                FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("HudFont"),
            },
        };
        var root = new System.Windows.Controls.Grid { IsHitTestVisible = false }; // คลิกทะลุ (ตัวหน้าต่างใช้ WS_EX_TRANSPARENT)
        root.Children.Add(vignette);
        root.Children.Add(pill);
        Content = root;
        // Opacity runs from 0.55 to 1 over 0.8 seconds and back, so one full pulse lasts 1.6
        // seconds.
        pulse = new DoubleAnimation(0.55, 1, TimeSpan.FromSeconds(0.8))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        SoftRender.Use(this);
        // The handle exists only from SourceInitialized, so the styles are merged into the current
        // ones here. TRANSPARENT passes mouse input through, NOACTIVATE leaves focus where it was,
        // and TOOLWINDOW keeps the window out of Alt+Tab.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            SetWindowLong(hwnd, GWL_EXSTYLE,
                GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_LAYERED | WS_EX_TRANSPARENT
                | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        };
    }

    public void SetActive(bool on)
    {
        // Acts only on a change of state, so repeated calls with the same value do nothing and do
        // not restart the pulse.
        if (on && !IsVisible)
        {
            Show();
            vignette.BeginAnimation(OpacityProperty, pulse);
        }
        else if (!on && IsVisible)
        {
            // Passing null removes the animation so it does not keep running while hidden.
            vignette.BeginAnimation(OpacityProperty, null);
            Hide();
        }
    }

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_LAYERED = 0x80000;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr h, int i);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr h, int i, int v);
}
