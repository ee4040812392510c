using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

// Several classes under test keep process-wide state (static queues, loops, a fixed port).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SolriVan.Tests;

/// <summary>
/// Runs before any test: the user's folders, the temp folder (where named pipes live on Unix), the
/// browser and the network all point into a private sandbox, so no test touches the user's files
/// and no request leaves this machine.
/// </summary>
static class Sandbox
{
    public static string Root = "";
    public static string Config => Path.Combine(Root, "config");   // SpecialFolder.ApplicationData
    public static string Data => Path.Combine(Root, "data");       // SpecialFolder.LocalApplicationData
    public static string BrowserLog => Path.Combine(Root, "browser.log");

    [ModuleInitializer]
    internal static void Init()
    {
        // Windows takes the user's folders from the shell, not from these variables: the tests
        // would write over the real settings there.
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("These tests sandbox the user's folders the Unix way; run them on Linux.");
        Root = Path.Combine(Path.GetTempPath(), "svt" + Environment.ProcessId);
        foreach (var d in new[] { "home", "config", "data", "tmp", "bin" }) Directory.CreateDirectory(Path.Combine(Root, d));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Root, "tmp"));

        // Every outside address (the program's default server, CDN, sign-in site) goes to a closed
        // local port through the proxy settings HttpClient reads; loopback is exempt.
        string dead = "http://127.0.0.1:" + FreePort();
        foreach (var v in new[] { "http_proxy", "HTTP_PROXY", "https_proxy", "HTTPS_PROXY", "all_proxy", "ALL_PROXY" })
            Environment.SetEnvironmentVariable(v, dead);
        foreach (var v in new[] { "no_proxy", "NO_PROXY" })
            Environment.SetEnvironmentVariable(v, "127.0.0.1,localhost,::1");

        // The program opens the browser with a shell-execute of the URL, which on Linux runs the
        // first xdg-open on PATH: this one only writes the URL down, and the test plays the browser.
        var open = Path.Combine(Root, "bin", "xdg-open");
        File.WriteAllText(open, $"#!/bin/sh\nprintf '%s\\n' \"$1\" >> '{BrowserLog}'\n");
        File.SetUnixFileMode(open, (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Polls until the condition holds; false after the timeout.</summary>
    public static async Task<bool> Until(Func<bool> cond, double seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!cond())
        {
            if (DateTime.UtcNow > end) return false;
            await Task.Delay(50);
        }
        return true;
    }
}

/// <summary>An HTTP server on 127.0.0.1 that records each request and answers through a callback.</summary>
sealed class TestServer : IDisposable
{
    public sealed record Hit(string Method, string PathAndQuery, string? ContentType, string Body);

    readonly HttpListener listener = new();
    readonly List<Hit> hits = new();
    public Func<Hit, (int Status, string Body)> Answer;
    public string Url { get; }

    public TestServer(Func<Hit, (int, string)> answer)
    {
        Answer = answer;
        Url = "http://127.0.0.1:" + Sandbox.FreePort();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Serve();
    }

    public Hit[] Hits { get { lock (hits) return hits.ToArray(); } }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); } catch { return; }
            var req = ctx.Request;
            string body;
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = await r.ReadToEndAsync();
            var hit = new Hit(req.HttpMethod, req.Url!.PathAndQuery, req.ContentType, body);
            lock (hits) hits.Add(hit);
            var (status, text) = Answer(hit);
            var bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = bytes.Length;
            try { await ctx.Response.OutputStream.WriteAsync(bytes); ctx.Response.Close(); } catch { }
        }
    }

    public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }
}
