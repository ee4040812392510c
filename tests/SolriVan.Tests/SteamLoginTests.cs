using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Web;

namespace SolriVan.Tests;

/// SteamLogin's local listener, up to the point where it answers the browser: the result page
/// (DonePage) reads WPF resources, which this runtime does not have. The sandbox's xdg-open writes
/// down the URL the program opens, and the test plays the browser from there.
public class SteamLoginTests
{
    static async Task<Uri> OpenedUrl()
    {
        Assert.True(await Sandbox.Until(() => File.Exists(Sandbox.BrowserLog) && File.ReadAllText(Sandbox.BrowserLog).EndsWith('\n')));
        return new Uri(File.ReadAllLines(Sandbox.BrowserLog)[0]);
    }

    [Fact]
    public async Task Without_the_site_the_browser_goes_to_Steam_with_the_local_return()
    {
        File.Delete(Sandbox.BrowserLog);
        using var srv = new TestServer(_ => (200, ""));
        using var cts = new CancellationTokenSource();
        var signIn = SteamLogin.SignInToServer(srv.Url, cts.Token); // the site cannot be reached from the sandbox
        var url = await OpenedUrl();
        var q = HttpUtility.ParseQueryString(url.Query);
        Assert.Equal("https://steamcommunity.com/openid/login", url.GetLeftPart(UriPartial.Path));
        Assert.Equal(("checkid_setup", "http://specs.openid.net/auth/2.0"), (q["openid.mode"], q["openid.ns"]));
        var back = new Uri(q["openid.return_to"]!);
        Assert.StartsWith(q["openid.realm"]!, back.ToString());
        using (var tcp = new TcpClient()) await tcp.ConnectAsync(back.Host, back.Port); // someone listens there
        cts.Cancel();
        Assert.Null(await signIn);
        Assert.Empty(srv.Hits);
    }

    [Fact]
    public async Task A_site_that_never_answers_leads_to_the_direct_flow()
    {
        File.Delete(Sandbox.BrowserLog);
        // The outside addresses go through a proxy that takes the connection and says nothing.
        var hang = new TcpListener(IPAddress.Loopback, 0);
        hang.Start();
        var proxy = HttpClient.DefaultProxy;
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)hang.LocalEndpoint).Port);
        try
        {
            using var srv = new TestServer(_ => (200, ""));
            using var cts = new CancellationTokenSource();
            var signIn = SteamLogin.SignInToServer(srv.Url, cts.Token);
            var url = await OpenedUrl();   // after the probe's 6 s timeout
            Assert.Equal("https://steamcommunity.com/openid/login", url.GetLeftPart(UriPartial.Path));
            cts.Cancel();
            Assert.Null(await signIn);
        }
        finally { HttpClient.DefaultProxy = proxy; hang.Stop(); }
    }

    [Fact]
    public async Task Site_return_without_this_attempts_nonce_is_refused_and_the_wait_goes_on()
    {
        File.Delete(Sandbox.BrowserLog);
        using var srv = new TestServer(_ => (200, """{"steam":"76561190000000001","token":"t"}"""));
        using var cts = new CancellationTokenSource();
        // The site path is private: SignInToServer takes it only when the sign-in site answers.
        var viaSite = typeof(SteamLogin).GetMethod("SignInViaSite", BindingFlags.NonPublic | BindingFlags.Static)!;
        var signIn = (Task<SteamLogin.Session?>)viaSite.Invoke(null, new object[] { srv.Url, cts.Token })!;
        var q = HttpUtility.ParseQueryString((await OpenedUrl()).Query);
        Assert.Matches("^[0-9a-f]{32}$", q["n"]);
        using var http = new HttpClient();
        var res = await http.GetAsync($"http://127.0.0.1:{q["port"]}/steam/?n={new string('0', 32)}&code={new string('a', 32)}");
        Assert.Equal(404, (int)res.StatusCode);
        await Task.Delay(200);
        Assert.False(signIn.IsCompleted);
        cts.Cancel();
        Assert.Null(await signIn);
        Assert.Empty(srv.Hits);                 // no code was exchanged
    }
}
