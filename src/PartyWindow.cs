/*
 * Shows an always-on-top, borderless overlay that lists the other party members with name,
 * distance and a health bar, drawn either as plain rows or as styled cards depending on the static
 * Cards flag. Update turns each snapshot into a text key and rebuilds the rows only when that key
 * changes. The window is made click-through by setting extended window styles through user32.
 * SetMove switches to a move mode where dragging works and, on leaving it, saves the position to
 * Settings. Place positions the window once after its first render, and avatar pictures are cached
 * per URL.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace SolriVan;

public sealed class PartyWindow : Window
{
    [DllImport("user32.dll")] static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll")] static extern int SetWindowLong(nint h, int i, int v);
    /// <summary>
    /// GWL_EXSTYLE selects the extended style word; the other constants are its bits for mouse
    /// pass-through, layering, tool window and no-activation.
    /// </summary>
    const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x8000000;

    readonly Settings cfg;
    readonly StackPanel rows = new();
    readonly Border card;
    /// <summary>
    /// Zero until SourceInitialized, and style changes are skipped while it is zero.
    /// </summary>
    nint hwnd;
    /// <summary>
    /// placed makes Place run only on the first ContentRendered, so later size changes do not move
    /// the window.
    /// </summary>
    bool moving, placed;
    /// <summary>
    /// Fingerprint of the last rendered snapshot, compared in Update.
    /// </summary>
    string lastKey = "";
    /// <summary>เปิด = การ์ดใบเต็ม (รูป + กรอบ + สไตล์) · ปิด = แถวเรียบ</summary>
    public static volatile bool Cards;

    static readonly Brush Faint = new SolidColorBrush(Color.FromArgb(96, 255, 183, 201));
    static readonly Brush Moving = new SolidColorBrush(Color.FromRgb(255, 128, 151));
    static readonly Brush Track = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255));
    static readonly Brush Soft = new SolidColorBrush(Color.FromRgb(213, 220, 234));
    /// <summary>
    /// Also stores null for rejected or failed URLs, so they are not fetched again.
    /// </summary>
    readonly Dictionary<string, Brush?> avatars = [];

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
        // With sizing to content, ActualWidth and ActualHeight are only real after rendering,
        // which is why placement waits for ContentRendered.
        SizeToContent = SizeToContent.WidthAndHeight;
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        card = new()
        {
            CornerRadius = new(12), Padding = new(10, 6, 10, 6), BorderThickness = new(1.2),
            Width = 222,
            Background = new SolidColorBrush(Color.FromArgb(153, 35, 50, 92)), BorderBrush = Faint,
            Child = rows
        };

        var stage = new Grid { Margin = new(4) };
        stage.Children.Add(card);
        Content = stage;
        SoftRender.Use(this);

        SourceInitialized += (_, _) =>
        {
            // The handle only exists from SourceInitialized on; if SetMove ran earlier, its saved
            // moving flag decides the style applied here.
            hwnd = new WindowInteropHelper(this).Handle;
            SetClickThrough(!moving);
        };
        // ตอนนี้รู้ขนาดจริงแล้ว — วางตำแหน่งครั้งเดียว
        ContentRendered += (_, _) =>
        {
            if (placed) return;
            Place();
            placed = true;
        };

        // Dragging only in move mode; otherwise the window is click-through and gets no clicks.
        MouseLeftButtonDown += (_, _) => { if (moving) DragMove(); };
    }

    public void Update(IReadOnlyList<PartyMember> party, double myX, double myY)
    {
        // Hp is health clamped to 0..1 as a percentage; Dist is the straight-line distance divided
        // by 500, rounded, times 5, so dx 3000 and dy 4000 give 5000 / 500 = 10, which becomes 50.
        var others = party.Select(m => (
            m.Name, m.Leader, Hp: (int)Math.Round(Math.Clamp(m.Health, 0, 1) * 100),
            Dist: (int)Math.Round(Math.Sqrt(Math.Pow(m.X - myX, 2) + Math.Pow(m.Y - myY, 2)) / 500) * 5,
            Color: m.Look?.Color ?? "", Sup: m.Look?.Sup ?? false, Frame: m.Look?.Frame ?? "", Kill: m.Look?.Kill ?? "", Avatar: m.Avatar)).ToList();
        // Every displayed field goes into the key, plus a "c|" prefix when Cards is on, so
        // toggling the mode or any change forces a rebuild while identical snapshots do nothing.
        var key = (Cards ? "c|" : "") + string.Join("|", others.Select(v => $"{v.Name},{v.Leader},{v.Hp},{v.Dist},{v.Color},{v.Sup},{v.Frame},{v.Kill},{v.Avatar}"));
        if (key == lastKey) return;
        lastKey = key;

        rows.Children.Clear();
        card.Width = Cards ? 222 : 190; // การ์ดใบเต็มกว้างกว่า
        // The header count adds one to the number of listed members.
        rows.Children.Add(new TextBlock { Text = $"ปาร์ตี้ · {others.Count + 1} คน", FontSize = 10.5, Foreground = Soft, Margin = new(2, 0, 0, 4) });
        // Nearest first; OrderBy is stable, so equal distances keep the party order.
        foreach (var e in others.OrderBy(v => v.Dist))
            rows.Children.Add(Cards
                ? MemberCard(e.Name, e.Leader, e.Hp, e.Dist, e.Color, e.Sup, e.Frame, e.Kill, e.Avatar)
                : PlainRow(e.Name, e.Leader, e.Hp, e.Dist, e.Color, e.Sup));
    }

    /// <summary>แถวเรียบ: ชื่อ (สีตามลุค) + ระยะ + แถบ HP</summary>
    UIElement PlainRow(string name, bool leader, int hp, int dist, string? color, bool sup)
    {
        var outer = new StackPanel();
        var line = new DockPanel { LastChildFill = true };
        // From 1000 up the value is divided by 1000 with one decimal, so 2500 shows as 2.5.
        var dtxt = new TextBlock { Text = dist >= 1000 ? $"{dist / 1000.0:0.0} กม." : $"{dist} ม.", FontSize = 11, Foreground = Soft, Margin = new(6, 0, 0, 0) };
        // The right-docked distance is added before the name, so LastChildFill gives the name only
        // the remaining width and trims it with an ellipsis.
        DockPanel.SetDock(dtxt, Dock.Right);  // ระยะชิดขวา
        line.Children.Add(dtxt);
        line.Children.Add(new TextBlock
        {
            Text = (leader ? "★ " : "") + name + (sup ? " 💎" : ""), FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = Looks.Name(color) ?? Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis
        });
        var grid = new Grid { Height = 4, Margin = new(0, 2, 0, 5) };
        grid.Children.Add(new Border { CornerRadius = new(2), Background = Track });
        // Above 50 is green, 26 to 50 yellow, 25 or less red.
        var c = hp > 50 ? Color.FromRgb(61, 214, 140) : hp > 25 ? Color.FromRgb(255, 200, 61) : Color.FromRgb(255, 107, 139);
        // The fill scales to 168 at full health, so hp 50 gives 84.
        grid.Children.Add(new Border { CornerRadius = new(2), Background = new SolidColorBrush(c), HorizontalAlignment = HorizontalAlignment.Left, Width = 168 * hp / 100.0 });
        outer.Children.Add(line);
        outer.Children.Add(grid);
        return outer;
    }

    /// <summary>การ์ดใบเต็ม: รูป + ชื่อ + ระยะ + แถบ HP · มีสไตล์ = ขอบไล่สี + พื้นไล่สี
    /// · มีกรอบ = ขอบกรอบ + เรืองแสงจางด้านหลัง · ไม่มีทั้งสอง = พื้นทึบจาง</summary>
    UIElement MemberCard(string name, bool leader, int hp, int dist, string? color, bool sup, string frameId, string killId, string avatar)
    {
        // A kill style, when found, decides the card's border and background ahead of any frame.
        var k = KillStyles.Get(killId);
        var frame = Looks.Frame(frameId);
        var av = new Grid { Width = 30, Height = 30, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 7, 0) };
        // The frame border is 2.5 thick, or none without a frame.
        double b = frame != null ? 2.5 : 0;
        // The first letter of the name (or "?" for an empty name) sits underneath as a fallback
        // when there is no picture.
        av.Children.Add(new Border
        {
            CornerRadius = new(9), BorderThickness = new(b), BorderBrush = frame,
            Background = new SolidColorBrush(Color.FromRgb(249, 221, 232)),
            Child = new TextBlock { Text = name.Length > 0 ? name[..1].ToUpperInvariant() : "?", FontSize = 13,
                FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(156, 53, 95)),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });
        var pic = Avatar(avatar);
        // The picture is inset by the border thickness and its corner radius shrunk to match, so
        // it sits inside the frame; Math.Max keeps the radius non-negative.
        if (pic != null) av.Children.Add(new Border { CornerRadius = new(Math.Max(0, 9 - b)), Margin = new(b), Background = pic });

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var line = new DockPanel { LastChildFill = true };
        var dtxt = new TextBlock { Text = dist >= 1000 ? $"{dist / 1000.0:0.0} กม." : $"{dist} ม.", FontSize = 10.5, Foreground = Soft, Margin = new(6, 0, 0, 0) };
        DockPanel.SetDock(dtxt, Dock.Right);  // ระยะชิดขวา
        line.Children.Add(dtxt);
        line.Children.Add(new TextBlock
        {
            Text = (leader ? "★ " : "") + name + (sup ? " 💎" : ""), FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = Looks.Name(color) ?? Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis
        });
        info.Children.Add(line);
        var grid = new Grid { Height = 4, Margin = new(0, 4, 0, 0) };
        grid.Children.Add(new Border { CornerRadius = new(2), Background = Track });
        var c = hp > 50 ? Color.FromRgb(61, 214, 140) : hp > 25 ? Color.FromRgb(255, 200, 61) : Color.FromRgb(255, 107, 139);
        // Full health fills 150, narrower than the plain row's bar.
        grid.Children.Add(new Border { CornerRadius = new(2), Background = new SolidColorBrush(c), HorizontalAlignment = HorizontalAlignment.Left, Width = 150 * hp / 100.0 });
        info.Children.Add(grid);

        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(av, Dock.Left);
        row.Children.Add(av);
        row.Children.Add(info);
        var card = new Border
        {
            CornerRadius = new(10), Padding = new(6, 5, 8, 5), Margin = new(0, 0, 0, 5), Child = row,
        };
        if (k != null)
        {
            var lg = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 1) };
            for (int i = 0; i < k.Border.Length; i++)
                lg.GradientStops.Add(new GradientStop(KillStyles.C(k.Border[i]), i / (double)(k.Border.Length - 1)));
            card.BorderBrush = lg; card.BorderThickness = new(1.5);
            // Vertical-ish gradient at 20 degrees from BgTop to BgBottom, slightly see-through.
            card.Background = new LinearGradientBrush(KillStyles.C(k.BgTop), KillStyles.C(k.BgBottom), 20) { Opacity = 0.92 };
        }
        else if (frame != null)
        {
            card.BorderBrush = frame; card.BorderThickness = new(1.5);
            // เรืองแสงจางจากสีกรอบ + ชั้นพื้นมืดทับ แล้วจึงวางเนื้อหา
            var glow = new Grid();
            card.Background = Brushes.Transparent;
            // A WPF element can have only one parent, so row must be detached from the card before
            // it is added to glow, or the add throws.
            card.Child = null;
            // The negative margins cancel the card's padding so the glow and dark layer cover the
            // whole inside of the border.
            glow.Children.Add(new Border { CornerRadius = new(9), Background = frame, Opacity = 0.35, Margin = new(-6, -5, -8, -5) });
            glow.Children.Add(new Border { CornerRadius = new(9), Background = new SolidColorBrush(Color.FromArgb(140, 20, 28, 52)), Margin = new(-6, -5, -8, -5) });
            glow.Children.Add(row);
            card.Child = glow;
        }
        else
            card.Background = new SolidColorBrush(Color.FromArgb(85, 20, 28, 52));
        return card;
    }

    /// <summary>โหลดรูปจาก URL ครั้งเดียวต่อ URL แล้วเก็บแคชไว้ — URL ไม่ถูกต้องหรือโหลดไม่ได้ = null</summary>
    Brush? Avatar(string url)
    {
        // An empty URL returns null and is not cached.
        if (string.IsNullOrEmpty(url)) return null;
        // A hit returns the cached brush, including a cached null.
        if (avatars.TryGetValue(url, out var hit)) return hit;
        Brush? brush = null;
        // Only web addresses load; a file or share path from another player is not opened.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)) try
        {
            var b = new System.Windows.Media.Imaging.BitmapImage();
            // Decoding at 64 pixels wide keeps the memory of each avatar small, since it is shown
            // at 30.
            b.BeginInit(); b.UriSource = uri; b.DecodePixelWidth = 64;
            b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            b.EndInit();
            brush = new ImageBrush(b) { Stretch = Stretch.UniformToFill };
        }
        catch { }
        // Once more than 64 entries exist the whole cache is emptied before adding, so it never
        // holds more than 65.
        if (avatars.Count > 64) avatars.Clear(); // กันแคชโตไม่จำกัด
        avatars[url] = brush;
        return brush;
    }

    void Place()
    {
        var wa = SystemParameters.WorkArea;
        // A negative saved coordinate means none was saved; the default is 8 from the right edge
        // of the work area and vertically centred.
        Left = cfg.PartyLeft >= 0 ? cfg.PartyLeft : wa.Right - ActualWidth - 8;
        Top = cfg.PartyTop >= 0 ? cfg.PartyTop : wa.Top + (wa.Height - ActualHeight) / 2;
        // Math.Max keeps the upper bound at least the lower one when the window is larger than the
        // work area, since Math.Clamp throws if min exceeds max.
        Left = Math.Clamp(Left, wa.Left, Math.Max(wa.Left, wa.Right - ActualWidth));
        Top = Math.Clamp(Top, wa.Top, Math.Max(wa.Top, wa.Bottom - ActualHeight));
    }

    public void SetMove(bool on)
    {
        moving = on;
        // Before the handle exists, SourceInitialized applies the style later from moving.
        if (hwnd != 0) SetClickThrough(!on);
        card.BorderBrush = on ? Moving : Faint;
        // The position is saved only when leaving move mode while the window is shown.
        if (!on && IsVisible) { cfg.PartyLeft = Left; cfg.PartyTop = Top; cfg.Save(); }
    }

    /// <summary>ถ้าสไตล์ layered/คลิกทะลุหลุดไป (และไม่ได้อยู่ในโหมดย้าย) ให้ตั้งกลับ</summary>
    public void KeepClickThrough()
    {
        // Restores the style when either the pass-through or the layered bit is missing, and never
        // during move mode.
        if (!moving && hwnd != 0 && (GetWindowLong(hwnd, GWL_EXSTYLE) & (WS_EX_TRANSPARENT | WS_EX_LAYERED)) !=
            (WS_EX_TRANSPARENT | WS_EX_LAYERED))
            SetClickThrough(true);
    }

    void SetClickThrough(bool on)
    {
        // Layered, tool-window and no-activate bits are always set; only the pass-through bit is
        // toggled, which decides whether mouse input reaches the window.
        int ex = GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
        ex = on ? (ex | WS_EX_TRANSPARENT) : (ex & ~WS_EX_TRANSPARENT);
        SetWindowLong(hwnd, GWL_EXSTYLE, ex);
    }
}
