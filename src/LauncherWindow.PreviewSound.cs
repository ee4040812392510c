/*
 * Builds the skin preview card and the announcement soundboard page for the launcher window, plus
 * the colour helpers they use. SkinPreview reads colours from skinEdit. It either reuses one
 * shared DinoModelView by moving it into the new card, or falls back to a bundled PNG tinted
 * through an opacity mask. ToHsv/FromHsv convert between RGB and HSV, and Wheel keeps a static
 * cache of frozen HSV colour-wheel bitmaps. SoundPage's buttons call SendAnnounce, which posts to
 * the server, stores the outcome in soundMsg, and rebuilds the page so the message shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace SolriVan;

public partial class LauncherWindow : Window
{
    /// <summary>ไดโนบนการ์ด — เฉดเดียวกับในเกม: โมเดลมือปั้นตรง ๆ (ไม่มี → ภาพสำเร็จรูปผสมสี)</summary>
    UIElement SkinPreview(string cls)
    {
        // Looks up a colour field in skinEdit and falls back to mid-grey 808080 when the key is
        // absent.
        Color C(string f) => Hex(skinEdit.GetValueOrDefault(f, "808080"));
        var g = new Grid { Width = 315, Height = 247, Margin = new Thickness(0, 0, 8, 10) }; // เวที 5:4 + ช่องเล็บ
        g.Children.Add(new Border { CornerRadius = new CornerRadius(16), Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xF6, 0xFB)) });
        SkinTextures.Server = cfg.Server;   // ดึงโมเดล+ลายจากเซิร์ฟเวอร์ (แคชไว้, ใช้ซ้ำ)
        // One model view is kept across calls and rebuilt only when the class changes, so
        // redrawing the same class reuses the existing control.
        if (modelView == null || modelCls != cls) { modelView = new DinoModelView(cls); modelCls = cls; }
        if (modelView.HasModel)
        {
            (modelView.Parent as Panel)?.Children.Remove(modelView);    // ให้การ์ดที่เดินหน้าไปก่อน คืน control ให้การ์ดนี้เสมอ
            modelView.Paint(C);
            g.Children.Add(modelView);
            g.Children.Add(new TextBlock { Text = modelView.IsOwnModel ? "ลากเพื่อหมุน · เลื่อนเมาส์ซูม" : "ลากเพื่อหมุน · เลื่อนเมาส์ซูม · โมเดลใกล้เคียง", FontSize = 10, Foreground = new SolidColorBrush(Soft), IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 10, 6) });
            return g;
        }
        ImageSource? asset = null;
        // Any exception while loading the bundled image is swallowed, leaving asset null and
        // returning just the empty stage.
        try { asset = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/Assets/dinos/{cls}.png")); } catch { }
        if (asset == null) return g;
        var art = new Grid { Margin = new Thickness(10) };
        // The PNG's alpha becomes the mask, so the stacked rectangles below only show inside the
        // dino silhouette.
        art.OpacityMask = new ImageBrush(asset) { Stretch = Stretch.Uniform };
        art.Children.Add(new Rectangle { Fill = new SolidColorBrush(C("BodyColor")) });
        // Angle 90 runs top to bottom: the top 45% is transparent so the body colour shows, then
        // it blends to flank by 60% and to underbelly from 78% down.
        art.Children.Add(new Rectangle { Fill = new LinearGradientBrush(new GradientStopCollection {
            new(Colors.Transparent, 0), new(Colors.Transparent, .45), new(C("FlankColor"), .6), new(C("UnderbellyColor"), .78), new(C("UnderbellyColor"), 1) }, 90) });
        // The transparent 18×200 rectangle fixes the drawing bounds to the whole tile, so the 6×70
        // stripe keeps its size and repeats every 18 px across and 200 px down instead of
        // stretching to fill the viewport.
        var mark = new DrawingBrush { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 18, 200), ViewportUnits = BrushMappingMode.Absolute, Opacity = .85 }; // ป้าย 6:70 CSS % × 3 scale
        mark.Drawing = new DrawingGroup { Children = { new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 18, 200))),
            new GeometryDrawing(new SolidColorBrush(C("MarkingsColor")), null, new RectangleGeometry(new Rect(0, 0, 6, 70))) } };
        art.Children.Add(new Rectangle { Fill = mark });
        g.Children.Add(art);
        g.Children.Add(new TextBlock { Text = "ภาพตัวอย่างโดยประมาณ", FontSize = 10, Foreground = new SolidColorBrush(Soft), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 10, 6) });
        return g;
    }
    static (double H, double S, double V) ToHsv(Color c)
    {
        double r = c.R / 255d, gg = c.G / 255d, b = c.B / 255d, mx = Math.Max(r, Math.Max(gg, b)), mn = Math.Min(r, Math.Min(gg, b)), d = mx - mn;
        // Hue comes from whichever channel is largest, with d as chroma; red is checked first, so
        // ties resolve to the red branch.
        double h = d == 0 ? 0 : mx == r ? 60 * (((gg - b) / d) % 6) : mx == gg ? 60 * ((b - r) / d + 2) : 60 * ((r - gg) / d + 4);
        // Example: magenta (255,0,255) takes the red branch, giving 60 × (−1 % 6) = −60, and
        // adding 360 yields 300, with S = 1 and V = 1.
        return ((h + 360) % 360, mx == 0 ? 0 : d / mx, mx);
    }
    static Color FromHsv(double h, double s, double v)
    {
        // cc is chroma, x the second-largest component before offset, and m lifts all channels to
        // value v. Example: (300,1,1) gives cc=1, x=1, m=0, and the last branch gives (255,0,255).
        double cc = v * s, x = cc * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - cc;
        // Expects h in [0,360); anything 300 or above, including 360, takes the last branch.
        var (r, gg, b) = h < 60 ? (cc, x, 0d) : h < 120 ? (x, cc, 0d) : h < 180 ? (0d, cc, x) : h < 240 ? (0d, x, cc) : h < 300 ? (x, 0d, cc) : (cc, 0d, x);
        return Color.FromRgb((byte)Math.Round((r + m) * 255), (byte)Math.Round((gg + m) * 255), (byte)Math.Round((b + m) * 255));
    }
    /// <summary>
    /// Cache is static and keyed by exact (size, v), so each distinct value level draws and stores
    /// a new bitmap.
    /// </summary>
    static BitmapSource Wheel(int size, double v) => wheels.TryGetValue((size, v), out var w) ? w : wheels[(size, v)] = WheelDraw(size, v);
    static BitmapSource WheelDraw(int size, double v)
    {
        var px = new byte[size * size * 4]; double c = size / 2.0;
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
        {
            // dy is flipped so hue runs counterclockwise from 0° at the right. a is a one-pixel
            // edge ramp: with size 100, c=50, a pixel at radius 49.5 gets a=0.5.
            double dx = x + .5 - c, dy = c - (y + .5), r = Math.Sqrt(dx * dx + dy * dy), a = Math.Clamp(c - r, 0, 1);
            if (a <= 0) continue;
            // Saturation grows with distance from the centre and reaches 1 at radius c−2, so the
            // centre is grey at value v.
            var co = FromHsv((Math.Atan2(dy, dx) * 180 / Math.PI + 360) % 360, Math.Min(1, r / (c - 2)), v);
            int i = (y * size + x) * 4;
            // Pbgra32 stores B,G,R,A with premultiplied alpha, so each colour byte is scaled by a
            // too.
            px[i] = (byte)(co.B * a); px[i + 1] = (byte)(co.G * a); px[i + 2] = (byte)(co.R * a); px[i + 3] = (byte)(255 * a);
        }
        var bmp = BitmapSource.Create(size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, px, size * 4);
        bmp.Freeze();
        return bmp; // Freeze: พร้อมใช้ร่วมกันได้, หน้าต่างอื่นก็ใช้ได้
    }

    // ── บอร์ดเสียงประกาศ ──
    UIElement SoundPage()
    {
        var p = new StackPanel();
        var sec = Section("🔊", "บอร์ดเสียงประกาศ");
        sec.Children.Add(T("ฟัง = เปิดที่เครื่องนี้เครื่องเดียว · ประกาศ = ส่งให้ทุกคนในเกม (แบนเนอร์ + เสียง) · แก้ข้อความแบนเนอร์ได้ก่อนส่ง", 12.5, FontWeights.Normal, Soft));
        // An empty soundMsg shows nothing; otherwise it holds the result of the last send.
        if (soundMsg != "") sec.Children.Add(T(soundMsg, 13, FontWeights.SemiBold, Pink));
        p.Children.Add(Card(sec));
        var grid = new WrapPanel();
        foreach (var (clip, label, feel, text) in SoundClips)
        {
            var c = new StackPanel { Width = 300 };
            c.Children.Add(T(label + "  " + feel, 16, FontWeights.Bold));
            var box = new TextBox { Text = text, TextWrapping = TextWrapping.Wrap, AcceptsReturn = false, MinHeight = 56, FontSize = 13, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 8, 0, 8), MaxLength = 200 };
            c.Children.Add(box);
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var listen = new Button { Content = "▶  ฟัง", Style = (Style)FindResource("Pill"), Height = 34, Margin = new Thickness(0, 0, 8, 0) };
            // Preview volume is floored at 30 whatever AnnounceVolume says.
            listen.Click += (_, _) => Announcer.Preview(clip, Math.Max(30, cfg.AnnounceVolume));
            var send = new Button { Content = "📢  ประกาศ", Style = (Style)FindResource("PillPrimary"), Height = 34 };
            var (c1, t1) = (clip, feel);
            send.Click += async (_, _) =>
            {
                // Blank text aborts before the confirm dialog. The button is disabled for the
                // request, but a rebuilt page replaces it with a fresh one.
                if (string.IsNullOrWhiteSpace(box.Text)) return;
                if (!Confirm.Ask(this, $"ประกาศ \"{t1}\" ให้ทุกคนในเกม?", box.Text.Trim(), "ประกาศเลย")) return;
                send.IsEnabled = false; await SendAnnounce(box.Text.Trim(), "&clip=" + c1, t1); send.IsEnabled = true;
            };
            row.Children.Add(listen); row.Children.Add(send); c.Children.Add(row);
            grid.Children.Add(Card(c, new Thickness(0, 0, 12, 12)));
        }
        p.Children.Add(grid);
        // ประกาศข้อความเอง
        var own = Section("✍️", "ประกาศข้อความเอง");
        var ownText = new TextBox { TextWrapping = TextWrapping.Wrap, MinHeight = 56, FontSize = 13, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 4, 0, 8), MaxLength = 200 };
        own.Children.Add(ownText);
        var ownRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var withSound = new Button { Content = "🗣️  ประกาศ + เสียงอ่าน", Style = (Style)FindResource("PillPrimary"), Height = 34, Margin = new Thickness(0, 0, 8, 0) };
        var silent = new Button { Content = "🔕  แบนเนอร์อย่างเดียว", Style = (Style)FindResource("Pill"), Height = 34 };
        // Both custom buttons use the same text; with-sound adds no extra parameter, silent adds
        // &silent=1, and the last argument only labels the status message.
        withSound.Click += async (_, _) => { if (!string.IsNullOrWhiteSpace(ownText.Text) && Confirm.Ask(this, "ประกาศให้ทุกคนในเกม (มีเสียงอ่าน)?", ownText.Text.Trim(), "ประกาศเลย")) await SendAnnounce(ownText.Text.Trim(), "", "ข้อความเอง"); };
        silent.Click += async (_, _) => { if (!string.IsNullOrWhiteSpace(ownText.Text) && Confirm.Ask(this, "ประกาศแบนเนอร์ให้ทุกคนในเกม (ไม่มีเสียง)?", ownText.Text.Trim(), "ประกาศเลย", icon: "🔕")) await SendAnnounce(ownText.Text.Trim(), "&silent=1", "แบนเนอร์"); };
        ownRow.Children.Add(withSound); ownRow.Children.Add(silent); own.Children.Add(ownRow);
        p.Children.Add(Card(own));
        return p;
    }

    async Task SendAnnounce(string th, string extra, string what)
    {
        try
        {
            // A new client per call with a 15 s timeout; a timeout surfaces as an exception and
            // lands in the catch below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // Key and text are URL-escaped, but extra is appended as-is, so callers pass a ready
            // "&name=value" fragment or an empty string.
            var url = $"{cfg.Server.TrimEnd('/')}/api/admin/announce?token={Uri.EscapeDataString(cfg.Key)}&th={Uri.EscapeDataString(th)}{extra}";
            var res = await http.PostAsync(url, null);
            var body = await res.Content.ReadAsStringAsync();
            // On a non-success status the raw response body becomes the message.
            soundMsg = res.IsSuccessStatusCode ? $"✓ ส่งประกาศ \"{what}\" แล้ว · {DateTime.Now:HH:mm}" : "✗ " + body;
        }
        catch (Exception e) { soundMsg = "✗ ส่งไม่สำเร็จ: " + e.Message; }
        // The page is rebuilt only if the sound page is still current; otherwise the message
        // appears on the next visit.
        if (current == "sound") Page.Content = SoundPage();
    }

    /// <summary>
    /// Integer division truncates: 5400 gives "1 ชม. 30 นาที", and 59 gives "0 นาที".
    /// </summary>
    static string Dur(long sec) => sec < 3600 ? $"{sec / 60} นาที" : $"{sec / 3600} ชม. {sec % 3600 / 60} นาที";
}
