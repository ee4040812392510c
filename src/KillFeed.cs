/*
 * Keeps a long-lived connection to the server's event stream and turns each event into a toast, a
 * sound or a spoken announcement. Restart cancels any running loop and starts a fresh one; Run
 * re-reads settings through the cfg delegate, waits while the feed is off or no key is set, and
 * reconnects three seconds after the stream ends or fails.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SolriVan
{
    /// <summary>หน้าต่างการ์ดแจ้งเหตุฆ่ากัน</summary>
    public sealed class KillFeed
    {
        private readonly Func<Settings> cfg;
        private readonly Func<bool> inServer;
        private CancellationTokenSource? cts;
        private readonly ToastWindow toasts = new(false);

        public KillFeed(Func<Settings> cfg, Func<bool> inServer)
        {
            this.cfg = cfg;
            this.inServer = inServer;
        }

        public void Restart()
        {
            cts?.Cancel();
            cts = new CancellationTokenSource();
            _ = Run(cts.Token);
        }

        async Task Run(CancellationToken ct)
        {
            // No overall timeout, since the response stays open; stalls are caught per line
            // instead.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            while (!ct.IsCancellationRequested)
            {
                var s = cfg();
                if (!s.KillFeed || string.IsNullOrWhiteSpace(s.Key)) { try { await Task.Delay(3000, ct); } catch { break; } continue; }
                try
                {
                    using var res = await http.GetAsync(
                        $"{s.Server.TrimEnd('/')}/api/events/stream?key={Uri.EscapeDataString(s.Key)}",
                        HttpCompletionOption.ResponseHeadersRead, ct);
                    res.EnsureSuccessStatusCode();
                    using var body = new StreamReader(await res.Content.ReadAsStreamAsync(ct));
                    while (!ct.IsCancellationRequested)
                    {
                        // If no line arrives within 40 seconds, WaitAsync throws TimeoutException,
                        // which the general catch below turns into a reconnect.
                        string? line = await body.ReadLineAsync(ct).AsTask().WaitAsync(TimeSpan.FromSeconds(40), ct);
                        if (line == null) break;
                        if (!line.StartsWith("data: ")) continue;
                        // Strips the six-character data prefix; the payload must be a JSON array
                        // of objects with kind and text, and any parse error ends this connection.
                        using var doc = JsonDocument.Parse(line.Substring(6));
                        foreach (var e in doc.RootElement.EnumerateArray())
                        {
                            var kind = e.GetProperty("kind").GetString() ?? "natural";
                            var text = e.GetProperty("text").GetString() ?? "";
                            // Announcements skip the per-event KillFeed check and the sound
                            // setting, and need only that inServer, evaluated on the UI thread,
                            // returns true.
                            if (kind == "announce")
                            {
                                if (Application.Current.Dispatcher.Invoke(inServer))
                                {
                                    Application.Current.Dispatcher.BeginInvoke(() => toasts.Add(kind, text));
                                    Announcer.Say(text, cfg().AnnounceVoice, cfg().AnnounceVolume);
                                }
                                continue;
                            }
                            if (!cfg().KillFeed) continue;
                            if (!Application.Current.Dispatcher.Invoke(inServer)) continue;
                            Application.Current.Dispatcher.BeginInvoke(() => toasts.Add(kind, text));
                            if (cfg().KillFeedSound) Sounds.Play(kind);
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch { }
                try { await Task.Delay(3000, ct); } catch { break; }
            }
        }
    }
}
