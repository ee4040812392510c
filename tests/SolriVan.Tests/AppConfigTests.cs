/*
 * Drives AppConfig.Refresh against a local TestServer and checks three things: the raw body
 * written to the disk cache, the Changed event, and the typed getters that read the stored JSON.
 * Each test first serves a config made unique by a fresh GUID, so Refresh always treats it as new.
 * Later answers then test what is kept or dropped. The last test feeds malformed entries of every
 * kind and pins which ones each getter keeps.
 */
namespace SolriVan.Tests;

/// AppConfig.Refresh against a local server, the disk cache, and the getters over what it took in.
public class AppConfigTests
{
    /// <summary>
    /// Refresh writes the body here verbatim, so the tests compare the file's text with the exact
    /// JSON served.
    /// </summary>
    static string Cache => Path.Combine(Sandbox.Data, "SolriVan", "app-config.json");

    // Each config is unique, so a fetch is never taken for the previous answer of another test.
    static string Config(string more = "") => $$"""{"n":"{{Guid.NewGuid():N}}"{{more}}}""";

    /// <summary>
    /// Counts Changed events raised while act runs; the handler is removed in finally so a failing
    /// act cannot leave it counting for later tests.
    /// </summary>
    static async Task<int> CountChanged(Func<Task> act)
    {
        int n = 0;
        Action on = () => n++;
        AppConfig.Changed += on;
        try { await act(); } finally { AppConfig.Changed -= on; }
        return n;
    }

    [Fact]
    public async Task Refresh_fetches_caches_and_announces_the_config()
    {
        var json = Config(""","discordDetails":"hello","bagOpen":true,"texts":{"rules":["a","b"]},"playQuota":{"Rex":3}""");
        using var srv = new TestServer(_ => (200, json));
        // The base URL ends in a slash here, yet exactly one GET reaches /api/app/config, so the
        // slash does not double up in the path.
        Assert.Equal(1, await CountChanged(() => AppConfig.Refresh(srv.Url + "/")));
        Assert.Equal(("GET", "/api/app/config"), (srv.Hits.Single().Method, srv.Hits.Single().PathAndQuery));
        Assert.Equal(json, File.ReadAllText(Cache));
        Assert.Equal("hello", AppConfig.Text("discordDetails"));
        Assert.True(AppConfig.Flag("bagOpen"));
        Assert.Equal(new[] { "a", "b" }, AppConfig.Lines("rules", null!));
        Assert.Equal(3, AppConfig.PlayQuota("Rex"));
    }

    [Fact]
    public async Task Same_answer_again_is_not_reapplied()
    {
        var json = Config();
        using var srv = new TestServer(_ => (200, json));
        await AppConfig.Refresh(srv.Url);
        // With the cache deleted, a second identical answer shows whether Refresh rewrites it: the
        // asserts expect no event and no file, even though the server was hit twice.
        File.Delete(Cache);
        Assert.Equal(0, await CountChanged(() => AppConfig.Refresh(srv.Url)));
        Assert.Equal(2, srv.Hits.Length);
        Assert.False(File.Exists(Cache));
    }

    [Theory]
    [InlineData(200, "{\"discordDetails\":")]          // malformed JSON
    [InlineData(503, "{\"discordDetails\":\"down\"}")] // error status
    public async Task Bad_answer_keeps_the_config_in_force(int status, string body)
    {
        var good = Config(""","discordDetails":"good" """);
        using var srv = new TestServer(_ => (200, good));
        await AppConfig.Refresh(srv.Url);
        // The live server switches to the bad answer; the config, the event count and the cache
        // must all stay as the good fetch left them.
        srv.Answer = _ => (status, body);
        Assert.Equal(0, await CountChanged(() => AppConfig.Refresh(srv.Url)));
        Assert.Equal("good", AppConfig.Text("discordDetails"));
        Assert.Equal(good, File.ReadAllText(Cache));
        srv.Answer = _ => (200, good);           // still the config in force: nothing to reapply
        Assert.Equal(0, await CountChanged(() => AppConfig.Refresh(srv.Url)));
    }

    [Fact]
    public async Task Getters_keep_only_well_formed_entries()
    {
        using var srv = new TestServer(_ => (200, Config("""
            ,"flagText":"true","flagOne":1,"nested":{"x":"y"},
            "texts":{"mixed":["a",1,null,"b"],"numbers":[1,2],"pairs":[["l","v","extra"],["short"],"text",[1,"v"]]},
            "playQuota":{"Rex":"3","Stego":2.5},
            "adminMenu":{"player":[{"label":"Heal","path":"act","query":"do=heal"},{"path":"no-label"},5],"spot":[{"path":"x"}]},
            "kills":[{"id":"k1","name":"K","border":["#111111","#222222"]},{"id":"k2","border":["#111111"]},{"border":["#1","#2"]}],
            "frames":[{"id":"f1","stops":["#123456"]},{"id":"f2","stops":[]}]
            """)));
        await AppConfig.Refresh(srv.Url);

        Assert.False(AppConfig.Flag("flagText"));        // only JSON true counts
        Assert.False(AppConfig.Flag("flagOne"));
        Assert.Null(AppConfig.Text("nested"));           // not a string
        Assert.Equal(new[] { "a", "b" }, AppConfig.Lines("mixed", null!));
        var fallback = new[] { "fallback" };
        Assert.Same(fallback, AppConfig.Lines("numbers", fallback));
        Assert.Same(fallback, AppConfig.Lines("missing", fallback));
        // Of the four entries only ["l","v","extra"] survives, as its first two strings;
        // ["short"], "text" and [1,"v"] are dropped.
        Assert.Equal(new[] { ("l", "v") }, AppConfig.Pairs("pairs", null));
        Assert.Null(AppConfig.PlayQuota("Rex"));         // a number only
        Assert.Null(AppConfig.PlayQuota("Stego"));       // a whole number only

        var heal = Assert.Single(AppConfig.AdminMenu("player")!);
        // Fields missing from the item are filled in: a fixed Thai text and two empty strings.
        // Items without a label and the bare 5 are skipped.
        Assert.Equal(new AppConfig.MenuItem("Heal", "act", "do=heal", "ส่งคำสั่งแล้ว", "", ""), heal);
        Assert.Null(AppConfig.AdminMenu("spot"));        // nothing usable: the caller keeps its own menu

        // Only k1 qualifies: k2 has one border colour and the third has no id. The colours
        // asserted below do not come from its border list.
        var kill = Assert.Single(KillStyles.All);        // as the program reads them
        Assert.Equal(("k1", "K", "#202020", "#303030", "#FFFFFF"), (kill.Id, kill.Name, kill.BgTop, kill.BgBottom, kill.Accent));

        // f2 is dropped because its stops list is empty.
        var frame = Assert.Single(AppConfig.Swatches("frames", Array.Empty<(string, string, string[])>())!);
        Assert.Equal(("f1", "f1"), (frame.Id, frame.Name)); // the name falls back to the id
    }
}
