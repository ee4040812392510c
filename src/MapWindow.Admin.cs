/*
 * Adds the admin and live-event layers to the map window. A one-second timer started in the
 * constructor calls PollPlayers, which asks the server for every player's position using the
 * configured key. A 403 marks the user as not an admin and pauses asking for 30 seconds; success
 * refills AdminMarks and the label-to-id table adminSteam. Right-click either sets or removes the
 * personal waypoint or, with Alt for a known admin, opens a menu whose actions post through
 * AdminPost. PollEvents separately fetches running events into EventMarks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SolriVan;

public partial class MapWindow : Window
{
    /// <summary>
    /// Shared by every admin and event request; the 5-second timeout bounds how long one poll can
    /// hang, while the timer keeps ticking every second.
    /// </summary>
    static readonly HttpClient adminHttp = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Earliest time PollPlayers may ask again after a 403.
    /// </summary>
    DateTime adminRetry;
    /// <summary>
    /// Null until the server first answers, true after a successful poll, false after a 403; only
    /// true unlocks the Alt+right-click menu.
    /// </summary>
    bool? isAdmin;

    // v7.4: แอดมิน — ชื่อผู้เล่นบนแผนที่ → Steam ID
    readonly Dictionary<string, string> adminSteam = [];
    /// <summary>
    /// Drives PollPlayers every tick and PollEvents on some ticks. adminSteam above maps the "name
    /// (cls)" marker label to the id sent as the action target.
    /// </summary>
    readonly DispatcherTimer adminPoll = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Labels for the ten prime conditions, indexed like the characters of the prime string;
    /// PrimeLines reads indexes 0 to 9, so order and count must match.
    /// </summary>
    internal static readonly string[] PrimeNames =
    [
        "เข้า Sanctuary ตอน Juvenile", "เกิดจากรังผู้เล่นอื่น", "สารอาหาร A B Y ครบ", "ไป Mass Migration",
        "ไป Migration 2 จุด", "ไป Patrol 4 จุด", "ไม่เป็นหมัน", "ไม่ติดกล้ามเนื้อกระตุก",
        "เลี้ยงลูกถึง Subadult", "ไดโนตัวเล็ก",
    ];

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the 30-second backoff applies only to a known
    /// non-admin; a hidden window or a key that isn't exactly 48 lowercase hex digits skips the
    /// poll for anyone.
    /// </summary>
    async Task PollPlayers()
    {
        // ไม่ใช่แอดมิน — รอ 30 วิ ก่อนถามใหม่
        if (isAdmin == false && DateTime.UtcNow < adminRetry
            || !IsVisible || !Regex.IsMatch(cfg.Key ?? "", "^[0-9a-f]{48}$"))
            return;
        try
        {
            // The key travels in the query string built by AdminUrl.
            var r = await adminHttp.GetAsync(AdminUrl("players"));
            if (r.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                // Clearing the markers on 403 removes players drawn while the user still had admin
                // rights.
                isAdmin = false;
                adminRetry = DateTime.UtcNow.AddSeconds(30);
                AdminMarks.Marks.Clear(); AdminMarks.InvalidateVisual();
                return;
            }
            // Any other failure keeps the previous markers and leaves isAdmin as it was.
            if (!r.IsSuccessStatusCode) return;
            isAdmin = true;
            using var jd = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            var j = jd.RootElement;
            // Markers and ids are rebuilt from scratch on each poll, so players who left
            // disappear.
            AdminMarks.Marks.Clear();
            adminSteam.Clear();
            foreach (var p in j.GetProperty("players").EnumerateArray())
            {
                var name = p.GetProperty("name").GetString() ?? "";
                // cls is optional in the reply; a missing one becomes an empty string.
                var cls = p.TryGetProperty("cls", out var e) ? e.GetString() ?? "" : "";
                // The player's own character is already drawn as the Me dot.
                if (name == state.Name) continue; // ตัวเองอยู่แล้ว
                // The server's x is read as lat and y as lng, and Img receives them as (y, x), the
                // same order PollEvents uses.
                var lat = p.GetProperty("x").GetDouble(); var lng = p.GetProperty("y").GetDouble();
                // Two players with the same name and class share one key; the later id overwrites
                // the earlier, and both markers then target it.
                var key = $"{name} ({cls})"; adminSteam[key] = p.GetProperty("id").GetString() ?? "";
                AdminMarks.Marks.Add(new(Img(new Point(lng, lat)), "🦖", System.Windows.Media.Color.FromRgb(0xFF, 0x5F, 0xA3),
                    key, false, false, cls, name));
            }
            // Pushes the current zoom and repaints both server layers, so event markers also
            // refresh between event polls.
            AdminMarks.Scale = scale; AdminMarks.InvalidateVisual();
            EventMarks.Scale = scale; EventMarks.InvalidateVisual();
            // Only interactive mode switches the hint to the admin text; hold mode keeps its own.
            Hint.Text = Interactive
                ? $"แอดมิน: เห็นผู้เล่นทุกคน · คลิกขวา = มาร์ค · Alt+คลิกขวา = เมนูแอดมิน · {cfg.MapHotkey} หรือ Esc เพื่อปิด"
                : Hint.Text;
        }
        catch { } // เซิร์ฟไม่ออนไลน์ — เงียบ ลองใหม่รอบหน้า
    }

    /// <summary>
    /// The server address loses any trailing slash before "/api/admin/{path}" is added; extra is
    /// appended raw, so it must start with "&amp;".
    /// </summary>
    string AdminUrl(string path, string extra = "") =>
        $"{cfg.Server.TrimEnd('/')}/api/admin/{path}?token={Uri.EscapeDataString(cfg.Key)}{extra}";

    /// <summary>
    /// Posts with no body. On success it shows okText; otherwise it shows the server's reply body
    /// or the exception message. Errors are shown, not thrown.
    /// </summary>
    async Task AdminPost(string path, string extra, string okText)
    {
        try
        {
            var r = await adminHttp.PostAsync(AdminUrl(path, extra), null);
            CursorText.Text = r.IsSuccessStatusCode ? okText : await r.Content.ReadAsStringAsync();
        }
        catch (Exception e) { CursorText.Text = "ทำไม่ได้: " + e.Message; }
    }

    /// <summary>
    /// Whole-number text in invariant culture so the query never carries local separators; for
    /// example 1234.6 becomes "1235".
    /// </summary>
    static string Inv(double v) => v.ToString("F0", CultureInfo.InvariantCulture);

    void View_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (!Interactive) return;
        // Undoes pan and zoom to get image pixels, then maps Y over the image height (imgPx scaled
        // by ImgH/ImgW) to lat and X over imgPx to lng.
        var at = e.GetPosition(View) - pan;
        var w = new Point(at.X / scale, at.Y / scale);
        double lat = MapData.LatMin + w.Y / (imgPx * MapData.ImgH / MapData.ImgW) * (MapData.LatMax - MapData.LatMin);
        double lng = MapData.LongMin + w.X / imgPx * (MapData.LongMax - MapData.LongMin);
        // คลิกขวาธรรมดา = มาร์ค (Alt+คลิกขวา = เมนูแอดมิน)
        if (!(Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && isAdmin == true))
        {
            var old = cfg.Mark;
            // Clicking within 14 view pixels of the current mark removes it; clicking anywhere
            // else moves it.
            bool removing = old is [double la, double lo] && (new Point(at.X, at.Y) - ScaledImg(la, lo)).Length < 14;
            cfg.Mark = removing ? null : [lat, lng];
            cfg.Save();
            CursorText.Text = removing ? "ลบมาร์คแล้ว" : "มาร์คแล้ว · คลิกขวาที่มาร์คอีกครั้งเพื่อลบ";
            // Clearing guideKey forces DrawGuide to rebuild at once.
            guideKey = ""; DrawGuide();
            e.Handled = true; return;
        }
        var menu = new ContextMenu { PlacementTarget = View, FontSize = 14 };
        // The player section appears only when the click lands near an admin marker whose label is
        // still in adminSteam.
        if (AdminMarks.Near(new Point(at.X, at.Y)) is MarkerLayer.Mark m && adminSteam.TryGetValue(m.Name, out var target))
        {
            var who = m.Name;
            menu.Items.Add(new MenuItem { Header = $"👤  {who}", IsEnabled = false, FontWeight = FontWeights.Bold });
            menu.Items.Add(Item("📍  วาปไปหา", () => AdminPost("act", "&target=" + target + "&do=goto", "กำลังวาปไปหา…")));
            menu.Items.Add(Item("🧲  ดึงมาหาเรา", () => AdminPost("act", "&target=" + target + "&do=bring", "กำลังดึงมา…")));
            menu.Items.Add(Item("💖  ฮีลเต็ม (เลือด อาหาร น้ำ)", () => AdminPost("act", "&target=" + target + "&do=heal", "ฮีลแล้ว")));
            menu.Items.Add(Item("🪨  Unstuck (ช่วยออกจากจุดที่ติด)", () => AdminPost("act", "&target=" + target + "&do=unstuck", "กำลัง unstuck…")));
            // Prime shows a count only when the string has exactly ten characters; growth is shown
            // as a percentage of a 0–1 value.
            menu.Items.Add(Item("ℹ️  ดูข้อมูลไดโน", async () =>
            {
                try
                {
                    var r = await adminHttp.PostAsync(AdminUrl("act", "&target=" + target + "&do=info"), null);
                    var raw = await r.Content.ReadAsStringAsync();
                    if (!r.IsSuccessStatusCode) { CursorText.Text = raw; return; }
                    var d = JsonDocument.Parse(raw).RootElement;
                    var muts = string.Join(", ", d.GetProperty("mutations").EnumerateArray().Select(x => x.GetString()));
                    var prime = d.GetProperty("prime").GetString() ?? "";
                    MessageBox.Show(this,
                        $"{d.GetProperty("name").GetString()}  ({d.GetProperty("steam").GetString()})\n\n" +
                        $"สายพันธุ์: {d.GetProperty("cls").GetString()}  ·  {d.GetProperty("gender").GetString()}\n" +
                        $"Growth: {d.GetProperty("growth").GetDouble() * 100:0}%\n" +
                        $"Prime: {(prime.Length == 10 ? prime.Count(ch => ch == '1') + "/10" : "–")}\n" +
                        $"เลือด/พลังงาน/อาหาร/น้ำ: {d.GetProperty("stats").GetString()}\n\n" +
                        $"Mutation ({d.GetProperty("mutations").GetArrayLength()}):\n{(muts.Length > 0 ? muts : "ไม่มี")}",
                        "ข้อมูลไดโน");
                }
                catch (Exception ex) { CursorText.Text = "อ่านข้อมูลไม่ได้: " + ex.Message; }
            }));
            menu.Items.Add(Item("👢  เตะออกจากเซิร์ฟ", async () =>
            {
                // Kick needs a Yes in a confirmation box; every other action posts immediately.
                if (MessageBox.Show(this, $"เตะ {who} ออกจากเซิร์ฟ?", "ยืนยัน", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    await AdminPost("act", "&target=" + target + "&do=kick", "เตะแล้ว");
            }));
            menu.Items.Add(new Separator());
        }
        // Teleport, carcass and plants events all send the clicked lng as x and lat as y, rounded
        // by Inv.
        menu.Items.Add(Item($"🌀  วาปมาที่นี่   (Lat {lat:N0} · Long {lng:N0})",
            () => AdminPost("tp", "&x=" + Inv(lng) + "&y=" + Inv(lat), "กำลังวาป…")));
        menu.Items.Add(Item("🥩  อีเวนต์ฝนซากที่นี่", () => AdminPost("event", "&type=carcass&x=" + Inv(lng) + "&y=" + Inv(lat), "เริ่มฝนซากแล้ว")));
        menu.Items.Add(Item("🌿  อีเวนต์ทุ่งผลไม้ที่นี่", () => AdminPost("event", "&type=plants&x=" + Inv(lng) + "&y=" + Inv(lat), "เริ่มทุ่งผลไม้แล้ว")));
        menu.IsOpen = true;
        e.Handled = true;
    }

    // v7.9: อีเวนต์กำลังเกิด — แสดงบนแผนที่ (อัปทุก 5 วินาที)
    async Task PollEvents()
    {
        // Needs no key or admin status; it only waits for the window to be visible.
        if (!IsVisible) return;
        try
        {
            // Events come from a public endpoint without a token.
            var json = await adminHttp.GetStringAsync($"{cfg.Server.TrimEnd('/')}/api/events/live");
            using var ed = JsonDocument.Parse(json);
            var e = ed.RootElement;
            EventMarks.Marks.Clear();
            foreach (var ev in e.EnumerateArray())
            {
                // Any type other than "carcass" is drawn as the plants event.
                var carcass = ev.GetProperty("type").GetString() == "carcass";
                var x = ev.GetProperty("x").GetDouble(); var y = ev.GetProperty("y").GetDouble();
                // Minutes shown are leftSec / 60 + 1 in integer division: 59 s shows 1, 60 s shows
                // 2, 0 s shows 1.
                var left = ev.GetProperty("leftSec").GetInt64();
                EventMarks.Marks.Add(new(Img(new Point(y, x)), carcass ? "🥩" : "🌿",
                    carcass ? System.Windows.Media.Color.FromRgb(0xE1, 0x1D, 0x48)
                            : System.Windows.Media.Color.FromRgb(0x10, 0xB9, 0x81),
                    $"{(carcass ? "อีเวนต์ฝนซาก" : "อีเวนต์ทุ่งผลไม้")} · เหลือ {left / 60 + 1} นาที", false, false, null, null));
            }
            EventMarks.Scale = scale; EventMarks.InvalidateVisual();
        }
        catch { } // เซิร์ฟไม่ออนไลน์/ไม่มีอีเวนต์ — เงียบ
    }

    /// <summary>
    /// The Click handler awaits the action, so code after each await resumes on the UI thread and
    /// can update controls.
    /// </summary>
    internal static MenuItem Item(string text, Func<Task> act)
    {
        var mi = new MenuItem { Header = text }; mi.Click += async (_, _) => await act(); return mi;
    }
}
