/*
 * Builds and shows a modal, borderless, card-styled dialog in code, and reports whether its OK
 * button closed it. Ask and Info both funnel into Show: Ask passes a cancel label so two buttons
 * appear, while Info passes null so only OK appears and the result is dropped. Show stacks an
 * optional icon, the title, an optional body and the button row inside a rounded Border, then
 * blocks in ShowDialog. The local ok flag is set only by the OK click, so Esc, the cancel button
 * or any other close returns false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SolriVan;

/// <summary>
/// กล่องยืนยัน/แจ้งเตือนในหน้าตาของแอป (การ์ดพาสเทล มุมมน) แทน MessageBox ของระบบ.
/// Ask = ปุ่มตกลง + ยกเลิก, Info = ปุ่มตกลงปุ่มเดียว. Esc หรือปิดหน้าต่าง = ยกเลิก.
/// </summary>
public static class Confirm
{
    /// <returns>true only when the OK button was pressed.</returns>
    public static bool Ask(Window? owner, string title, string body, string okText, bool danger = false, string icon = "")
        => Show(owner, title, body, okText, "ยกเลิก", danger, icon);

    /// <summary>
    /// The bool from Show is discarded, so closing by OK or by Esc ends the same way for the
    /// caller.
    /// </summary>
    public static void Info(Window? owner, string title, string body, string icon = "")
        => Show(owner, title, body, "ตกลง", null, false, icon);

    static bool Show(Window? owner, string title, string body, string okText, string? cancelText, bool danger, string icon)
    {
        // WPF allows AllowsTransparency only with WindowStyle.None, and both are needed for the
        // rounded card to float without a frame. Without an owner the dialog gets a taskbar entry
        // and stays topmost, so it cannot hide behind other windows; with one it copies the
        // owner's Topmost.
        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize, Width = 380, SizeToContent = SizeToContent.Height,
            ShowInTaskbar = owner is null, Topmost = owner is null || owner.Topmost, Title = title,
            WindowStartupLocation = owner is { IsVisible: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        // Uses the same visibility test as WindowStartupLocation, so a hidden owner is neither set
        // nor centred on.
        if (owner is { IsVisible: true }) w.Owner = owner;
        var pink = Color.FromRgb(255, 111, 168);
        var sp = new StackPanel();
        // An empty icon string adds no icon row.
        if (icon != "")
            sp.Children.Add(new TextBlock { Text = icon, FontSize = 34, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) });
        sp.Children.Add(new TextBlock
        {
            Text = title, FontSize = 17, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            Foreground = new SolidColorBrush(danger ? Color.FromRgb(225, 29, 72) : pink),
        });
        // An empty body adds nothing; a body with a line break, such as "a\nb", is left-aligned,
        // while a single line is centred.
        if (body != "")
            sp.Children.Add(new TextBlock
            {
                Text = body, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
                TextAlignment = body.Contains('\n') ? TextAlignment.Left : TextAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
            });

        bool ok = false;
        Button Btn(string text, Color bg, Color fg) => new()
        {
            Content = text, MinWidth = 110, Height = 38, Margin = new Thickness(5, 0, 5, 0), Padding = new Thickness(16, 0, 16, 0),
            FontSize = 14, FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
            Background = new SolidColorBrush(bg), Foreground = new SolidColorBrush(fg),
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        var okBtn = Btn(okText, danger ? Color.FromRgb(225, 29, 72) : Color.FromRgb(255, 123, 181), Colors.White);
        // IsDefault makes Enter click OK, which sets ok before closing.
        okBtn.IsDefault = true;
        okBtn.Click += (_, _) => { ok = true; w.Close(); };
        if (cancelText is not null)
        {
            var cancel = Btn(cancelText, Color.FromArgb(200, 255, 255, 255), Color.FromRgb(71, 85, 105));
            // IsCancel makes Esc click this button, which closes without touching ok.
            cancel.IsCancel = true;
            cancel.Click += (_, _) => w.Close();
            row.Children.Add(cancel);
        }
        // Cancel is added first, so OK always sits on the right.
        row.Children.Add(okBtn);
        sp.Children.Add(row);

        // The outer margin leaves room inside the transparent window for the drop shadow to show.
        var card = new Border
        {
            CornerRadius = new CornerRadius(22), BorderBrush = Brushes.White, BorderThickness = new Thickness(3),
            Padding = new Thickness(24, 20, 24, 20), Margin = new Thickness(14),
            Background = new LinearGradientBrush(Color.FromRgb(207, 230, 255), Color.FromRgb(253, 239, 246), 90),
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = .35 },
            Child = sp,
        };
        // DragMove only works while the left button is down, so the state is checked first.
        card.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) w.DragMove(); };
        // Gives Esc a way to close even in Info mode, which has no IsCancel button.
        w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };
        w.Content = card;
        w.ShowDialog();
        // Read after ShowDialog returns, when the click handler has had its only chance to set it.
        return ok;
    }
}
