/*
 * Tests Reporter's on-disk queue and its background upload loop through a local TestServer. Serve
 * points the shared Settings at a fresh server and key, empties the queue file and starts the loop
 * on first use. Each loop pass calls the settings lambda once, which bumps passes. The tests add
 * reports and then poll the hits and the queue file until the expected state appears.
 */
namespace SolriVan.Tests;

/// Reporter's file queue and its upload loop. The loop is process-wide and started once, as the
/// program does; each test points the shared settings at its own server.
public class ReporterTests
{
    static readonly Settings cfg = new();
    static int passes;                 // upload passes so far (each pass reads the settings once)
    static bool started;
    static string Queue => Path.Combine(Sandbox.Config, "SolriVan", "report_queue.txt");
    /// <summary>
    /// Entries are separated by a newline, a U+001E record separator and a newline; empty pieces
    /// are dropped, so a missing or empty file gives none.
    /// </summary>
    static string[] Entries() => File.Exists(Queue)
        ? File.ReadAllText(Queue).Split("\n\u001E\n", StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();

    static TestServer Serve(Func<TestServer.Hit, (int, string)> answer, string key)
    {
        var srv = new TestServer(answer);
        cfg.Server = srv.Url + "/";
        cfg.Key = key;
        if (File.Exists(Queue)) File.Delete(Queue);
        if (!started) { started = true; Reporter.Start(() => { Interlocked.Increment(ref passes); return cfg; }); }
        return srv;
    }

    [Fact]
    public async Task Added_reports_are_posted_and_leave_the_queue()
    {
        // The key "k&y" must reach the server escaped as k%26y in the query.
        using var srv = Serve(_ => (200, "ok"), "k&y");
        Reporter.Add("boom\nat line 2");
        Reporter.Add(new string('x', 7000));
        Assert.True(await Sandbox.Until(() => srv.Hits.Length == 2 && Entries().Length == 0));
        var (first, second) = (srv.Hits[0], srv.Hits[1]);
        Assert.Equal(("POST", "/api/app/report?key=k%26y"), (first.Method, first.PathAndQuery));
        Assert.StartsWith("text/plain", first.ContentType);
        // Each body starts with a header line of a timestamp, a v-prefixed version and a four-part
        // number in parentheses, then the report on the following lines.
        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d v\S+ \(\d+\.\d+\.\d+\.\d+\) .+\nboom\nat line 2$", first.Body);
        Assert.Equal(6002, second.Body.Length);   // cut to 6000 characters plus "\n…"
        Assert.EndsWith("xxx\n…", second.Body);
    }

    [Fact]
    public async Task Refused_upload_ends_the_pass_and_keeps_the_whole_queue()
    {
        bool refuse = true, sentAfterRefusal = false;
        using var srv = Serve(h =>
        {
            if (h.Body.EndsWith("\nA")) return (429, "");                 // throttled: go on
            if (h.Body.EndsWith("\nB") && refuse) return (500, "");       // failed: stop
            if (h.Body.EndsWith("\nC") && refuse) sentAfterRefusal = true;
            return (200, "");
        }, "k");
        Reporter.Add("A");
        Reporter.Add("B");
        Reporter.Add("C");
        Assert.True(await Sandbox.Until(() => srv.Hits.Any(h => h.Body.EndsWith("\nB"))));
        // All three stay queued: A despite its 429, B after its 500, and C because it was never
        // sent.
        Assert.Equal(3, Entries().Length);
        refuse = false;
        Reporter.Add("D");
        Assert.True(await Sandbox.Until(() => Entries().Length == 0));
        Assert.False(sentAfterRefusal);
        Assert.Contains(srv.Hits, h => h.Body.EndsWith("\nD"));
    }

    [Fact]
    public async Task Without_a_key_nothing_is_sent()
    {
        // A key of a single space counts as no key.
        using var srv = Serve(_ => (200, ""), " ");
        Reporter.Add("quiet");
        int before = passes;
        Assert.True(await Sandbox.Until(() => passes > before)); // a pass ran with the report queued
        // Leaves time for any request the pass might still send before checking that none arrived.
        await Task.Delay(200);
        Assert.Empty(srv.Hits);
        Assert.EndsWith("\nquiet", Assert.Single(Entries()));
    }
}
