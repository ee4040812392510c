/*
 * Holds a JSON configuration document fetched from the server's /api/app/config endpoint and
 * exposes typed lookups over it. The static constructor seeds root from the cached file. Refresh
 * replaces root and rewrites that file when the response text differs from the last one fetched,
 * then raises Changed so subscribers can re-read values. Every accessor walks root through Get and
 * returns null, an empty array or the caller's fallback when a value is missing or has the wrong
 * shape.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Media;

namespace SolriVan;

/// UI texts/flags fetched from server (tunable without a release). If the server is
/// unreachable we keep whatever was cached last time (<InstallDir>/app-config.json); with nothing
/// cached, callers pass their own literal fallbacks, so UI is never blank.
internal static class AppConfig
{
    /// <summary>
    /// Raised only after a successful fetch whose text differs from the previous one; loading the
    /// cache at startup does not raise it.
    /// </summary>
    public static event Action? Changed;
    /// <summary>
    /// Cloned root of the current document, or null when nothing was cached or fetched; Clone lets
    /// it outlive the disposed JsonDocument.
    /// </summary>
    private static JsonElement? root;
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Raw text of the last applied response. It starts empty, so the first successful fetch is
    /// always applied and raises Changed, even when it matches the cached file.
    /// </summary>
    private static string last = "";
    private static string CachePath => Path.Combine(Installer.InstallDir, "app-config.json");

    static AppConfig()
    {
        // An unreadable or malformed cache leaves root null, so every accessor returns its
        // fallback until a fetch succeeds.
        try { if (File.Exists(CachePath)) { using var doc = JsonDocument.Parse(File.ReadAllText(CachePath)); root = doc.RootElement.Clone(); } }
        catch { root = null; }
    }

    public static async Task Refresh(string server)
    {
        try
        {
            // A trailing slash on server is trimmed so the path joins with exactly one slash. The
            // request gives up after the client's 8 second timeout and lands in the outer catch.
            var json = await http.GetStringAsync(server.TrimEnd('/') + "/api/app/config");
            if (json == last) return;                     // unchanged → no repaint
            // Parsing happens before last and root are assigned, so invalid JSON throws into the
            // outer catch and leaves the previous configuration in place.
            using var doc = JsonDocument.Parse(json);
            last = json;
            root = doc.RootElement.Clone();
            // A failed cache write is ignored; the new values still apply in memory and Changed is
            // still raised.
            try { Directory.CreateDirectory(Installer.InstallDir); File.WriteAllText(CachePath, json); } catch { }
            Changed?.Invoke();
        }
        catch { /* offline: keep cache */ }
    }

    /// <summary>
    /// Follows path one property at a time from root. A null root, a non-object step or a missing
    /// key yields null, and an empty path returns root itself.
    /// </summary>
    private static JsonElement? Get(params string[] path)
    {
        JsonElement? e = root;
        foreach (var k in path)
        {
            if (e is not { ValueKind: JsonValueKind.Object }) return null;
            if (!e.Value.TryGetProperty(k, out var v)) return null;
            e = v;
        }
        return e;
    }

    /// <summary>
    /// A value that is present but not a string counts as missing and produces def.
    /// </summary>
    private static string Str(JsonElement e, string key, string def = "")
        => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? def : def;
    private static string[] Strs(JsonElement e, string key)
        => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").ToArray() : Array.Empty<string>();

    /// One text string (null when missing → caller falls back to its literal).
    public static string? Text(string key) => Get(key) is { ValueKind: JsonValueKind.String } e ? e.GetString() : null;
    /// <summary>
    /// Only a JSON true counts; false, a missing key or a string such as "true" all give false.
    /// Like Text, this reads a top-level key, not one under texts.
    /// </summary>
    public static bool Flag(string key) => Get(key) is { } e && e.ValueKind == JsonValueKind.True;
    public static string[]? Lines(string key, string[] fallback)
    {
        // Non-string items are dropped, and an array with no strings left falls back as if the key
        // were missing.
        if (Get("texts", key) is not { ValueKind: JsonValueKind.Array } a) return fallback;
        var v = a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").ToArray();
        return v.Length == 0 ? fallback : v;
    }
    /// texts.<key> = [[label,value],…]
    public static (string Label, string Value)[]? Pairs(string key, (string, string)[]? fallback)
    {
        // Inner arrays with fewer than two items, or whose first two are not strings, are skipped,
        // and items past the second are ignored.
        if (Get("texts", key) is not { ValueKind: JsonValueKind.Array } a) return fallback;
        var v = a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Array && x.GetArrayLength() >= 2
                     && x[0].ValueKind == JsonValueKind.String && x[1].ValueKind == JsonValueKind.String)
                 .Select(x => (x[0].GetString() ?? "", x[1].GetString() ?? "")).ToArray();
        return v.Length == 0 ? fallback : v;
    }

    public static (string Id, string Name, string[] Stops)[]? Swatches(string key,
        (string, string, string[])[] fallback)
    {
        // Entries need a non-empty id and at least one string in stops; name defaults to the id
        // when absent.
        if (Get(key) is not { ValueKind: JsonValueKind.Array } a) return fallback;
        var v = a.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.Object && Str(x, "id").Length > 0 && Strs(x, "stops").Length > 0)
            .Select(x => (Str(x, "id"), Str(x, "name", Str(x, "id")), Strs(x, "stops"))).ToArray();
        return v.Length == 0 ? fallback : v;
    }
    public static KillStyle[]? Kills(KillStyle[] fallback)
    {
        if (Get("kills") is not { ValueKind: JsonValueKind.Array } a) return fallback;
        // A style needs a non-empty id and at least two border strings; missing background and
        // accent colors take the literal defaults below.
        var v = a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object && Str(x, "id").Length > 0 && Strs(x, "border").Length > 1)
            .Select(x => new KillStyle(Str(x, "id"), Str(x, "name"), Strs(x, "border"), Str(x, "bgTop", "#202020"),
                Str(x, "bgBottom", "#303030"), Str(x, "accent", "#FFFFFF"), Str(x, "glyph"))).ToArray();
        return v.Length == 0 ? fallback : v;
    }
    public static (string Id, string Glyph, Color Color)[] AiStyles()
    {
        // Each entry is an array of id, glyph and color. Unlike the other lists, a missing key
        // gives an empty array rather than a caller fallback.
        if (Get("aiStyles") is not { ValueKind: JsonValueKind.Array } a) return Array.Empty<(string, string, Color)>();
        var list = new List<(string, string, Color)>();
        foreach (var x in a.EnumerateArray())
        {
            try
            {
                // An entry whose first items are not strings, or whose color ColorConverter cannot
                // parse, throws and is skipped by the catch; a JSON null glyph or color takes the
                // literal default.
                if (x.ValueKind != JsonValueKind.Array || x.GetArrayLength() < 3) continue;
                list.Add((x[0].GetString() ?? "", x[1].GetString() ?? "●", (Color)ColorConverter.ConvertFromString(x[2].GetString() ?? "#FFB7C9")));
            }
            catch { }
        }
        // Entries with an empty id, including one that was JSON null, are dropped after
        // conversion.
        return list.Where(e => e.Item1 != "").ToArray();
    }
    /// playQuota.<species> → integer override, null when missing.
    public static int? PlayQuota(string species)
        => Get("playQuota", species) is { ValueKind: JsonValueKind.Number } e && e.TryGetInt32(out var n) ? n : null;

    /// adminMenu.<which> → [{label,path,query,ok,confirm,special}].
    public static MenuItem[]? AdminMenu(string which)
    {
        // Returns null rather than a fallback, both when the array is missing and when no item has
        // a non-empty label; ok defaults to the literal below when absent.
        if (Get("adminMenu", which) is not { ValueKind: JsonValueKind.Array } a) return null;
        var v = a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object && Str(x, "label").Length > 0)
            .Select(x => new MenuItem(Str(x, "label"), Str(x, "path"), Str(x, "query"), Str(x, "ok", "ส่งคำสั่งแล้ว"),
                Str(x, "confirm"), Str(x, "special"))).ToArray();
        return v.Length == 0 ? null : v;
    }
    public sealed record MenuItem(string Label, string Path, string Query, string Ok, string Confirm = "", string Special = "");
}
