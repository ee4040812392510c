/*
 * Downloads the skin state with a six-second timeout and compares a normalised copy with skinRaw,
 * so unchanged polls are skipped. Otherwise it parses the body into skin. Server colours refill
 * skinGame, and they replace skinEdit only on a reset, a new body, or when nothing was edited. A
 * pending job ends when a matching finished job arrives or after 90 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SolriVan;

public partial class LauncherWindow
{
    private async Task LoadSkin(bool poll, bool resetEdits = false)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            var res = await http.GetAsync(SkinUrl("", ""));
            if (res.IsSuccessStatusCode)
            {
                // Any positive previewMs compares as 1 and any zero or negative value as -1, so
                // only the preview starting or ending counts as a change.
                var raw = await res.Content.ReadAsStringAsync();
                // เทียบข้อมูลโดยไม่สนเวลาที่นับถอยหลัง
                var norm = Regex.Replace(raw, "\"(cooldownMs|previewMs)\"\\s*:\\s*(-?\\d+)", m =>
                    long.TryParse(m.Groups[2].Value, out var v)
                        ? $"\"{m.Groups[1].Value}\":{(v <= 0 ? -1 : m.Groups[1].Value == "cooldownMs" ? v / 60000 : 1)}"
                        : m.Value);
                // While polling, an unchanged normalised body or a busy skin leaves state alone;
                // cooldowns count in whole minutes, so 125000 and 121000 ms both compare as 2. A
                // job pending over 90 seconds still goes on to the timeout below.
                var jobLate = skinJobId != null && DateTime.UtcNow - skinJobAt > TimeSpan.FromSeconds(90);
                if (poll && skin.HasValue && ((norm == skinRaw && !jobLate) || SkinBusy())) return;
                skinRaw = norm;
                // The raw body is parsed here, not norm, so the real millisecond values reach
                // previewEnd.
                skin = JsonDocument.Parse(raw).RootElement.Clone();
                var s = skin.Value;
                if (s.TryGetProperty("previewMs", out var pv) && pv.GetInt64() > 0) previewEnd = DateTime.UtcNow.AddMilliseconds(pv.GetInt64());
                var colors = new Dictionary<string, string>();
                if (s.TryGetProperty("colors", out var cs))
                    foreach (var p in cs.EnumerateObject()) colors[p.Name] = p.Value.GetString() ?? "808080";
                var body = s.TryGetProperty("body", out var bd) ? bd.GetString() ?? "" : "";
                // A first load with no known body never counts as a new dino.
                var newDino = skinBody != "" && body != "" && body != skinBody;
                // This check needs skinGame to still hold the previous server colours, which is
                // why skinGame is only refilled below.
                var untouched = skinEdit.Count == 0 || skinEdit.All(kv => string.Equals(kv.Value, skinGame.GetValueOrDefault(kv.Key), StringComparison.OrdinalIgnoreCase));
                // An empty colors object leaves the user's edits in place.
                if (colors.Count > 0 && (resetEdits || newDino || untouched))
                {
                    if (resetEdits || newDino) skinPattern = null;
                    skinEdit.Clear();
                    foreach (var kv in colors) skinEdit[kv.Key] = kv.Value;
                }
                if (newDino && !resetEdits) skinMsg = "ไดโนตัวใหม่ — โหลดสีของตัวนี้แล้ว";
                skinGame.Clear();
                foreach (var kv in colors) skinGame[kv.Key] = kv.Value;
                // An empty body keeps the last known skinBody.
                if (body != "") skinBody = body;
                // The job is settled only when its id matches skinJobId and its state has left
                // pending.
                if (skinJobId != null && s.TryGetProperty("job", out var job)
                    && job.GetProperty("id").GetString() == skinJobId && job.GetProperty("state").GetString() != "pending")
                {
                    skinMsg = job.GetProperty("msg").GetString() ?? "";
                    skinJobId = null;
                    SkinPollEvery(5);
                }
                else if (skinJobId != null && !(s.TryGetProperty("job", out var j2)
                    && j2.GetProperty("id").GetString() == skinJobId && DateTime.UtcNow - skinJobAt <= TimeSpan.FromSeconds(90)))
                {
                    skinMsg = "ไม่ได้รับคำตอบจากเกม ลองกดใหม่อีกครั้ง";
                    skinJobId = null;
                    SkinPollEvery(5);
                }
            }
            else
            {
                // A failed status clears skin and shows the server's response text instead.
                skin = null;
                skinMsg = await res.Content.ReadAsStringAsync();
            }
        }
        catch
        {
            skin = null;
            skinMsg = "เชื่อมต่อเซิร์ฟไม่ได้";
        }
        if (current == "skin") Page.Content = SkinPage();
    }
}
