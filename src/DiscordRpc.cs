/*
 * Keeps a Discord Rich Presence activity in step with the game state over Discord's local
 * named-pipe IPC. Feed stores an immutable snapshot from the caller's thread. A single background
 * loop started by Start reads that snapshot, decides whether presence is wanted, connects and
 * handshakes, and sends SET_ACTIVITY only when the serialized activity changes, at most once per
 * MinGap. Connect starts a Reader that answers pings and closes the pipe when Discord does. Every
 * write goes through Send, which frames the JSON and serializes writers with writeLock, and Close
 * drops the shared pipe so the loop can reconnect later.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace SolriVan;

/*
 * Discord Rich Presence over plain IPC (the 8 byte frame header from
 * https://discord.com/developers/docs/rich-presence/how-to).
 *
 * Spoken to by hand because the whole protocol is a handshake
 * and one command, which is not worth a package.
 *
 * Discord gets one connection, one writer and one reader, and the field names
 * are the documented ones.
 */
internal static class DiscordRpc
{
    // Used when the config gives no application id of its own.
    const string DefaultAppId = "YOUR_DISCORD_APP_ID";

    const string DiscordUrl = "https://discord.gg/EXAMPLE";
    const string SiteUrl = "https://community.example";

    // Minimum time between two activity updates, and how often the loop looks again.
    static readonly TimeSpan MinGap = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Tick is how long the loop sleeps when nothing wakes it. RetryGap is the pause after a failed
    /// connect or any error before the next connect attempt.
    /// </summary>
    static readonly TimeSpan Tick = TimeSpan.FromSeconds(15);
    static readonly TimeSpan RetryGap = TimeSpan.FromSeconds(45);

    // Snapshot handed over by the event thread. Reference swap is the only sync needed.
    sealed record Snap(bool InServer, string Cls, double Growth, int Online, int Max);
    /// <summary>
    /// Online and Max start at -1, so Activity shows the fallback state text until real counts
    /// arrive.
    /// </summary>
    static volatile Snap snap = new(false, "", 0, -1, -1);
    static volatile bool enabled = true;

    /// <summary>
    /// Non-null once Start has run, and Start checks it so that a second call does nothing.
    /// </summary>
    static CancellationTokenSource? cts;
    /// <summary>
    /// Its maximum count is 1, so several Wake calls made before the loop waits collapse into one
    /// early pass.
    /// </summary>
    static readonly SemaphoreSlim wake = new(0, 1);
    /// <summary>
    /// Serializes frame writes from the loop and the Reader's replies so that two frames never
    /// interleave on the pipe.
    /// </summary>
    static readonly SemaphoreSlim writeLock = new(1, 1);

    /// <summary>
    /// Shared by the loop, Reader and Close. Close swaps it to null atomically, and Reader compares
    /// it by reference to learn whether its own pipe is still the current one.
    /// </summary>
    static NamedPipeClientStream? pipe;
    static volatile bool connected;
    /// <summary>
    /// App id used for the current handshake; the loop reconnects when the configured id differs
    /// from it.
    /// </summary>
    static string pipeAppId = "";

    // TEST ONLY. Kept so a hang shows where it stopped.
    public static string? LogFile;
    public static bool ForceGame;
    /// <summary>
    /// Logging does nothing unless LogFile is set, and write failures are swallowed so logging
    /// cannot break the loop.
    /// </summary>
    static void Log(string line) { if (LogFile != null) try { File.AppendAllText(LogFile, $"{DateTime.Now:HH:mm:ss} {line}\n"); } catch { } }

    public static void Start(bool on)
    {
        if (cts != null) return;
        enabled = on;
        cts = new CancellationTokenSource();
        var ct = cts.Token;
        // Loop runs on the thread pool until the token is cancelled.
        Task.Run(() => Loop(ct));
    }

    public static void Stop()
    {
        // Close runs at once rather than waiting for the loop, so Stop sends no clear command.
        try { cts?.Cancel(); } catch { }
        Close();
    }

    // Turning it off clears the presence and closes the pipe on the next pass of the loop.
    public static void SetEnabled(bool on)
    {
        // Skipping an unchanged value avoids waking the loop for nothing.
        if (enabled == on) return;
        enabled = on;
        Wake();
    }

    // Called from the overlay thread with what it already has.
    public static void Feed(bool inServer, string cls, double growth, int online, int max)
    {
        var s = snap;
        // Growth is compared at two decimals, so 0.851 and 0.854 both round to 85 and count as no
        // change, while 0.85 to 0.86 stores a new snapshot.
        if (s.InServer == inServer && s.Cls == cls && (int)Math.Round(s.Growth * 100) == (int)Math.Round(growth * 100)
            && s.Online == online && s.Max == max) return;
        // The whole record is replaced at once, so the loop never sees a half-made update.
        snap = new Snap(inServer, cls ?? "", growth, online, max);
        // Joining or leaving the server shows up inside seconds, growth alone does not need to.
        if (s.InServer != inServer) Wake();
    }

    static void Wake()
    {
        // Releasing only from zero keeps the count at most 1. The catch covers another caller
        // releasing between the check and the call.
        try { if (wake.CurrentCount == 0) wake.Release(); } catch (SemaphoreFullException) { }
    }

    static async Task Loop(CancellationToken ct)
    {
        DateTime? gameSince = null;
        bool sawServer = false;
        string? lastSent = null;
        DateTime lastSentAt = DateTime.MinValue;
        DateTime nextTry = DateTime.MinValue;

        while (!ct.IsCancellationRequested)
        {
            TimeSpan wait = Tick;
            try
            {
                var s = snap;
                // Presence is wanted only while enabled and not switched off in config, and only
                // while the player is in the server, ForceGame is set, or a game process is found.
                bool want = enabled && !AppConfig.Flag("discordPresenceOff") && (s.InServer || ForceGame || GameRunning());

                if (want)
                {
                    // gameSince marks when the current wanted stretch began and becomes the
                    // activity's start timestamp. It resets whenever presence stops being wanted,
                    // so a new session restarts the elapsed timer.
                    gameSince ??= DateTime.UtcNow;
                    if (s.InServer) sawServer = true;
                }
                else { gameSince = null; sawServer = false; }

                if (!want)
                {
                    if (connected || pipe != null)
                    {
                        // Clearing is a SET_ACTIVITY without an activity, sent before Close so
                        // that the last card does not stay on screen.
                        await Send(1, ClearJson(), ct);
                        Log("cleared");
                        Close();
                    }
                    lastSent = null;
                    goto wait;
                }

                // A configured id of five characters or fewer falls back to DefaultAppId.
                string appId = AppConfig.Text("discordAppId") is { Length: > 5 } a ? a : DefaultAppId;
                if (connected && appId != pipeAppId) { Log("app id changed, reconnecting"); Close(); lastSent = null; }

                if (!connected && DateTime.UtcNow >= nextTry)
                {
                    // A fresh connection shows no activity yet, so lastSent is reset to force a
                    // resend. On failure, nextTry holds off new attempts for RetryGap.
                    if (await Connect(appId, ct)) lastSent = null;
                    else nextTry = DateTime.UtcNow + RetryGap;
                }

                if (connected)
                {
                    // gameSince has a value here because want is true on this path.
                    string act = Activity(s, gameSince.Value, sawServer);
                    if (act != lastSent)
                    {
                        // Example: with the last send at 12:00:00 and now at 12:00:06, the gap is
                        // 9 seconds, so the loop waits 9 seconds, or until woken, and then tries
                        // again.
                        var gap = lastSentAt + MinGap - DateTime.UtcNow;
                        if (gap > TimeSpan.Zero) { wait = gap; goto wait; }
                        string nonce = Guid.NewGuid().ToString("N");
                        // Activity already returns JSON, so it is spliced straight into the
                        // command text. Each command gets a fresh 32-character hex nonce.
                        await Send(1, $"{{\"cmd\":\"SET_ACTIVITY\",\"args\":{{\"pid\":{Environment.ProcessId},\"activity\":{act}}},\"nonce\":\"{nonce}\"}}", ct);
                        lastSent = act; lastSentAt = DateTime.UtcNow;
                        Log("sent " + act);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                // Any other failure drops the connection and waits RetryGap before the next
                // connect.
                Log("error " + e.GetType().Name + ": " + e.Message);
                Close(); lastSent = null; nextTry = DateTime.UtcNow + RetryGap;
            }

            // Wake ends the sleep early, and cancellation leaves the loop.
            wait: try { await wake.WaitAsync(wait, ct); }
            catch (OperationCanceledException) { break; }
        }

        Close();
    }

    static string Activity(Snap s, DateTime since, bool sawServer)
    {
        string details = AppConfig.Text("discordDetails") is { Length: > 0 } d ? d : "The Isle Evrima เซิร์ฟไทย สังคมดี";
        // Online 18 with Max 200 gives the "18/200" form. A Max of 0 or below shows only the
        // online count, and an Online below 0 uses the fixed community text.
        string state = s.Online >= 0 ? (s.Max > 0 ? $"ผู้เล่น {s.Online}/{s.Max}" : $"ผู้เล่น {s.Online}") : "Example Community";

        string large = AppConfig.Text("discordLargeImage") is { Length: > 0 } l ? l : "https://community.example/logo.png";
        string small = AppConfig.Text("discordSmallImage") is { Length: > 0 } m ? m : "https://community.example/discord-small.png";

        // Discord wants asset keys or http(s) URLs in the image fields. Keys have
        // to be uploaded per application and stay dead until someone does that.
        var assets = new Dictionary<string, string>
        {
            ["large_image"] = large,
            ["large_text"] = "Example Community",
            ["small_image"] = small,
            ["small_text"] = "Example Community",
        };

        // Anonymous-type property names become the JSON field names, so they must keep the
        // documented lowercase spelling.
        return JsonSerializer.Serialize(new
        {
            details,
            state,
            timestamps = new { start = new DateTimeOffset(since).ToUnixTimeSeconds() },
            assets,
            buttons = new[]
            {
                new { label = "เข้า Discord", url = DiscordUrl },
                new { label = "เว็บไซต์", url = SiteUrl },
            },
            instance = false,
        });
    }

    /// <summary>
    /// The same command as an update, but without an activity, which clears the presence.
    /// </summary>
    static string ClearJson()
        => $"{{\"cmd\":\"SET_ACTIVITY\",\"args\":{{\"pid\":{Environment.ProcessId}}},\"nonce\":\"{Guid.NewGuid():N}\"}}";

    static bool GameRunning()
    {
        foreach (var name in new[] { "TheIsleClient-Win64-Shipping", "TheIsleClient" })
        {
            // The Process objects are disposed at once because only whether any exist matters.
            var ps = Process.GetProcessesByName(name);
            bool any = ps.Length > 0;
            foreach (var p in ps) p.Dispose();
            if (any) return true;
        }
        return false;
    }

    static async Task<bool> Connect(string appId, CancellationToken ct)
    {
        // Tries pipes 0 to 9 in turn, and the first whose handshake returns READY is kept.
        for (int i = 0; i < 10; i++)
        {
            var p = new NamedPipeClientStream(".", $"discord-ipc-{i}", PipeDirection.InOut, PipeOptions.Asynchronous);
            // Connect(0) fails at once when no such pipe exists, so absent pipes cost no waiting.
            try { p.Connect(0); } catch { p.Dispose(); continue; }

            try
            {
                // pipe must be set before Send, because Send writes to the shared field and
                // silently does nothing while it is null.
                pipe = p;
                await Send(0, "{\"v\":1,\"client_id\":\"" + appId + "\"}", ct);

                using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // READY must arrive within five seconds. Otherwise the read is cancelled, the
                // general catch logs it, and the next pipe is tried.
                t.CancelAfter(TimeSpan.FromSeconds(5));
                var (op, body) = await Read(p, t.Token);
                // op 1 is FRAME, 2 is CLOSE. Discord answers the handshake with a READY dispatch frame.
                if (op == 1 && body.Contains("\"READY\""))
                {
                    pipeAppId = appId; connected = true;
                    Log($"connected discord-ipc-{i}");
                    // Reader gets the loop's token, not the five-second one.
                    _ = Task.Run(() => Reader(p, ct));
                    return true;
                }
                Log($"handshake refused on discord-ipc-{i}: op {op} {body}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { Close(); throw; }
            catch (Exception e) { Log($"handshake failed on discord-ipc-{i}: {e.GetType().Name} {e.Message}"); }

            // Reached after a refused or failed handshake; it clears pipe before the next index.
            Close();
        }
        Log("discord not found");
        return false;
    }

    // Answers PINGs and notices when Discord closes the pipe.
    static async Task Reader(NamedPipeClientStream p, CancellationToken ct)
    {
        try
        {
            // Stops once this pipe is no longer current, so a stale reader never acts on a newer
            // connection.
            while (!ct.IsCancellationRequested && ReferenceEquals(pipe, p))
            {
                var (op, body) = await Read(p, ct);
                // Op 3 is a ping, answered with the same body as op 4.
                if (op == 3) await Send(4, body, ct);
                else if (op == 2) { Log("closed by discord: " + body); break; }
                else if (body.Contains("\"evt\":\"ERROR\"")) Log("discord error: " + body);
                else if (LogFile != null) Log("reply: " + body);
            }
        }
        catch { }

        // Only the reader of the current pipe closes it, then wakes the loop so it can reconnect.
        if (ReferenceEquals(pipe, p)) { Close(); Wake(); }
    }

    static async Task<(int op, string body)> Read(Stream s, CancellationToken ct)
    {
        var head = new byte[8];
        // The 8-byte header holds two 32-bit ints in machine byte order, opcode then body length.
        // A negative length or one over 65536 is rejected.
        await s.ReadExactlyAsync(head, ct);
        int op = BitConverter.ToInt32(head, 0);
        int len = BitConverter.ToInt32(head, 4);
        if (len < 0 || len > 65536) throw new InvalidDataException("frame " + len);
        var body = new byte[len];
        await s.ReadExactlyAsync(body, ct);
        return (op, Encoding.UTF8.GetString(body));
    }

    static async Task Send(int op, string json, CancellationToken ct)
    {
        // Reading the field once means a concurrent Close cannot swap it mid-write. With no pipe,
        // the frame is dropped silently.
        var p = pipe;
        if (p == null) return;
        var body = Encoding.UTF8.GetBytes(json);
        // Example: a 20-byte body makes a 28-byte frame, with op in bytes 0–3, 20 in bytes 4–7,
        // and the body from byte 8.
        var frame = new byte[8 + body.Length];
        BitConverter.GetBytes(op).CopyTo(frame, 0);
        BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
        body.CopyTo(frame, 8);
        using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
        t.CancelAfter(TimeSpan.FromSeconds(5));              // a pipe that never drains would block here
        // The five-second limit covers waiting for the lock as well as the write itself.
        await writeLock.WaitAsync(t.Token);
        try { await p.WriteAsync(frame, t.Token); await p.FlushAsync(t.Token); }
        finally { writeLock.Release(); }
    }

    static void Close()
    {
        // connected is cleared first so the loop sees the drop, and Exchange ensures only one
        // caller disposes a given pipe.
        connected = false;
        var p = Interlocked.Exchange(ref pipe, null);
        try { p?.Dispose(); } catch { }
    }

    // TEST ONLY. Drives a short session against the local Discord client and logs what happens.
    public static async Task RunTest(string log)
    {
        LogFile = log;
        ForceGame = true;
        Log("test start, app id YOUR_DISCORD_APP_ID");
        Feed(true, "Tyrannosaurus", 0.85, 18, 200);
        Start(true);
        await Task.Delay(TimeSpan.FromSeconds(20));
        // Online moves from 18 to 19, which changes the state text. InServer is unchanged, so the
        // loop only picks this up on a later pass.
        Feed(true, "Tyrannosaurus", 0.86, 19, 200);
        await Task.Delay(TimeSpan.FromSeconds(20));
        ForceGame = false;
        // Leaving the server wakes the loop, which clears the presence during the four-second wait
        // unless a game process is running.
        Feed(false, "", 0, 19, 200);
        await Task.Delay(TimeSpan.FromSeconds(4));
        Log("connected at end: " + connected);
        Stop();
        Log("test end");
    }
}
