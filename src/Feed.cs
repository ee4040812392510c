using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace SolriVan;

/* The player's live state over Server-Sent Events: position, health, stamina, hunger, thirst, growth,
 * camera facing, prime, deposit and party.
 *
 * Connects with the steam id and key from the settings (?id=&key=), GETs the stream and reads the
 * "data: …" lines. Any silence longer than the read timeout counts as a dead connection, and the feed
 * re-dials after a short wait. */
public sealed record Me(
    string Name,
    string Cls,
    string Gender,
    double X,
    double Y,
    double Z,
    double Health,
    double Stamina,
    double Hunger,
    double Thirst,
    double Growth,
    double? Cam,
    string? Prime,
    bool PrimeOk,
    int Deposit = -1,
    IReadOnlyList<PartyMember>? Party = null);

/* One other player in your party: name, class, position, health, and whether they lead the party. */
public sealed record PartyMember(string Name, string Cls, double X, double Y, double Health, bool Leader);

public sealed class LiveFeed(Func<Settings> cfg)
{
    public event Action<Me>? Changed;
    public event Action<bool>? Connection; // the stream is flowing / it has stopped

    private CancellationTokenSource? cts;

    public void Restart()
    {
        // Cancelling the old token stops the previous Run loop, so a restart never leaves two
        // connections raising events.
        cts?.Cancel();
        cts = new();
        _ = Run(cts.Token);
    }

    private async Task Run(CancellationToken ct)
    {
        // The default 100-second client timeout would cut the endless stream, so it is switched
        // off and the six-second read wait below detects silence instead.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan }; // the stream never ends
        while (!ct.IsCancellationRequested)
        {
            var c = cfg();
            // Polls every second until both credentials are set. ContinueWith swallows the
            // cancellation, so the loop condition ends the run instead of an exception.
            if (string.IsNullOrWhiteSpace(c.Key) || string.IsNullOrWhiteSpace(c.SteamId)) { await Task.Delay(1000, ct).ContinueWith(_ => { }); continue; }
            try
            {
                string url = $"{c.Server.TrimEnd('/')}/api/me/stream?id={c.SteamId}&key={Uri.EscapeDataString(c.Key)}";
                // ResponseHeadersRead returns once headers arrive; otherwise the call would wait
                // to buffer a body that never ends.
                using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                await using var s = await resp.Content.ReadAsStreamAsync(ct);
                using var reader = new StreamReader(s);
                // Raised only after a success status and an open body, so a rejected key never
                // reports the stream as flowing.
                Connection?.Invoke(true);
                while (!ct.IsCancellationRequested)
                {
                    // Silence past six seconds means the stream died quietly.
                    string? line = await reader.ReadLineAsync(ct).AsTask().WaitAsync(TimeSpan.FromSeconds(6), ct);
                    // A null line means the server closed the stream cleanly, which re-dials like
                    // a timeout does.
                    if (line is null) break;
                    // Only "data: " lines carry state; the slice drops those six prefix
                    // characters, and other event-stream lines are ignored.
                    if (line.StartsWith("data: ") && Parse(line[6..]) is { } me) Changed?.Invoke(me);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch { /* stream closed or timed out: re-dial after the wait below */ }
            Connection?.Invoke(false);
            // Reached after a clean close or any failure that is not a cancellation, giving a
            // two-second pause between dials.
            try { await Task.Delay(2000, ct); } catch { return; }
        }
    }

    private static Me? Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var me = root.GetProperty("me");
        // A missing deposit becomes -1, the same value Me and LiveState use by default.
        int deposit = root.TryGetProperty("deposit", out var d) ? d.GetInt32() : -1;
        // A "me" that is not an object yields no snapshot, and no event is raised.
        if (me.ValueKind != JsonValueKind.Object) return null;
        return new Me(
            me.GetProperty("name").GetString() ?? "", me.GetProperty("cls").GetString() ?? "", me.GetProperty("gender").GetString() ?? "",
            D(me, "x"), D(me, "y"), D(me, "z"),
            D(me, "health"), D(me, "stamina"), D(me, "hunger"), D(me, "thirst"), D(me, "growth"),
            me.TryGetProperty("cam", out var c) ? c.GetDouble() : null,
            me.TryGetProperty("prime", out var pr) ? pr.GetString() : null,
            me.TryGetProperty("primeOk", out var po) && po.GetBoolean(),
            deposit,
            root.TryGetProperty("party", out var pa) && pa.ValueKind == JsonValueKind.Array
                ? pa.EnumerateArray().Select(m => new PartyMember(m.GetProperty("name").GetString() ?? "", m.GetProperty("cls").GetString() ?? "", m.GetProperty("x").GetDouble(), m.GetProperty("y").GetDouble(), m.GetProperty("health").GetDouble(),
                    m.TryGetProperty("leader", out var le) && le.GetBoolean())).ToList()
                : null);

        // Missing numeric fields read as 0.
        static double D(JsonElement e, string k) => e.TryGetProperty(k, out var v) ? v.GetDouble() : 0;
    }
}

/* A mutable snapshot of the player's live position and status. */
public sealed class LiveState
{
    public bool Have;
    public double Lat;
    public double Lng;
    public double Rot;
    public bool HasFacing;
    public bool Moving;
    public string? Prime;
    public bool PrimeOk;
    public string Name = "";
    public int Deposit = -1;
}
