using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace SolriVan;

/// Steam sign-in via OpenID 2.0 — no Steam Web API key needed.
///
/// The user signs in on Steam itself, and the result comes back to a
/// throwaway http://localhost listener. The signed assertion (or a one-use
/// code from the site) is handed to the server, which does the verifying.
public static class SteamLogin
{
    const int Port = 47811;
    const string Site = "https://game-portal.example";

    public sealed record Session(string SteamId, string Token);

    /// Single sign-in for everything. Prefers the site bridge; if the site is
    /// unreachable, falls back to the direct OpenID flow and lets the server
    /// verify the assertion.
    public static async Task<Session?> SignInToServer(string server, CancellationToken ct = default)
    {
        bool siteUp;
        try
        {
            using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            // Any answer below 500, including 404, counts as the site being up. Only a 5xx, a
            // network error or the 6-second timeout selects the direct OpenID flow. Only the
            // caller's own cancellation propagates.
            siteUp = (await probe.GetAsync(Site + "/auth/steam/app", ct)).StatusCode < HttpStatusCode.InternalServerError;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { siteUp = false; }

        if (siteUp)
            return await SignInViaSite(server, ct);

        // Both values are null when the user took too long, the wait was cancelled, or Steam
        // returned no SteamID.
        var (sid, query) = await SignIn(ct);
        if (sid == null || query == null) return null;

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The raw OpenID assertion is sent without its leading '?'. The server re-verifies it, so
        // the local SteamID is not used here.
        var res = await http.PostAsync(server.TrimEnd('/') + "/api/auth/steam",
            new StringContent(query.TrimStart('?')), ct);
        if (!res.IsSuccessStatusCode) return null;
        var j = System.Text.Json.JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct)).RootElement;
        return new Session(j.GetProperty("steam").GetString()!, j.GetProperty("token").GetString()!);
    }

    /// The normal path: Steam → site → client (http localhost). The site sends
    /// the browser back to the local listener with the nonce and a one-use code,
    /// which the server exchanges for a session.
    static async Task<Session?> SignInViaSite(string server, CancellationToken ct)
    {
        // 16 random bytes give 32 lowercase hex characters. This ties the browser callback to this
        // attempt only.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        using var listener = new HttpListener();
        // The path must match where the site sends the browser back, and the port must match the
        // "port" parameter passed below.
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/steam/");
        listener.Start();
        Process.Start(new ProcessStartInfo($"{Site}/auth/steam/app?port={Port}&n={nonce}") { UseShellExecute = true });

        var deadline = DateTime.UtcNow.AddMinutes(5);
        while (DateTime.UtcNow < deadline)
        {
            var ctxTask = listener.GetContextAsync();
            // The delay covers only the time left before the deadline. If ct is cancelled, the
            // delay finishes first, so this returns null instead of throwing.
            if (await Task.WhenAny(ctxTask, Task.Delay(deadline - DateTime.UtcNow, ct)) != ctxTask) return null;
            var ctx = await ctxTask;
            var q = HttpUtility.ParseQueryString(ctx.Request.Url?.Query ?? "");

            // Requests without this attempt's nonce get a 404, and listening continues until the
            // deadline.
            if (q["n"] != nonce) { ctx.Response.StatusCode = 404; ctx.Response.Close(); continue; }

            var code = q["code"];
            Session? session = null;
            // Only exactly 32 lowercase hex characters are exchanged. This also means the code
            // needs no URL escaping when appended below. Any other value shows the failure page
            // without calling the server.
            if (code != null && Regex.IsMatch(code, "^[0-9a-f]{32}$"))
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var res = await http.PostAsync(server.TrimEnd('/') + "/api/auth/steam/code?code=" + code, null, ct);
                if (res.IsSuccessStatusCode)
                {
                    var j = System.Text.Json.JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct)).RootElement;
                    session = new Session(j.GetProperty("steam").GetString()!, j.GetProperty("token").GetString()!);
                }
            }

            // The browser always gets a result page, even when the code exchange failed.
            var body = Encoding.UTF8.GetBytes(DonePage(session != null));
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.ContentLength64 = body.Length;
            await ctx.Response.OutputStream.WriteAsync(body, ct);
            ctx.Response.Close();

            // The first request carrying the right nonce ends the loop, whatever the outcome.
            return session;
        }
        return null;
    }

    /// Direct OpenID flow: Steam returns to a localhost listener. Yields the
    /// claimed SteamID together with the raw assertion query.
    public static async Task<(string? SteamId, string? Query)> SignIn(CancellationToken ct)
    {
        // return_to must sit under the realm, so both are built from the same port.
        var ret = $"http://localhost:{Port}/steam/";

        using var listener = new HttpListener();
        listener.Prefixes.Add(ret);
        listener.Start();

        var steam = "https://steamcommunity.com/openid/login?" + string.Join("&",
            "openid.ns=" + Uri.EscapeDataString("http://specs.openid.net/auth/2.0"),
            "openid.mode=checkid_setup",
            "openid.return_to=" + Uri.EscapeDataString(ret),
            "openid.realm=" + Uri.EscapeDataString($"http://localhost:{Port}/"),
            "openid.identity=" + Uri.EscapeDataString("http://specs.openid.net/auth/2.0/identifier_select"),
            "openid.claimed_id=" + Uri.EscapeDataString("http://specs.openid.net/auth/2.0/identifier_select"));
        Process.Start(new ProcessStartInfo(steam) { UseShellExecute = true });

        // Give the user 5 minutes; don't hang forever if they closed the tab.
        var ctxTask = listener.GetContextAsync();
        // If ct is cancelled, the delay completes first, and the method returns (null, null)
        // instead of throwing.
        var done = await Task.WhenAny(ctxTask, Task.Delay(TimeSpan.FromMinutes(5), ct));
        if (done != ctxTask) return (null, null);

        // ctxTask has already completed here, so Result does not block.
        var ctx = ctxTask.Result;
        var query = ctx.Request.Url?.Query ?? "";
        // The query is unescaped first because claimed_id arrives percent-encoded. The group
        // captures a 17-digit ID: the 7656119 prefix plus 10 digits.
        var m = Regex.Match(Uri.UnescapeDataString(query),
            @"openid\.claimed_id=https://steamcommunity\.com/openid/id/(7656119\d{10})");
        var id = m.Success ? m.Groups[1].Value : null;

        // Always answer the browser.
        var body = Encoding.UTF8.GetBytes(DonePage(id != null));
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.ContentLength64 = body.Length;
        await ctx.Response.OutputStream.WriteAsync(body, ct);
        ctx.Response.Close();

        // Return the ASSERTION, not just the id: the caller forwards it to the
        // server, which re-verifies it against Steam. Trusting a bare id from
        // the localhost query would let anyone impersonate anyone.
        return (id, query);
    }

    /// The page shown in the browser once sign-in is over.
    public static string DonePage(bool ok)
    {
        // Assets are inlined as data URIs so the page needs nothing from the app after it is
        // served. A missing or unreadable asset becomes an empty string.
        string Picture(string name, string type)
        {
            try
            {
                var res = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/ui/" + name));
                if (res == null) return "";
                using var stream = res.Stream;
                using var ms = new System.IO.MemoryStream();
                stream.CopyTo(ms);
                return $"data:{type};base64,{Convert.ToBase64String(ms.ToArray())}";
            }
            catch { return ""; }
        }
        string Step(int n, string text) => $"<div><b>{n}</b>{text}</div>";

        string html;
        using (var src = typeof(SteamLogin).Assembly.GetManifestResourceStream("steam-done.html"))
        {
            // Without the embedded template, plain text is returned instead of HTML.
            if (src == null) return ok
                ? "เข้าสู่ระบบ Steam สำเร็จ กลับไปที่ Unicorn Island ได้เลย"
                : "เข้าสู่ระบบ Steam ไม่สำเร็จ ลองใหม่อีกครั้ง";
            using var reader = new System.IO.StreamReader(src);
            html = reader.ReadToEnd();
        }

        // Each {{...}} token in the template is replaced with the text below.
        return html
            .Replace("{{logo}}", Picture("logo-round.png", "image/png"))
            .Replace("{{header}}", Picture("header.jpg", "image/jpeg"))
            .Replace("{{state}}", ok ? "ok" : "bad")
            .Replace("{{badge}}", ok ? "✓ เข้าสู่ระบบ Steam แล้ว" : "✕ เข้าสู่ระบบไม่สำเร็จ")
            .Replace("{{title}}", ok ? "ยินดีต้อนรับ!" : "ลองอีกครั้งนะ")
            .Replace("{{text}}", ok
                ? "บัญชี Steam ของคุณเชื่อมกับแอป Unicorn Island แล้ว"
                : "Steam ไม่ได้ส่งบัญชีกลับมา หรือหมดเวลาก่อนกด Sign In")
            .Replace("{{steps}}", ok
                ? Step(1, "กลับไปที่แอป Unicorn Island") + Step(2, "แอปบันทึกบัญชีให้แล้ว ไม่ต้องกดอะไรเพิ่ม") + Step(3, "เข้าเกม แผนที่สดกับ HUD จะขึ้นเอง")
                : Step(1, "กลับไปที่แอป Unicorn Island") + Step(2, "กด <strong>เข้าสู่ระบบด้วย Steam</strong> อีกครั้ง") + Step(3, "ยังไม่ได้? แจ้งในห้อง 🛠️・แก้ปัญหา-launcher"))
            .Replace("{{foot}}", ok ? "ปิดแท็บนี้ได้เลย" : "ปิดแท็บนี้แล้วลองใหม่ในแอป");
    }

    static async Task<string?> Verify(string query)
    {
        var pairs = query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(kv => kv.Split('=', 2)).Where(kv => kv.Length == 2)
            .ToDictionary(kv => Uri.UnescapeDataString(kv[0]), kv => Uri.UnescapeDataString(kv[1].Replace('+', ' ')));
        if (!pairs.TryGetValue("openid.claimed_id", out var claimed)) return null;

        var m = Regex.Match(claimed, @"^https://steamcommunity\.com/openid/id/(7656119\d{10})$");
        if (!m.Success) return null;

        pairs["openid.mode"] = "check_authentication";
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var res = await http.PostAsync("https://steamcommunity.com/openid/login",
            new FormUrlEncodedContent(pairs));
        var body = await res.Content.ReadAsStringAsync();

        return body.Contains("is_valid:true") ? m.Groups[1].Value : null;
    }
}
