/*
 * Keeps one long-lived HTTP stream open to the server's per-player endpoint and turns each "data:
 * " line into events. Restart cancels any running loop and starts Run with a fresh token. Run
 * reads the settings again on every attempt, reports the connection state, and reconnects two
 * seconds after any drop or error. Each line is checked for ghost, warp and role changes and is
 * parsed into a Me snapshot that goes out through Changed.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolriVan;

public sealed class LiveFeed
{
    readonly Func<Settings> cfg;
    /// <summary>
    /// Last reported warp value, so Warp fires only on a change; a line without a warp key counts
    /// as null, and so does a warp that fails to parse.
    /// </summary>
    string? lastWarp;
    public event Action<Me>? Changed;
    public event Action<bool>? Connection;
    public event Action<string>? Warp;
    public event Action<string>? Role;
    /// <summary>
    /// Starts empty, so the first role seen on the stream always raises Role.
    /// </summary>
    string lastRole = "";
    public event Action? GhostSeen;
    public LiveFeed(Func<Settings> cfg) => this.cfg = cfg;

    CancellationTokenSource? cts;
    /// <summary>
    /// Cancelling the old token makes the previous Run return at its next await, so one loop reads
    /// at a time; the task itself is discarded.
    /// </summary>
    public void Restart() { cts?.Cancel(); cts = new CancellationTokenSource(); _ = Run(cts.Token); }

    async Task Run(CancellationToken ct)
    {
        // No client timeout because the body is an open-ended stream; a silent stream is instead
        // caught by the six-second limit on each line read.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        while (!ct.IsCancellationRequested)
        {
            var s = cfg();
            // Without both a key and an id, it waits a second and checks again; ContinueWith
            // swallows the cancellation, so the loop condition is what ends Run.
            if (string.IsNullOrWhiteSpace(s.Key) || string.IsNullOrWhiteSpace(s.SteamId)) { await Task.Delay(1000, ct).ContinueWith(_ => { }); continue; }
            try
            {
                // The server value has trailing slashes trimmed, so "host/" and "host" both give a
                // single slash before "api"; only the key is URL-escaped.
                var url = $"{s.Server.TrimEnd('/')}/api/me/stream?id={s.SteamId}&key={Uri.EscapeDataString(s.Key)}";
                // ResponseHeadersRead returns as soon as the headers arrive, so the body can be
                // read line by line while it is still streaming.
                using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                var stream = await resp.Content.ReadAsStreamAsync(ct);
                using var reader = new StreamReader(stream);
                // True is reported only after a success status; false follows at the end of every
                // attempt, whether it ended by end of stream, read timeout or exception.
                Connection?.Invoke(true);
                while (!ct.IsCancellationRequested)
                {
                    // a read that times out means the pipe is dead; dropping out lets the loop reconnect
                    var line = await reader.ReadLineAsync(ct).AsTask().WaitAsync(TimeSpan.FromSeconds(6), ct);
                    if (line is null) break;
                    // Only lines with the six-character "data: " prefix are used, and that prefix
                    // is cut off before any JSON parse.
                    if (!line.StartsWith("data: ")) continue;
                    // A plain text match on the raw line: it needs exactly this spelling with no
                    // spaces and fires on every such line.
                    if (line.Contains("\"ghost\":true")) GhostSeen?.Invoke();
                    string? w = null;
                    if (line.Contains("\"warp\":")) { try { using var wd = JsonDocument.Parse(line[6..]); w = wd.RootElement.GetProperty("warp").GetString(); } catch { } }
                    if (w != lastWarp) { lastWarp = w; Warp?.Invoke(w); }
                    // Parse here, off the UI thread
                    var sw = System.Diagnostics.Stopwatch.GetTimestamp();
                    // Any exception thrown by Parse reaches the outer catch, which drops the
                    // stream and starts a reconnect.
                    var me = Parse(line[6..]);
                    Perf.Add("parse(bg)", System.Diagnostics.Stopwatch.GetTimestamp() - sw);
                    Changed?.Invoke(me);
                    var mr = Regex.Match(line, "\"role\":\"(\\w+)\"");
                    // For example, two lines carrying "role":"a" and then one with "role":"b"
                    // raise Role twice, first with "a" and then with "b".
                    if (mr.Success && mr.Groups[1].Value != lastRole) { lastRole = mr.Groups[1].Value; Role?.Invoke(lastRole); }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch { /* reconnect below */ }
            Connection?.Invoke(false);
            // A cancellation during the pause ends Run instead of reconnecting.
            try { await Task.Delay(2000, ct); } catch { return; }
        }
    }

    /// <summary>
    /// Requires a "me" property, because GetProperty throws without one, and returns null when it
    /// isn't an object.
    /// </summary>
    static Me? Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var me = root.GetProperty("me");
        // Missing numeric fields on "me" read as 0.
        double v(string k) => me.TryGetProperty(k, out var e) ? e.GetDouble() : 0;
        var deposit = root.TryGetProperty("deposit", out var d) ? d.GetInt32() : -1;
        // Runs before the logged-off check, so the party-card flag is updated even when there is
        // no player.
        PartyWindow.Cards = root.TryGetProperty("partyCards", out var pcEl) && pcEl.ValueKind == JsonValueKind.True;   // missing key ⇒ off
        if (me.ValueKind != JsonValueKind.Object) return null; // logged off
        return new Me(
            me.GetProperty("name").GetString() ?? "",
            me.GetProperty("cls").GetString() ?? "",
            me.GetProperty("gender").GetString() ?? "",
            v("x"), v("y"), v("z"), v("health"), v("stamina"), v("hunger"), v("thirst"), v("growth"),
            me.TryGetProperty("cam", out var cam) ? cam.GetDouble() : null,
            me.TryGetProperty("prime", out var pr) ? pr.GetString() : null,
            me.TryGetProperty("primeOk", out var po) && po.GetBoolean(),
            deposit,
            root.TryGetProperty("party", out var p) && p.ValueKind == JsonValueKind.Array
                ? p.EnumerateArray().Select(m => new PartyMember(
                    m.GetProperty("name").GetString() ?? "",
                    m.GetProperty("cls").GetString() ?? "",
                    m.GetProperty("x").GetDouble(),
                    m.GetProperty("y").GetDouble(),
                    m.GetProperty("health").GetDouble(),
                    m.TryGetProperty("leader", out var l) && l.GetBoolean(),
                    Look.Parse(m),
                    m.TryGetProperty("avatar", out var av) ? av.GetString() ?? "" : "")).ToList()
                : null,
            Look.Parse(root),
            root.TryGetProperty("zones", out var z) && z.ValueKind == JsonValueKind.Object
                ? new ZoneCount(z.GetProperty("m").GetInt32(), z.GetProperty("p").GetInt32(), z.GetProperty("mNeed").GetInt32(), z.GetProperty("pNeed").GetInt32())
                : null);
    }
}
