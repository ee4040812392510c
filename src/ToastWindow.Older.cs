/*
 * Hosts a vertical stack of notification cards in one borderless, topmost, transparent window.
 * Each Add call builds a card, puts it at the top, trims the oldest, positions the window against
 * the work area and starts a delayed fade. The window shows itself on the first card and hides
 * when its last card is gone, so one instance can be reused across calls. Native extended styles
 * are applied once the window handle exists.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace SolriVan;

/// <summary>Unified rounded notification toasts — stacked top-right (<c>topLeft=false</c>) or top-left
/// (<c>topLeft=true</c>). Click-through, never steals focus. Emoji render via
/// Segoe UI Emoji. Notifications auto-dismiss after ~6s; at most 4 are shown at once.</summary>
public sealed class ToastWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Extended styles OR'd onto the window: layered plus transparent let mouse input pass through,
    /// toolwindow keeps it out of Alt+Tab, and noactivate stops it taking focus.
    /// </summary>
    private const int WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x00080000, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLong")] private static extern int GetWindowLong(IntPtr h, int i);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLong")] private static extern int SetWindowLong(IntPtr h, int i, int v);

    private readonly System.Windows.Controls.StackPanel stack = new() { Width = 340 };
    private readonly bool topLeft;

    public ToastWindow(bool topLeft = false)
    {
        this.topLeft = topLeft;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; Topmost = true;
        ShowInTaskbar = false; ShowActivated = false; SizeToContent = SizeToContent.Height; Width = 340; Content = stack;
        // The native handle exists only from SourceInitialized on, so the styles are set here.
        // Reading the current style first keeps the bits WPF already set.
        SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        };
    }

    /// <summary>kinds: pvp (⚔ red) · ai (🦖 orange) · announce (📢 blue) · prime (✦ gold) · nature (🍂 slate)</summary>
    public void Add(string kind, string text)
    {
        // Any unrecognised kind, null included, falls to the last arm.
        var (icon, accent, label) = kind switch
        {
            "pvp" => ("⚔", Color.FromRgb(225, 29, 72), "PvP"),
            "ai" => ("🦖", Color.FromRgb(249, 115, 22), "AI"),
            "announce" => ("📢", Color.FromRgb(59, 130, 246), "ประกาศจากเซิร์ฟ"),
            "prime" => ("✦", Color.FromRgb(224, 154, 27), "เควส Prime"),
            _ => ("🍂", Color.FromRgb(71, 85, 105), "ธรรมชาติ"),
        };
        var row = new System.Windows.Controls.DockPanel();
        var dot = new System.Windows.Controls.Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Background = new SolidColorBrush(accent),
            Margin = new Thickness(0, 0, 10, 0), BorderBrush = Brushes.White, BorderThickness = new Thickness(2),
            Child = new System.Windows.Controls.TextBlock { Text = icon, FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 14,
                Foreground = Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center },
        };
        System.Windows.Controls.DockPanel.SetDock(dot, System.Windows.Controls.Dock.Left); row.Children.Add(dot);
        var col = new System.Windows.Controls.StackPanel();
        col.Children.Add(new System.Windows.Controls.TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(accent) });
        col.Children.Add(new System.Windows.Controls.TextBlock { Text = text, FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)), TextWrapping = System.Windows.TextWrapping.Wrap });
        row.Children.Add(col);
        var card = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(14), Background = new SolidColorBrush(Color.FromArgb(240, 255, 255, 255)),
            Child = row, Padding = new Thickness(10, 8, 12, 8), Margin = new Thickness(0, 0, 0, 8),
            BorderBrush = new SolidColorBrush(accent), BorderThickness = new Thickness(0, 0, 0, 3),
        };
        // Cards inherit the application-wide HudFont resource, and FindResource throws if that key
        // is not defined.
        System.Windows.Documents.TextElement.SetFontFamily(card, (FontFamily)Application.Current.FindResource("HudFont"));
        // The newest card goes at index 0, so trimming from the end drops the oldest. For example,
        // a fifth Add leaves the four newest cards.
        stack.Children.Insert(0, card);
        while (stack.Children.Count > 4) stack.Children.RemoveAt(stack.Children.Count - 1);

        // Position is recomputed on every call. With Width 340 and a work-area right edge of 1920,
        // the right-hand Left is 1920 - 340 - 16 = 1564.
        var wa = SystemParameters.WorkArea; Left = topLeft ? wa.Left + 16 : wa.Right - Width - 16; Top = wa.Top + 16; if (!IsVisible) Show();
        var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.6)) { BeginTime = TimeSpan.FromSeconds(6) };
        // After the 6 s delay plus the 0.6 s fade, the card is removed. Once no cards remain the
        // window hides, and a later Add shows it again.
        fade.Completed += (_, _) => { stack.Children.Remove(card); if (stack.Children.Count == 0) Hide(); };
        card.BeginAnimation(OpacityProperty, fade);
    }
}
