/*
 * Signs a user in through Steam's OpenID 2.0 page in the system browser, then exchanges the
 * returned answer for a server token. SignIn starts a loopback HttpListener on a fixed port and
 * opens the Steam login URL, whose return_to points back at that listener. It waits for one
 * redirect, reads the SteamID from its claimed_id and answers the browser with a small HTML page.
 * SignInToServer posts the raw query string to the server's /api/auth/steam endpoint and builds a
 * Session from the JSON reply.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace SolriVan;

// เข้าสู่ระบบด้วย Steam — OpenID 2.0 ผ่านเบราว์เซอร์ แล้วส่งข้อความแบบลงนาม
// ไปแลก token กับเซิร์ฟเวอร์เว็บ
public static class SteamLogin
{
    private const int Port = 47811;

    // เปิดเบราว์เซอร์ → ผู้ใช้ยืนยันตัวตน → อ่าน SteamID จากคำตอบ
    // แล้วส่งข้อความแบบลงนามไปยืนยัน + แลก token ที่เซิร์ฟเวอร์เว็บ
    public static async System.Threading.Tasks.Task<Session?> SignInToServer(string server, System.Threading.CancellationToken ct)
    {
        // Both values are null when the browser never returned in time or ct was cancelled. Only
        // steam is null when the redirect had no matching claimed_id. Either case stops here
        // before any server call.
        var (steam, raw) = await SignIn(ct);
        if (steam == null || raw == null) { return null; }

        using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(15) };
        // The query goes out as a plain-text body without its leading '?', still URL-encoded, so
        // the server sees the OpenID fields exactly as Steam sent them.
        var body = new System.Net.Http.StringContent(raw.TrimStart('?'));
        var resp = await http.PostAsync(server.TrimEnd('/') + "/api/auth/steam", body, ct);
        if (!resp.IsSuccessStatusCode) { return null; }
        // The reply must be JSON with string properties steam and token; a missing property makes
        // GetProperty throw rather than yield null.
        var d = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct)).RootElement;
        return new Session(d.GetProperty("steam").GetString()!, d.GetProperty("token").GetString()!);
    }

    public static async System.Threading.Tasks.Task<(string? steam, string? raw)> SignIn(System.Threading.CancellationToken ct)
    {
        // The listener prefix ends in '/', as HttpListener requires, and equals the return_to URL
        // so the redirect reaches it.
        var realm = "http://localhost:" + Port + "/";
        var ret = realm + "steam/";
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add(ret);
        listener.Start();

        // identifier_select in both identity and claimed_id lets Steam choose the account, and
        // checkid_setup allows Steam to show its login page.
        var url = "https://steamcommunity.com/openid/login?openid.ns=" + System.Uri.EscapeDataString("http://specs.openid.net/auth/2.0")
            + "&openid.mode=checkid_setup&openid.return_to=" + System.Uri.EscapeDataString(ret)
            + "&openid.realm=" + System.Uri.EscapeDataString(realm)
            + "&openid.identity=" + System.Uri.EscapeDataString("http://specs.openid.net/auth/2.0/identifier_select")
            + "&openid.claimed_id=" + System.Uri.EscapeDataString("http://specs.openid.net/auth/2.0/identifier_select");
        // UseShellExecute opens the URL in the default browser rather than trying to run it as a
        // program.
        System.Diagnostics.Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        var ctx = listener.GetContextAsync();
        // Only the first request is handled. If five minutes pass or ct is cancelled, the Delay
        // task finishes first and two nulls come back; the cancelled Delay is returned by WhenAny
        // rather than thrown.
        var done = await System.Threading.Tasks.Task.WhenAny(ctx, System.Threading.Tasks.Task.Delay(System.TimeSpan.FromMinutes(5), ct));
        if (done != ctx) { return (null, null); }

        var context = ctx.Result;
        var query = context.Request.Url?.Query ?? "";
        // The query is unescaped first so the encoded claimed_id URL matches literally. The group
        // captures the fixed seven-digit prefix plus ten more digits.
        var m = Regex.Match(System.Uri.UnescapeDataString(query), @"openid\.claimed_id=https://steamcommunity\.com/openid/id/(7656119\d{10})");
        var steam = m.Success ? m.Groups[1].Value : null;

        var body = steam != null
            ? "<h2 style='font-family:sans-serif;color:#FF6F9F'>เข้าสู่ระบบ Steam สำเร็จ ♥</h2>"
              + "<p style='font-family:sans-serif'>ปิดหน้านี้แล้วกลับไปที่ Unicorn Island ได้เลย</p>"
            : "<h2 style='font-family:sans-serif;color:#E11D48'>เข้าสู่ระบบ Steam ไม่สำเร็จ</h2>"
              + "<p style='font-family:sans-serif'>ลองกดเข้าสู่ระบบใหม่อีกครั้ง</p>";
        // ContentLength64 uses the UTF-8 byte count, which exceeds the character count for the
        // Thai text.
        var page = System.Text.Encoding.UTF8.GetBytes("<!doctype html><meta charset='utf-8'><title>Unicorn Island</title>" + body);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = page.Length;
        await context.Response.OutputStream.WriteAsync(page, ct);
        context.Response.Close();
        // The query is returned with its '?' and still escaped, even when steam is null.
        return (steam, query);
    }

    // ตรวจว่า Steam รับรองคำตอบนี้จริง แล้วคืน SteamID64
    private static async System.Threading.Tasks.Task<string?> Verify(string query)
    {
        var pairs = query.TrimStart('?').Split('&', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(kv => kv.Split('=', 2)).Where(kv => kv.Length == 2)
            .ToDictionary(kv => System.Uri.UnescapeDataString(kv[0]), kv => System.Uri.UnescapeDataString(kv[1].Replace('+', ' ')));
        if (!pairs.TryGetValue("openid.claimed_id", out var claimed)) { return null; }
        var m = Regex.Match(claimed, @"^https://steamcommunity\.com/openid/id/(7656119\d{10})$");
        if (!m.Success) { return null; }

        pairs["openid.mode"] = "check_authentication";
        using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(10) };
        var resp = await http.PostAsync("https://steamcommunity.com/openid/login", new System.Net.Http.FormUrlEncodedContent(pairs));
        var valid = (await resp.Content.ReadAsStringAsync()).Contains("is_valid:true");
        return valid ? m.Groups[1].Value : null;
    }

    public sealed record Session(string SteamId, string Token);
}
