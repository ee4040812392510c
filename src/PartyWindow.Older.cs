/*
 * Shows a small always-on-top card that lists the other party members by distance, each with a
 * name, a distance and a health bar, and rebuilds its rows only when the displayed values change.
 * Click-through comes from Win32 extended styles, which can only be set once the window handle
 * exists. KeepClickThrough puts them back after a re-show. SetMove toggles dragging and the border
 * colour, and saves the position when moving mode is left while the window is visible. Place runs
 * once after the first render, because it needs the measured size.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;

namespace SolriVan;

/// <summary>
/// A small readout of your own GP party without the tab in PGU Map. Transparent and completely
/// click-through until moving mode is chosen, so it never steals a
/// click from the game beneath it. Position is saved once when moving mode is left.
/// </summary>
public sealed class PartyWindow : Window
{
    /// <summary>
    /// Extended-style index and bits: TRANSPARENT plus LAYERED lets mouse input fall through,
    /// TOOLWINDOW keeps the window out of Alt+Tab, and NOACTIVATE stops it from taking focus.
    /// </summary>
    private const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000,
                      WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;

    private static readonly Brush Faint = new SolidColorBrush(Color.FromArgb(0x60, 0xFF, 0xB7, 0xC9));

    private static readonly Brush Moving = new SolidColorBrush(Color.FromRgb(0xFF, 0x80, 0x97));
    private static readonly Brush Track = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
    private static readonly Brush Soft = new SolidColorBrush(Color.FromRgb(0xD5, 0xDC, 0xEA));

    [DllImport("user32.dll")] private static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint h, int i, int v);

    private readonly Settings cfg;
    private readonly StackPanel rows = new();
    private readonly Border card;
    private nint hwnd;
    /// <summary>
    /// placed makes Place run only on the first ContentRendered, so later renders keep the position
    /// the user dragged to.
    /// </summary>
    private bool moving, placed;
    private string? lastKey; // null until the first update, which always renders

    public PartyWindow(Settings cfg)
    {
        this.cfg = cfg;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");

        card = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 6, 10, 6),
            BorderThickness = new Thickness(1.2), Width = 190,
            Background = new SolidColorBrush(Color.FromArgb(0x99, 0x23, 0x32, 0x5C)),
            BorderBrush = Faint, Child = rows,
        };
        Content = new Grid { Margin = new Thickness(4), Children = { card } };

        SourceInitialized += (_, _) =>
        {
            hwnd = new WindowInteropHelper(this).Handle;
            // hwnd is zero until this handler runs, so a SetMove call made earlier only records
            // the flag, and this line applies it.
            SetClickThrough(!moving);
        };
        ContentRendered += (_, _) => { if (!placed) { Place(); placed = true; } };
        // Only drags while moving mode is on; otherwise the window is click-through anyway.
        MouseLeftButtonDown += (_, _) => { if (moving) DragMove(); };
    }

    /// <summary>Refresh from the latest GP frame. `party` excludes you; `myX/myY` places the rest.</summary>
    public void Update(IReadOnlyList<PartyMember> party, double myX, double myY)
    {
        // Health is clamped to 0..1 and rounded to a percent. Distance is divided by 100 and shown
        // as metres: dx 30000 and dy 40000 give 50000, which shows as 500.
        var rendered = party.Select(m => (m.Name, m.Leader,
            Health: (int)Math.Round(Math.Clamp(m.Health, 0, 1) * 100),
            Metres: (int)Math.Round(Math.Sqrt(Math.Pow(m.X - myX, 2) + Math.Pow(m.Y - myY, 2)) / 100)))
            .ToList();
        // Render only when something actually changed.
        var key = string.Join("|", rendered.Select(v => $"{v.Name},{v.Leader},{v.Health},{v.Metres}"));
        // The key is built from the rounded values, so movement that leaves the shown numbers
        // unchanged skips the rebuild.
        if (key == lastKey) return;
        lastKey = key;
        rows.Children.Clear();

        // The count adds one because party excludes you.
        rows.Children.Add(new TextBlock
        {
            Text = $"ปาร์ตี้ · {rendered.Count + 1} คน",
            FontSize = 10.5, Foreground = Soft, Margin = new Thickness(0, 0, 0, 3),
        });
        foreach (var v in rendered.OrderBy(v => v.Metres))
        {
            var r = new DockPanel { LastChildFill = true };
            // From 1000 up the distance switches to kilometres with one decimal, so 1250 shows as
            // 1.3.
            var dist = new TextBlock
            {
                Text = v.Metres >= 1000 ? $"{v.Metres / 1000.0:0.0} กม." : $"{v.Metres} ม.",
                FontSize = 11, Foreground = Soft, Margin = new Thickness(6, 0, 0, 0),
            };
            // Docking the distance on the right before the name is added lets the name fill the
            // rest of the row and trim with an ellipsis.
            DockPanel.SetDock(dist, Dock.Right);
            r.Children.Add(dist);
            r.Children.Add(new TextBlock
            {
                Text = (v.Leader ? "★ " : "") + v.Name,
                FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });

            var bar = new Grid { Height = 4, Margin = new Thickness(0, 2, 0, 5) };
            bar.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = Track });
            // Above 50 is green, 26 to 50 is amber, and 25 or below is red.
            var hue = v.Health > 50 ? Color.FromRgb(0x3D, 0xD6, 0x8C)
                    : v.Health > 25 ? Color.FromRgb(0xFF, 0xC8, 0x3D) : Color.FromRgb(0xFF, 0x6B, 0x8B);
            // 168 is about the card's inner width (190 minus the padding and border), so 100
            // percent fills the track.
            bar.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(hue),
                HorizontalAlignment = HorizontalAlignment.Left, Width = 168 * v.Health / 100.0,
            });
            rows.Children.Add(r);
            rows.Children.Add(bar);
        }
    }

    private void Place()
    {
        var wa = SystemParameters.WorkArea;
        // A negative saved coordinate means no position has been saved. The default is 8 DIPs from
        // the right edge of the work area, centred vertically.
        Left = cfg.PartyLeft >= 0 ? cfg.PartyLeft : wa.Right - ActualWidth - 8;
        Top = cfg.PartyTop >= 0 ? cfg.PartyTop : wa.Top + (wa.Height - ActualHeight) / 2;
        // Math.Max keeps the upper bound no lower than the lower bound when the window is larger
        // than the work area, which Math.Clamp requires.
        Left = Math.Clamp(Left, wa.Left, Math.Max(wa.Left, wa.Right - ActualWidth));
        Top = Math.Clamp(Top, wa.Top, Math.Max(wa.Top, wa.Bottom - ActualHeight));
    }

    public void SetMove(bool on)
    {
        moving = on;
        if (hwnd != IntPtr.Zero) SetClickThrough(!on);
        card.BorderBrush = on ? Moving : Faint;
        if (!on && IsVisible) { cfg.PartyLeft = Left; cfg.PartyTop = Top; cfg.Save(); }
    }

    /// <summary>A WPF re-show clears WS_EX_TRANSPARENT; restore it without resetting our position.</summary>
    public void KeepClickThrough()
    {
        if (moving || hwnd == IntPtr.Zero) return;
        // Styles are re-applied only when either of the two bits is missing.
        if ((GetWindowLong(hwnd, GWL_EXSTYLE) & (WS_EX_TRANSPARENT | WS_EX_LAYERED))
            != (WS_EX_TRANSPARENT | WS_EX_LAYERED)) SetClickThrough(true);
    }

    private void SetClickThrough(bool on)
    {
        // LAYERED, TOOLWINDOW and NOACTIVATE are always added; only TRANSPARENT follows on.
        var s = GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
        s = on ? s | WS_EX_TRANSPARENT : s & ~WS_EX_TRANSPARENT;
        SetWindowLong(hwnd, GWL_EXSTYLE, s);
    }
}
