/*
 * Lets the player recolour their in-game skin. Per-part hex colours are kept in skinEdit and an
 * optional pattern index in skinPattern. Both are compared against the game's current values
 * (skinGame, BodyPattern) to decide what counts as edited. Edits repaint the part rows and 3D
 * model at once; during an open preview window they are debounced and posted to the preview
 * endpoint, while ApplySkin posts to the set endpoint. A successful "ok:<id>" answer records a
 * pending job and shortens polling to one second, and a skin can be packed into or read back from
 * a "UNI-" code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SolriVan;

public partial class LauncherWindow
{
    /// <summary>
    /// True only while a job id is held and that job's kind is "set"; ApplySkin uses this to ignore
    /// a second press.
    /// </summary>
    private bool SkinSetWaiting => skinJobId != null && skinJobKind == "set";

    // The pack code: a version byte, the pattern, then a hex colour per part.
    private static string SkinCode(IReadOnlyDictionary<string, string> colours, int? pattern)
    {
        // The layout is two header bytes plus three bytes per part, so four parts would give 14
        // bytes.
        var bytes = new byte[2 + SkinParts.Length * 3];
        bytes[0] = 1;
        // A null or out-of-range pattern is stored as 255, which ReadSkinCode turns back into
        // null, so pattern 255 itself cannot be carried.
        bytes[1] = (byte)(pattern is >= 0 and < 255 ? pattern.Value : 255);
        for (var i = 0; i < SkinParts.Length; i++)
        {
            // Missing parts fall back to mid-grey; each value needs at least six hex digits or
            // Substring or Convert throws.
            var hex = colours.GetValueOrDefault(SkinParts[i].key, "808080");
            for (var k = 0; k < 3; k++)
                bytes[2 + i * 3 + k] = Convert.ToByte(hex.Substring(k * 2, 2), 16);
        }
        // The URL-safe alphabet with padding removed leaves only letters, digits, '-' and '_',
        // which is exactly what ReadSkinCode's pattern matches.
        return "UNI-" + Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
    private static (Dictionary<string, string> colours, int? pattern)? ReadSkinCode(string text)
    {
        // The code is searched for anywhere in the text, and null text is treated as empty.
        var match = Regex.Match(text ?? "", @"UNI-([A-Za-z0-9_-]{40,})");
        if (!match.Success) return null;
        try
        {
            var b64 = match.Groups[1].Value.Replace('-', '+').Replace('_', '/');
            // Restores padding: a 42-character body gets (4 - 2) % 4 = 2 '=' signs, and a multiple
            // of four gets none.
            b64 += new string('=', (4 - b64.Length % 4) % 4);
            // Malformed base64 throws here and is caught below, returning null.
            var bytes = Convert.FromBase64String(b64);
            // Rejects codes shorter than the current part layout or carrying another version byte;
            // longer codes are accepted and their extra bytes are ignored.
            if (bytes.Length < 2 + SkinParts.Length * 3 || bytes[0] != 1) return null;
            var colours = new Dictionary<string, string>();
            for (var i = 0; i < SkinParts.Length; i++)
                colours[SkinParts[i].key] = $"{bytes[2 + i * 3]:X2}{bytes[3 + i * 3]:X2}{bytes[4 + i * 3]:X2}";
            return (colours, bytes[1] == 255 ? null : bytes[1]);
        }
        catch { return null; }
    }

    /// URL for an action on the player's skin.
    private string SkinUrl(string path, string extra = "") =>
        $"{cfg.Server.TrimEnd('/')}/api/skin{path}?token={Uri.EscapeDataString(cfg.Key)}{extra}";
    /// <summary>
    /// Case is ignored, so "abcdef" against "ABCDEF" is not an edit; an edited part with no game
    /// value always counts as edited.
    /// </summary>
    private bool SkinEdited(string field) =>
        skinEdit.TryGetValue(field, out var hex) &&
        !string.Equals(hex, skinGame.GetValueOrDefault(field), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Does nothing until the poll timer exists.
    /// </summary>
    private void SkinPollEvery(int seconds) { if (skinPoll != null) skinPoll.Interval = TimeSpan.FromSeconds(seconds); }

    private bool SkinBusy() => Mouse.Captured != null || Keyboard.FocusedElement is TextBox;
    private void SkinJobStarted(string answer, string kind, string waitMsg)
    {
        // Any answer not starting with "ok:" leaves the job state untouched; "ok:42" yields job id
        // "42".
        if (!answer.StartsWith("ok:")) return;
        skinJobId = answer[3..];
        skinJobAt = DateTime.UtcNow;
        skinJobKind = kind;
        skinMsg = waitMsg;
        SkinPollEvery(1);
    }
    /// <summary>
    /// With all false, only edited parts are sent. One edited part plus pattern 2 gives
    /// "BodyColor:FF0000,Pattern:2".
    /// </summary>
    private string SkinColors(bool all, bool pattern = true) =>
        string.Join(",", skinEdit.Where(kv => all || SkinEdited(kv.Key)).Select(kv => $"{kv.Key}:{kv.Value}")
            .Concat(pattern && PatternChanged ? new[] { $"Pattern:{skinPattern}" } : Array.Empty<string>()));
    /// <summary>
    /// The game's pattern from the loaded skin JSON, or 0 when it is absent or not an integer.
    /// </summary>
    private int BodyPattern => skin?.TryGetProperty("pattern", out var p) == true && p.TryGetInt32(out var n) ? n : 0;

    private bool PatternChanged => skinPattern is int n && n != BodyPattern;

    private async Task LoadPatternCount(string cls)
    {
        // Storing 0 before the await marks the class as loading, so repeated picker builds start
        // no further requests. After a failure it stays 0 and is not retried.
        if (cls == "" || patternCount.ContainsKey(cls)) return;
        patternCount[cls] = 0;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            var json = await http.GetStringAsync(cfg.Server.TrimEnd('/') + "/site/skin-" + cls + ".json");
            var skin = JsonDocument.Parse(json).RootElement;
            patternCount[cls] = skin.TryGetProperty("adult", out var n) && n.TryGetInt32(out var count) ? count : 0;
            adultFrom[cls] = skin.TryGetProperty("juvenileToAdult", out var ja) && ja.TryGetDouble(out var at) ? at : 0;
        }
        catch { }
        // Rebuilds only when still on the skin page and more than one pattern exists, since the
        // picker shows nothing otherwise.
        if (current == "skin" && patternCount[cls] > 1) Page.Content = SkinPage();
    }

    private UIElement PatternPicker(string cls)
    {
        var box = new StackPanel { Margin = new Thickness(0, 4, 8, 10) };
        // The first call returns an empty box and starts the load, which rebuilds the page once it
        // finishes.
        if (!patternCount.TryGetValue(cls, out var count)) { _ = LoadPatternCount(cls); return box; }
        if (count < 2) return box;
        box.Children.Add(T("ลาย", 12, FontWeights.Bold, Soft));
        var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        var current = skinPattern ?? BodyPattern;
        for (var i = 0; i < count; i++)
        {
            var n = i;
            var b = new Button { Content = (i + 1).ToString(), Style = (Style)FindResource(n == current ? "PillPrimary" : "Pill"), Width = 40, Height = 32, Margin = new Thickness(0, 0, 6, 6) };
            b.Click += (_, _) =>
            {
                // Choosing the game's own pattern clears the edit instead of storing it, so
                // PatternChanged stays false.
                skinPattern = n == BodyPattern ? null : n;
                Page.Content = SkinPage();
                if (Previewing) SkinChanged();
            };
            row.Children.Add(b);
        }
        box.Children.Add(row);
        box.Children.Add(T(PatternChanged ? "ลายใหม่ · กด \"ใช้สีนี้ในเกม\" เพื่อเปลี่ยนในเกม" : "ลายที่ใส่อยู่", 11, FontWeights.Normal, Soft));
        return box;
    }

    private bool Previewing => previewEnd > DateTime.UtcNow;

    private void SkinLive(string field)
    {
        if (partRows.TryGetValue(field, out var row))
        {
            // Updates this part's chip and label in place, without rebuilding the page.
            row.chip.Background = new SolidColorBrush(Hex(skinEdit[field]));
            row.text.Text = PartHex(field);
        }
        if (modelView is { HasModel: true })
            modelView.Paint(f => Hex(skinEdit.GetValueOrDefault(f, "808080")), SkinLookNow());
    }
    private DinoModelView.SkinLook SkinLookNow()
    {
        int pattern = 0; bool female = false; double growth = -1;
        if (skin is { } s)
        {
            if (s.TryGetProperty("pattern", out var pe) && pe.TryGetInt32(out var pn)) pattern = pn;
            // An edited pattern overrides the game's pattern.
            if (skinPattern is int edited) pattern = edited;
            if (s.TryGetProperty("female", out var f) && f.ValueKind is JsonValueKind.True or JsonValueKind.False)
                female = f.GetBoolean();
            if (s.TryGetProperty("growth", out var gr) && gr.TryGetDouble(out var gd)) growth = gd;
        }
        // Any pattern edit resets growth to -1, whatever the game reports.
        if (skinPattern is int) growth = -1;
        return new(pattern, female, growth);
    }

    private async Task SkinCall(string path, string okMsg)
    {
        // A preview sends only edited colours and never the pattern; other paths send an empty
        // colours parameter.
        var colors = path == "/preview" ? SkinColors(all: false, pattern: false) : "";
        if (path == "/preview" && colors == "") { skinMsg = "เลือกสีใหม่ก่อน แล้วค่อยกดลองในเกม"; if (current == "skin") Page.Content = SkinPage(); return; }
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var r = await http.PostAsync(SkinUrl(path, $"&colors={Uri.EscapeDataString(colors)}"), null);
            var text = await r.Content.ReadAsStringAsync();
            // A preview opens a 60-second window in which further edits preview automatically, and
            // any other successful call closes it. The job kind is the path without its slash,
            // such as "preview".
            if (r.IsSuccessStatusCode) { skinMsg = okMsg; previewEnd = path == "/preview" ? DateTime.UtcNow.AddSeconds(60) : DateTime.MinValue; SkinJobStarted(text, path.TrimStart('/'), okMsg); }
            else skinMsg = text;
        }
        catch (Exception e) { skinMsg = "เชื่อมต่อเซิร์ฟไม่ได้: " + e.Message; }
        if (current == "skin") Page.Content = SkinPage();
    }
    private void SkinChanged()
    {
        Page.Content = SkinPage();
        // Outside a preview window an edit only redraws the page and makes no server call.
        if (!Previewing) return;
        // Each change within 1.5 seconds replaces the timer, so only the last change of a burst is
        // posted.
        previewDebounce?.Stop();
        previewDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        previewDebounce.Tick += async (_, _) => { previewDebounce?.Stop(); await SkinCall("/preview", "กำลังลองสีในเกม…"); };
        previewDebounce.Start();
    }

    private async Task ApplySkin()
    {
        if (SkinSetWaiting) return;  // already going over — press once, not twice
        // During a preview every part is sent, otherwise only edited parts; a changed pattern is
        // included in both cases.
        var colors = SkinColors(Previewing);
        if (colors == "") { skinMsg = "ยังไม่ได้เปลี่ยนสีส่วนไหน — เลือกสีใหม่ก่อน"; if (current == "skin") Page.Content = SkinPage(); return; }
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var r = await http.PostAsync(SkinUrl("/set", $"&colors={Uri.EscapeDataString(colors)}"), null);
            var text = await r.Content.ReadAsStringAsync();
            // A successful set ends any preview window.
            if (r.IsSuccessStatusCode) { previewEnd = DateTime.MinValue; SkinJobStarted(text, "set", "⏳ กำลังเปลี่ยนสีในเกม รอเกมยืนยัน…"); }
            else skinMsg = text;
        }
        catch (Exception e) { skinMsg = "เชื่อมต่อเซิร์ฟไม่ได้: " + e.Message; }
        if (current == "skin") Page.Content = SkinPage();
    }
    private async Task ForgetSkin()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var r = await http.PostAsync(SkinUrl("/forget"), null);
            skinMsg = r.IsSuccessStatusCode ? "ล้างสีที่บันทึกแล้ว — เกิดใหม่ครั้งหน้าจะใช้สีของเกมเอง" : await r.Content.ReadAsStringAsync();
        }
        catch (Exception e) { skinMsg = "เชื่อมต่อเซิร์ฟไม่ได้: " + e.Message; }
        // The skin is reloaded whether the request succeeded or failed.
        await LoadSkin(false);
    }

    // -- colour helpers ---------------------------------------------------

    private string PartHex(string field) => "#" + skinEdit[field] + (SkinEdited(field) ? " ●" : "");
    private static Color Hex(string hex)
    {
        // An invalid hex string yields gray instead of throwing.
        try { return (Color)ColorConverter.ConvertFromString("#" + hex)!; } catch { return Colors.Gray; }
    }

    /// <summary>
    /// Clears all edit state; the skin is loaded only once the poll timer exists.
    /// </summary>
    public void SkinPageOpened() { skinEdit.Clear(); skinPattern = null; skinPart = "BodyColor"; skinMsg = ""; skin = null; skinRaw = ""; skinBody = ""; if (skinPoll != null) _ = LoadSkin(true); }
}
