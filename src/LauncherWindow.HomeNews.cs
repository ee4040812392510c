/*
 * Builds parts of the launcher's home page in code: a pink button template, a species quota grid,
 * a Play button template, and news rows whose details can be expanded or collapsed. News data
 * comes as a list of tuples parsed from a JSON element, and NewsRow turns each tuple into a row.
 * The open or closed state of each row is kept in newsOpen under a date|title key, so a rebuilt
 * row reopens the way the user left it. RunNewsShot uses the same builders with no window open: it
 * fetches or falls back to sample JSON, renders rows to PNG files, writes a text log and then
 * shuts the application down.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolriVan;

public partial class LauncherWindow : Window
{
    /// <summary>
    /// The Border factory is named "B" so both triggers can target it by name. On hover the
    /// gradient is replaced by the darker solid end colour. When pressed, the border scales to 97%
    /// around its centre, because RenderTransformOrigin is set to 0.5,0.5.
    /// </summary>
    private static System.Windows.Controls.ControlTemplate PinkButton(Thickness pad, double radius)
    {
        var b = new FrameworkElementFactory(typeof(System.Windows.Controls.Border), "B");
        b.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(radius));
        b.SetValue(System.Windows.Controls.Border.PaddingProperty, pad);
        b.SetValue(System.Windows.Controls.Border.BackgroundProperty, new LinearGradientBrush(
            Color.FromRgb(0xff, 0x9f, 0xc9), Color.FromRgb(0xff, 0x5f, 0xa3), 45));
        b.SetValue(System.Windows.UIElement.RenderTransformOriginProperty, new Point(0.5, 0.5));
        var cp = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        cp.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        b.AppendChild(cp);
        var t = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
        t.VisualTree = b;
        var hover = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(System.Windows.Controls.Border.BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(0xff, 0x5f, 0xa3)), "B"));
        t.Triggers.Add(hover);
        var pressed = new System.Windows.Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(System.Windows.UIElement.RenderTransformProperty, new ScaleTransform(0.97, 0.97), "B"));
        t.Triggers.Add(pressed);
        return t;
    }

    private StackPanel QuotaSection()
    {
        // Counts come from info's "species" object, and only entries that parse as Int32 are kept;
        // a missing or non-object value leaves every species at zero. Cards are sorted by player
        // count, highest first, then by name. For example, counts 3, 0 and 3 for C, A and B give
        // the order B, C, A.
        var sp = Section("🦖", "โควตาการเล่น");
        sp.Children.Add(T("คนที่เล่นแต่ละสายพันธุ์อยู่ตอนนี้ จากจำนวนที่เปิดให้เล่นได้ (อิสระ = ไม่จำกัด)", 12, FontWeights.Normal, Soft, 1));
        var counts = new Dictionary<string, int>();
        if (info is JsonElement inf && inf.TryGetProperty("species", out var spe) && spe.ValueKind == JsonValueKind.Object)
            foreach (var p in spe.EnumerateObject())
                if (p.Value.TryGetInt32(out int v)) counts[p.Name] = v;
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var s in Species.OrderByDescending(s => counts.GetValueOrDefault(s)).ThenBy(s => s))
        {
            int pl = counts.GetValueOrDefault(s);
            var quota = AppConfig.PlayQuota(s);
            // A null quota means no limit, so the species is never full. Otherwise it is full once
            // players reach the quota: with a quota of 4, a count of 4 is full and 3 is not; a
            // quota of 0 is full even at zero players.
            bool full = quota is int qq && pl >= qq;
            var dp = new DockPanel();
            var num = new Border { Width = 58, Height = 44, CornerRadius = new CornerRadius(12),
                Margin = new Thickness(8, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(0xf4, 0xf8, 0xff)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xdc, 0xeb, 0xff)), BorderThickness = new Thickness(1.5) };
            var stNum = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var ta = T(pl.ToString(), 16, FontWeights.Bold, Color.FromRgb(0x3b, 0x82, 0xf6), 1);
            ta.HorizontalAlignment = HorizontalAlignment.Center;
            var tb = T("/ " + (quota is int q2 ? q2.ToString() : "อิสระ"), 10, FontWeights.SemiBold, Soft, 1);
            tb.HorizontalAlignment = HorizontalAlignment.Center;
            stNum.Children.Add(ta); stNum.Children.Add(tb);
            num.Child = stNum;
            // DockPanel docks children in the order they are added: the count badge goes right,
            // the avatar goes left, and the name stack added last fills the rest.
            DockPanel.SetDock(num, Dock.Right);
            dp.Children.Add(num);
            // avatar
            var av = new Grid { Width = 40, Height = 40, Margin = new Thickness(0, 0, 8, 0) };
            // A missing or unreadable asset image is swallowed, so that card simply has no avatar.
            try { av.Children.Add(new System.Windows.Controls.Image { Source = new BitmapImage(new Uri($"pack://application:,,,/Assets/dinos/{s}.png")), Stretch = Stretch.Uniform }); } catch { }
            DockPanel.SetDock(av, Dock.Left);
            dp.Children.Add(av);
            // name + status
            var st = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var tn = T(s, 13, FontWeights.Bold); tn.TextTrimming = TextTrimming.CharacterEllipsis; tn.TextWrapping = TextWrapping.NoWrap;
            st.Children.Add(tn);
            var stb = new Border {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 0, 7, 1),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 3, 0, 0),
                Background = new SolidColorBrush(full ? Color.FromRgb(0xff, 0xe4, 0xee) : Color.FromRgb(0xe0, 0xf7, 0xec)),
                Child = T(full ? "เต็ม" : "พร้อมเล่น", 11, FontWeights.SemiBold,
                    full ? Pink : Color.FromRgb(0x10, 0xb9, 0x81), 1) };
            st.Children.Add(stb);
            dp.Children.Add(st);
            grid.Children.Add(new Border { CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromArgb(153, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xdc, 0xeb, 0xff)), BorderThickness = new Thickness(1.5),
                Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 8, 8), Child = dp });
        }
        sp.Children.Add(grid);
        return sp;
    }

    /// <summary>
    /// The template is parsed from XAML at run time, so each call returns a new template instance.
    /// The x namespace is declared on the Border so that x:Name='B' resolves, and the hover trigger
    /// needs that name to target it.
    /// </summary>
    private ControlTemplate PlayTemplate()
    {
        const string t = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>
          <Border x:Name='B' CornerRadius='40' BorderBrush='White' BorderThickness='4' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
            <Border.Background><LinearGradientBrush StartPoint='0,0' EndPoint='0,1'><GradientStop Color='#FF8FB8' Offset='0'/><GradientStop Color='#FF5A93' Offset='1'/></LinearGradientBrush></Border.Background>
            <Border.Effect><DropShadowEffect Color='#FF6F9F' BlurRadius='18' ShadowDepth='3' Opacity='0.5'/></Border.Effect>
            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center' VerticalAlignment='Center'>
              <TextBlock Text='🦖' FontFamily='Segoe UI Emoji' FontSize='30' Foreground='White' VerticalAlignment='Center' Margin='0,0,10,0'/>
              <StackPanel><TextBlock Text='PLAY' FontSize='30' FontWeight='Bold' Foreground='White'/><TextBlock Text='เริ่มเกม' FontSize='13' Foreground='White' HorizontalAlignment='Center'/></StackPanel>
            </StackPanel>
          </Border>
          <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.92'/></Trigger></ControlTemplate.Triggers>
        </ControlTemplate>";
        return (ControlTemplate)XamlReader.Parse(t);
    }

    private List<(string Date, string Title, bool New, string Body)> NewsItems() =>
        NewsItems(info);

    /// <summary>
    /// Both date and title are read with GetProperty, so a news entry without them throws rather
    /// than being skipped. "new" counts only when it is the JSON literal true. Body is used only
    /// when it is a string, and it is trimmed.
    /// </summary>
    private static List<(string Date, string Title, bool New, string Body)> NewsItems(JsonElement? info)
    {
        var news = new List<(string, string, bool, string)>();
        if (info is JsonElement inf && inf.TryGetProperty("news", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var n in arr.EnumerateArray())
                news.Add((n.GetProperty("date").GetString() ?? "", n.GetProperty("title").GetString() ?? "",
                    n.TryGetProperty("new", out var nw) && nw.ValueKind == JsonValueKind.True,
                    n.TryGetProperty("body", out var b) && b.ValueKind == JsonValueKind.String
                        ? (b.GetString() ?? "").Trim() : ""));
        // The list always has at least one entry. With no info yet it holds the loading
        // placeholder, otherwise the empty-news text. This is why callers can index [0] without
        // checking.
        if (news.Count == 0) news.Add(("", !info.HasValue ? "กำลังโหลดข่าว…" : "ยังไม่มีข่าว", false, ""));
        return news;
    }

    private static UIElement NewsRow(string date, string title, bool isNew, string body = "", bool first = false)
    {
        var dp = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        // The NEW badge is docked left before the date, so it comes before the 82-wide date
        // column.
        if (isNew)
        {
            var b = new Border { CornerRadius = new CornerRadius(7), Background = new SolidColorBrush(Pink), Padding = new Thickness(5, 0, 5, 0),
                Margin = new Thickness(0, 2, 8, 0), VerticalAlignment = VerticalAlignment.Top,
                Child = T("NEW", 9, FontWeights.Bold, Colors.White, 1) };
            DockPanel.SetDock(b, Dock.Left);
            dp.Children.Add(b);
        }
        var dd = T(date, 12, FontWeights.Normal, Color.FromRgb(0xf4, 0x72, 0xb6), 1);
        dd.Width = 82; dd.TextWrapping = TextWrapping.NoWrap; dd.VerticalAlignment = VerticalAlignment.Top;
        dd.Margin = new Thickness(0, 1, 0, 0);
        DockPanel.SetDock(dd, Dock.Left); dp.Children.Add(dd);
        // With no body, the title is the last child and fills the row, and no toggle link is made.
        if (body == "") { dp.Children.Add(T(title, 13)); return dp; }
        var stack = new StackPanel();
        stack.Children.Add(T(title, 13));
        var details = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        // Carriage returns are removed before splitting, so CRLF and LF bodies give the same
        // lines. Whitespace-only lines become 5-pixel spacers.
        foreach (var raw in body.Replace("\r", "").Split('\n'))
        {
            var ln = raw.TrimEnd();
            if (ln.Trim() == "") { details.Children.Add(new Border { Height = 5 }); continue; }
            // A bullet line shows a fixed 12-wide bullet column, with the text docked beside it so
            // that wrapped text stays indented. All leading bullets and spaces are stripped from
            // the text.
            if (ln.StartsWith("•"))
            {
                var gd = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                var bullet = T("•", 12.5, FontWeights.Normal, Soft, 1); bullet.Width = 12; bullet.TextWrapping = TextWrapping.NoWrap;
                DockPanel.SetDock(bullet, Dock.Left); gd.Children.Add(bullet);
                gd.Children.Add(T(ln.TrimStart('•', ' '), 12.5, FontWeights.Normal, Soft, 1));
                details.Children.Add(gd);
            }
            else
            {
                var tb = T(ln, 12.5, FontWeights.Normal, Soft, 1);
                tb.Margin = new Thickness(0, 1, 0, 1);
                details.Children.Add(tb);
            }
        }
        stack.Children.Add(details);
        var link = T("", 12, FontWeights.SemiBold, Color.FromRgb(0x5b, 0x9b, 0xf5), 1);
        link.Cursor = Cursors.Hand; link.Margin = new Thickness(0, 3, 0, 0);
        // The Tag string lets RunNewsShot find toggle links by walking the visual tree.
        link.HorizontalAlignment = HorizontalAlignment.Left; link.Tag = "newsToggle";
        // Rows are keyed by date and title, so two news items with the same date and title share
        // one open/closed state.
        string key = date + "|" + title;
        void ApplyLink(bool o) { link.Text = o ? "▾ ย่อ" : "▸ ดูเพิ่ม"; details.Visibility = o ? Visibility.Visible : Visibility.Collapsed; }
        // A stored state wins over the default. Without one, only the row built with first=true
        // starts expanded.
        ApplyLink(newsOpen.TryGetValue(key, out var pre) ? pre : first);
        link.MouseLeftButtonUp += (_, e) =>
        {
            // The new state is the opposite of what is shown now, and it is written to newsOpen so
            // later rebuilds of the same row start the same way. Setting Handled stops the click
            // from reaching parent elements.
            bool o = details.Visibility != Visibility.Visible;
            ApplyLink(o); newsOpen[key] = o; e.Handled = true;
        };
        stack.Children.Add(link);
        dp.Children.Add(stack);
        return dp;
    }

    public static void RunNewsShot(string png, int? width)
    {
        string raw;
        string source = "live";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // The request runs on the thread pool and is waited on synchronously with a 10-second
            // timeout. Any failure, including a timeout, drops to the built-in sample feed and
            // changes the logged source to "sample".
            raw = Task.Run(() => http.GetStringAsync("https://news-feed.example/api/public")).GetAwaiter().GetResult();
        }
        catch { raw =
            "{\"news\":[{\"date\":\"2026-11-07\",\"title\":\"📱 อัปเดตแอป: แก้อาการแอปค้าง\",\"new\":true,\"body\":\"สาเหตุ: หน่วยความจำเพิ่มขึ้นระหว่างเล่น\\n• แอปไม่ค้างตอนติดตั้งเวอร์ชันใหม่\\n• เช็คหน่วยความจำถี่ขึ้น รีสตาร์ทก่อนเครื่องหน่วงทั้งเครื่อง ข้อความยาวมากเพื่อดูว่าตัดบรรทัดได้ถูกต้องหรือไม่\"},{\"date\":\"2026-11-06\",\"title\":\"🎒 เมนูกระเป๋า\",\"new\":true,\"body\":\"• ของที่ยังไม่ได้ใช้อยู่ในกระเป๋า\\n• ฝนผลไม้กลับมา\"},{\"date\":\"2026-11-01\",\"title\":\"ข่าวที่ไม่มีรายละเอียด\",\"new\":false}]}"; source = "sample"; }
        // Wraps a row in a card and a backdrop, then lays it out at width cw+28, which is the
        // content width plus the 14-pixel padding on each side. Night mode passes the card colours
        // through Bg and Line, and recolours text only after layout, once the visual tree holds
        // the TextBlocks.
        FrameworkElement Lay(UIElement inner, double cw, bool night)
        {
            var outer = new Border { CornerRadius = new CornerRadius(18), Padding = new Thickness(18),
                BorderThickness = new Thickness(1),
                Child = inner,
                Background = new SolidColorBrush(night ? Bg(Color.FromArgb(235, 255, 255, 255)) : Color.FromArgb(235, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(night ? Line(Colors.White) : Colors.White) };
            var host = new Border {
                Background = new SolidColorBrush(night ? Color.FromRgb(28, 24, 42) : Color.FromRgb(243, 230, 242)),
                Padding = new Thickness(14), Width = cw + 28, Child = outer };
            if (Application.Current.TryFindResource("UiFont") is System.Windows.Media.FontFamily f) TextElement.SetFontFamily(host, f);
            host.Measure(new Size(cw + 28, double.PositiveInfinity));
            host.Arrange(new Rect(host.DesiredSize));
            host.UpdateLayout();
            if (night) { NightText(host); host.UpdateLayout(); }
            return host;
        }
        void NightText(DependencyObject d)
        {
            // Only TextBlocks with a SolidColorBrush foreground are recoloured; other brushes keep
            // their colour.
            if (d is TextBlock tb && tb.Foreground is SolidColorBrush br) tb.Foreground = new SolidColorBrush(Fg(br.Color));
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++) NightText(System.Windows.Media.VisualTreeHelper.GetChild(d, i));
        }
        // Clone makes the root element independent of the JsonDocument. Text that is not valid
        // JSON throws here, outside the try below, so no log is written.
        JsonElement? data = JsonDocument.Parse(raw).RootElement.Clone();
        string dir = Path.GetDirectoryName(Path.GetFullPath(png))!; Directory.CreateDirectory(dir);
        var sb = new StringBuilder("source " + source + "\n");
        string baseName = Path.Combine(dir, Path.GetFileNameWithoutExtension(png));
        // Rows default to 420 pixels wide. The full page render below uses at least 760.
        double cw = width ?? 420;
        try
        {
            // The log lists each item's date, new flag, body length and title after the source
            // line, so the parsed data can be checked without opening the images.
            foreach (var it in NewsItems(data)) sb.Append($"{it.Date} new={it.New} body={it.Body.Length} {it.Title}\n");
            // Lays out the element again at its own width, then renders it at 96 DPI. Bitmap sizes
            // are rounded up, so an element 448.2 pixels wide gives a 449-pixel PNG.
            void shot(FrameworkElement e, string f) { e.UpdateLayout(); e.Measure(new Size(e.Width, double.PositiveInfinity)); e.Arrange(new Rect(e.DesiredSize)); e.UpdateLayout(); var bmp = new RenderTargetBitmap((int)Math.Ceiling(e.ActualWidth), (int)Math.Ceiling(e.ActualHeight), 96, 96, PixelFormats.Pbgra32); bmp.Render(e); var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp)); using var fs = File.Create(f); enc.Save(fs); }
            // The day and night shots use separate, freshly built rows with first=true. No click
            // has happened yet, so both show the first item expanded.
            shot(Lay(NewsRow(NewsItems(data)[0].Date, NewsItems(data)[0].Title, NewsItems(data)[0].New, NewsItems(data)[0].Body, true), cw, false), baseName + "-home-day.png");
            shot(Lay(NewsRow(NewsItems(data)[0].Date, NewsItems(data)[0].Title, NewsItems(data)[0].New, NewsItems(data)[0].Body, true), cw, true), baseName + "-home-night.png");
            shot(Lay(QuotaNewsSection(data), Math.Max(cw, 760), false), baseName + "-page-day.png");
            // The first item's row is built again, this time to be clicked in place; the number of
            // toggle links found is logged.
            var active = Lay(NewsRow(NewsItems(data)[0].Date, NewsItems(data)[0].Title, NewsItems(data)[0].New, NewsItems(data)[0].Body, true), cw, false);
            var links = new List<TextBlock>();
            void Find(DependencyObject d) { if (d is TextBlock tb && tb.Tag as string == "newsToggle") links.Add(tb); for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++) Find(System.Windows.Media.VisualTreeHelper.GetChild(d, i)); }
            Find(active);
            sb.Append($"links {links.Count}\n");
            // Raising MouseLeftButtonUp runs the toggle handler directly. The row starts expanded,
            // so this click collapses it and stores false under its key before the clicked shot.
            if (links.Count > 0) links[0].RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
            // Layout is redone at the same width as Lay used, so the collapsed details no longer
            // take up height in the bitmap.
            if (links.Count > 0) { active.UpdateLayout(); active.Measure(new Size(cw + 28, double.PositiveInfinity)); active.Arrange(new Rect(active.DesiredSize)); active.UpdateLayout(); shot(active, baseName + "-home-clicked.png"); }
            // A completely new element tree, not an event on the control above.
            if (links.Count > 0) links[0].RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
            // The rebuilt row reads true from newsOpen and starts expanded, which shows that the
            // state survives a rebuild.
            if (links.Count > 0) shot(Lay(NewsRow(NewsItems(data)[0].Date, NewsItems(data)[0].Title, NewsItems(data)[0].New, NewsItems(data)[0].Body, true), cw, false), baseName + "-home-rebuilt.png");
        }
        catch (Exception e) { sb.Append(e + "\n"); }
        // Log write failures are ignored. Shutdown runs in every case, including after a logged
        // exception.
        try { File.WriteAllText(baseName + ".txt", sb.ToString()); } catch { }
        Application.Current.Shutdown();
    }

}
