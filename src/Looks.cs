/*
 * Reads a player's cosmetic look from JSON and supplies kill styles, frame ornaments and name
 * colours, each merging its built-in set through AppConfig. Brushes are built from hex colour
 * stops: one stop gives a solid colour and more give a gradient. Static brushes are frozen and
 * cached under kind plus id. Spinning frame brushes are kept in a second, unfrozen cache. Both
 * caches are emptied whenever AppConfig raises Changed, so edited swatches take effect on the next
 * lookup.
 */
using System.Windows;
using System.Windows.Media;

namespace SolriVan;

public sealed record Look(string Frame, string Color, bool Sup, string Kill = "")
{
    // Reads the shared look object straight off a player JSON node
    public static Look? Parse(System.Text.Json.JsonElement parent)
    {
        // Returns null unless "look" is a JSON object; missing frame, colour or kill become empty
        // strings, and a missing sup becomes false.
        if (!parent.TryGetProperty("look", out var l) || l.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        return new Look(
            l.TryGetProperty("frame", out var f) ? f.GetString() ?? "" : "",
            l.TryGetProperty("color", out var c) ? c.GetString() ?? "" : "",
            l.TryGetProperty("sup", out var s) && s.GetBoolean(),
            l.TryGetProperty("kill", out var k) ? k.GetString() ?? "" : "");
    }
}

public sealed record KillStyle(string Id, string Name, string[] Border, string BgTop, string BgBottom, string Accent, string Glyph);

/// Kill effects; Look.Kill holds one of these ids.
public static class KillStyles
{
    /// <summary>
    /// Defaults handed to AppConfig.Kills, which produces the list that All exposes.
    /// </summary>
    static readonly KillStyle[] BuiltIn =
    {
        new("claw",   "รอยกรงเล็บ",  new[] { "#FF6B6B", "#C81E1E", "#FF9A9A", "#7A0A0A" }, "#2A0A0A", "#4A0D0D", "#FF8080", ""),
        new("blaze",  "ไฟลุก",       new[] { "#FFE35C", "#FF8A1F", "#FF3B2F", "#FFB347" }, "#3A1200", "#7A2400", "#FFC24D", "🔥"),
        new("skull",  "กะโหลก",      new[] { "#F2EEE3", "#8C8C8C", "#F2EEE3", "#4A4A4A" }, "#101010", "#2B2B2B", "#E8E2D0", "💀"),
        new("blood",  "เลือดสาด",    new[] { "#FF1F3D", "#8A0018", "#FF4D63", "#5C0010" }, "#1A0006", "#3D000E", "#FF5A70", "🩸"),
        new("storm",  "ฟ้าผ่า",      new[] { "#E0FBFF", "#4FACFE", "#A06BFF", "#7FD8FF" }, "#0B1030", "#1E1550", "#8FD3FF", "⚡"),
        new("fossil", "ฟอสซิล",      new[] { "#F3D58A", "#B07A2A", "#F7E2A8", "#6B4A1E" }, "#2B2014", "#4A3720", "#F3D58A", "🦴"),
    };
    /// <summary>
    /// Evaluated on each access, with no caching here.
    /// </summary>
    public static KillStyle[] All => AppConfig.Kills(BuiltIn);
    /// <summary>
    /// Null or empty ids give null; otherwise the first style whose Id matches wins.
    /// </summary>
    public static KillStyle? Get(string? id) => string.IsNullOrEmpty(id) ? null : All.FirstOrDefault(s => s.Id == id);
    /// <summary>
    /// Turns a colour string such as "#RRGGBB" into a WPF Color through ColorConverter.
    /// </summary>
    public static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);
}

/// Corner ornaments + name colours a player can choose for themselves.
public static class Looks
{
    static readonly (string Id, string Name, string[] Stops)[] BuiltInFrames = {
        ("gold",    "ทอง",         new[] { "#FFE08A", "#E0A526", "#FFF4C2", "#B9781A" }),
        ("silver",  "เงิน",        new[] { "#F4F7FB", "#AEB8C8", "#FFFFFF", "#7E8A9C" }),
        ("rose",    "ชมพูกุหลาบ",  new[] { "#FFC2DA", "#FF5FA3", "#FFE3EF", "#D63C7E" }),
        ("fire",    "ไฟ",        new[] { "#FFE35C", "#FF8A1F", "#FF3B2F", "#B3121F" }),
        ("leaf",    "ใบไม้",       new[] { "#C8F59A", "#4CBF5A", "#1F8A4C", "#9BE07A" }),
        ("crystal", "คริสตัล",    new[] { "#E0FBFF", "#7FD8FF", "#B9A6FF", "#FFFFFF" }),
        ("rainbow", "รุ้ง", new[] { "#FF5F6D", "#FFC371", "#F9F871", "#5BE7A9", "#4FACFE", "#A06BFF" }),
    };
    static readonly (string Id, string Name, string[] Stops)[] BuiltInNameColors = {
        ("gold",    "ทอง",         new[] { "#FFD25A" }),
        ("rose",    "ชมพู",        new[] { "#FF8DBB" }),
        ("aqua",    "ฟ้าน้ำทะเล",  new[] { "#5FE0FF" }),
        ("violet",  "ม่วง",        new[] { "#C3A2FF" }),
        ("lime",    "เขียวมะนาว",  new[] { "#A6F06B" }),
        ("rainbow", "รุ้ง", new[] { "#FF7A85", "#FFC371", "#F9F871", "#5BE7A9", "#7CC4FF", "#C3A2FF" }),
    };
    public static (string Id, string Name, string[] Stops)[] Frames => AppConfig.Swatches("frames", BuiltInFrames);
    public static (string Id, string Name, string[] Stops)[] NameColors => AppConfig.Swatches("nameColors", BuiltInNameColors);

    /// <summary>
    /// Keyed by kind plus id, so frame "gold" is stored as "framegold" and name colour "gold" as
    /// "colorgold".
    /// </summary>
    static readonly Dictionary<string, Brush> cache = new();
    // Rotating frame brushes, kept unfrozen and apart from the frozen cache
    static readonly Dictionary<string, Brush> turning = new();

    static Looks()
    {
        // Clearing both caches when the configuration changes forces brushes to be rebuilt from
        // the new swatch lists.
        AppConfig.Changed += () => { cache.Clear(); turning.Clear(); };
    }

    static Brush Make(string[] stops, bool diagonal)
    {
        // A single stop produces a plain solid brush, which is why every name colour except
        // rainbow comes out solid.
        if (stops.Length == 1) return new SolidColorBrush(KillStyles.C(stops[0]));
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = diagonal ? new Point(1, 1) : new Point(1, 0) };
        // Stops are spread evenly from 0 to 1: four stops sit at offsets 0, 1/3, 2/3 and 1.
        for (int i = 0; i < stops.Length; i++) b.GradientStops.Add(new GradientStop(KillStyles.C(stops[i]), (double)i / (stops.Length - 1)));
        return b;
    }
    static Brush? Get(string kind, string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        if (cache.TryGetValue(kind + id, out var b)) return b;
        var list = kind == "frame" ? Frames : NameColors;
        var def = list.FirstOrDefault(f => f.Id == id);
        // An unknown id yields the default tuple, whose Stops is null.
        if (def.Stops is null) return null;   // unknown id
        b = Make(def.Stops, diagonal: kind == "frame");
        // A frozen brush can no longer change, which lets one shared instance sit in the cache.
        b.Freeze();
        return cache[kind + id] = b;
    }
    public static Brush? Frame(string? id) => Get("frame", id);

    // A separate unfrozen diagonal gradient, spun about its centre while client-area animation is on.
    public static Brush? FrameTurning(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        if (turning.TryGetValue(id, out var b)) return b;
        // Configured frames are searched first, with the built-in set as a fallback for ids that
        // the configuration lacks.
        var def = Frames.Concat(BuiltInFrames).FirstOrDefault(f => f.Id == id);
        // A frame with fewer than two stops has nothing to rotate, so it falls back to the cached
        // static brush.
        if (def.Stops is null || def.Stops.Length < 2) return Frame(id);
        var br = (LinearGradientBrush)Make(def.Stops, diagonal: true);
        if (SystemParameters.ClientAreaAnimation)
        {
            // The centre (0.5, 0.5) is in relative units, so the gradient spins about the middle
            // of whatever it paints.
            var rt = new RotateTransform(0, 0.5, 0.5);
            br.RelativeTransform = rt;
            // One full turn every FrameFx.Spin(id) seconds, repeated forever.
            FxGate.Run(null, rt, RotateTransform.AngleProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(FrameFx.Spin(id))) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        }
        // Cached unfrozen because the running animation keeps changing its transform.
        return turning[id] = br;
    }
    public static Brush? Name(string? id) => Get("color", id);
}
