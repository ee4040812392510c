using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace SolriVan.Tests;

/// The installer's download: version.json names the file's SHA-256, the first source is out of
/// reach from the sandbox, so the file comes from the configured server (Settings.Server) and takes
/// the installed exe's place only when its hash matches.
public class InstallerTests
{
    static Task<string> DownloadApp(TestServer srv)
    {
        var settings = Path.Combine(Sandbox.Config, "SolriVan", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        File.WriteAllText(settings, $$"""{"Server":"{{srv.Url}}/"}""");
        Directory.CreateDirectory(Installer.InstallDir);
        var download = typeof(Installer).GetMethod("DownloadApp", BindingFlags.NonPublic | BindingFlags.Static)!;
        return (Task<string>)download.Invoke(null, new object[] { (Action<string>)(_ => { }) })!;
    }

    static string Sha(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    // version.json names `named`; the exe route serves `served` at the address the installer builds.
    static TestServer Server(string named, string served) => new(h =>
        h.PathAndQuery.StartsWith("/overlay/version.json?t=") ? (200, $$"""{"version":"1.2.3.0","sha256":"{{named}}","display":"1.2.3"}""")
        : h.PathAndQuery == "/overlay/SolriVan.exe?v=" + named[..12] ? (200, served)
        : (404, ""));

    [Fact]
    public async Task The_app_comes_from_the_configured_server_and_is_put_in_place()
    {
        const string app = "MZ the published program";
        using var srv = Server(Sha(app), app);
        Assert.Equal("1.2.3", await DownloadApp(srv));
        Assert.Equal(app, File.ReadAllText(Installer.InstalledExe));
        Assert.False(File.Exists(Installer.InstalledExe + ".new"));
    }

    [Fact]
    public async Task A_file_whose_hash_differs_is_thrown_away_and_the_installed_one_kept()
    {
        Directory.CreateDirectory(Installer.InstallDir);
        File.WriteAllText(Installer.InstalledExe, "MZ installed before");
        using var srv = Server(Sha("MZ the published program"), "MZ cut short");
        await Assert.ThrowsAsync<InvalidDataException>(() => DownloadApp(srv));
        Assert.Equal("MZ installed before", File.ReadAllText(Installer.InstalledExe));
        Assert.False(File.Exists(Installer.InstalledExe + ".new"));
    }
}
