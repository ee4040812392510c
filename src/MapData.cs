/*
 * Builds a static set of map layers from embedded JSON resources and answers map queries against
 * them. Load must run first: it reads the calibration bounds used by ToImg, then fills Layers with
 * three zone layers followed by water, mud, salt lick, live animal, food and place layers.
 * SetLiveFood later swaps the food layer's points and keeps the loaded set as a fallback, while
 * IsOn decides visibility from saved settings. ZoneIdsAt and ZonesAt test a point against every
 * zone polygon with the ray-casting helper Inside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolriVan;

/// <summary>
/// Minor is set only for place names missing from the Places table; every other construction in
/// this class leaves it false.
/// </summary>
public sealed record MapPoint(string Name, Point World, string Glyph, Color Color, bool Minor = false);

/// <summary>Layered map overlay — zones, landmarks and food, all read from
/// embedded JSON resources. Coordinates are world coords; the mapping onto the
/// mini-map picture comes from the calibration resource.</summary>
public static class MapData
{
    /// <summary>
    /// Empty until Load runs; SetLiveFood looks up the food layer here by key, so calling it before
    /// Load makes First throw.
    /// </summary>
    public static readonly List<MapLayer> Layers = new();

    // menu groups: zones, animals, plants and fruit, water and rest spots, other
    public static readonly string[] Groups = { "โซน", "สัตว์ (อาหารเนื้อ)",
                                               "พืชและผลไม้", "น้ำและจุดพัก", "อื่น ๆ" };

    // display names for known location names; any other name is shown as a
    // minor point unless its prefix is filtered out
    static readonly System.Collections.Generic.Dictionary<string, string> Places = new()
    {
        ["NE Cape"] = "NE Cape", ["Northern Jungle"] = "Northern Jungle", ["Port"] = "Port",
        ["Water Access"] = "Water Access", ["Highland"] = "Highland", ["East Coast"] = "East Coast",
        ["Central Jungle"] = "Central Jungle", ["West Rail"] = "West Rail", ["Delta"] = "Delta",
        ["Central Dome (Hexagon)"] = "Central Dome", ["South Plains"] = "South Plains",
        ["Swamps"] = "Swamps", ["The Pit"] = "The Pit", ["Lagoon"] = "Lagoon",
    };

    // Calibration — bounds and picture size read from the calibration resource.
    static bool loaded = false;

    /// <summary>
    /// All zero until Load reads the calibration, so ToImg called before Load divides by zero and
    /// yields NaN coordinates.
    /// </summary>
    public static double LatMin, LatMax, LongMin, LongMax, ImgW, ImgH;

    public static BitmapImage Picture                       // the mini-map photo
    {
        get
        {
            // Built once and cached; OnLoad reads the whole file during EndInit, and Freeze makes
            // the bitmap read-only so it can be used off the UI thread.
            if (picture != null) return picture;
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri("pack://application:,,,/Assets/minimap.jpg");
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit(); bi.Freeze();
            return picture = bi;
        }
    }
    static BitmapImage? picture;

    /// <summary>
    /// Linear map from the calibration box to pixels, with longitude driving X and latitude driving
    /// Y. With LongMin 0, LongMax 1000 and ImgW 2000, a longitude of 250 gives 250 / 1000 * 2000 =
    /// 500 px.
    /// </summary>
    public static Point ToImg(double lat, double lng) =>
        new((lng - LongMin) / (LongMax - LongMin) * ImgW,      // → picture px
            (lat - LatMin) / (LatMax - LatMin) * ImgH);

    // Food: live points replace the loaded ones; null falls back to the loaded set.
    static System.Collections.Generic.List<MapPoint>? fixedFood;
    public static void SetLiveFood(System.Collections.Generic.List<MapPoint>? live)
    {
        var food = Layers.First(l => l.Key == "food.near");
        // The snapshot is taken on the first call only, so it holds the points Load put there;
        // later live lists never overwrite it.
        fixedFood ??= food.Points.ToList();                  // the stale sample, once
        food.Points.Clear();
        // A null argument restores that snapshot. A non-null list is copied into the layer's
        // existing list, so the layer object and its list stay the same.
        food.Points.AddRange(live ?? fixedFood);
    }

    // Loads calibration, zones and points from the embedded JSON resources, once.
    public static void Load()
    {
        if (loaded) return;
        // The flag is raised before any resource is read, so a repeat call returns at once even if
        // an earlier call threw partway.
        loaded = true;
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        JsonElement Res(string name)
        {
            using var s = asm.GetManifestResourceStream(name)!;
            // Clone gives an element that no longer depends on the JsonDocument, which is not
            // kept.
            return JsonDocument.Parse(s).RootElement.Clone();
        }

        var cal = Res("SolriVan.Assets.calibration.json");
        // The v bounds become latitude and the u bounds become longitude; ToImg relies on this
        // pairing.
        LatMin = cal.GetProperty("v_min").GetDouble();
        LatMax = cal.GetProperty("v_max").GetDouble();
        LongMin = cal.GetProperty("u_min").GetDouble();
        LongMax = cal.GetProperty("u_max").GetDouble();
        ImgW = cal.GetProperty("image_width").GetDouble();
        ImgH = cal.GetProperty("image_height").GetDouble();

        // zone bands — named polygons from each zone file.
        foreach (var (file, key, thai, col, def) in new[]
        {
            ("migrations", "migration", "โซนอพยพ (Migration)", Color.FromRgb(0xFF, 0xC8, 0x3D), true),
            ("sanctuaries", "sanctuary", "Sanctuary", Color.FromRgb(0x3D, 0xD6, 0x8C), true),
            ("patrol_zones", "patrol", "Patrol", Color.FromRgb(0xFF, 0x6B, 0x8B), true),
        })
        {
            // Group matches the first entry of Groups, so the menu files every zone layer under
            // that heading.
            var layer = new MapLayer
            {
                Key = key, Name = thai, Group = "โซน", Glyph = "", Color = col, DefaultOn = def,
                IsZone = true
            };
            var d = Res($"zones.{file}.json");
            foreach (var o in d.GetProperty("items").EnumerateArray())
            {
                // An item may carry a polygons array, a single polygon, or neither; an item with
                // neither adds nothing.
                var polys = o.TryGetProperty("polygons", out var ps) ? ps.EnumerateArray().ToList()
                          : o.TryGetProperty("polygon", out var pp) ? new List<JsonElement> { pp }
                          : new List<JsonElement>();
                // Each polygon becomes its own zone entry under the item's name, so an item with
                // three polygons adds three entries. Because of this, the indexes in ZoneIdsAt
                // count polygons, not items. Each vertex is a two-element array read as X then Y.
                foreach (var poly in polys)
                    layer.Zones.Add((o.GetProperty("name").GetString() ?? "",
                        poly.EnumerateArray().Select(pt => new Point(pt[0].GetDouble(),
                            pt[1].GetDouble())).ToArray()));
            }
            Layers.Add(layer);
        }

        var water = new MapLayer
        {                                    // names only
            Key = "water", Name = "ชื่อแหล่งน้ำ", Group = "น้ำและจุดพัก", Glyph = "💧",
            Color = Color.FromRgb(0x54, 0xA0, 0xFF), DefaultOn = true, IsLabel = true
        };
        // No category filter is passed, so every item with a position is added under its own name
        // with the layer's glyph and colour.
        AddPoints(water, Res("zones.water.json"), null, null,
            null, default(Color?));
        Layers.Add(water);

        var mud = new MapLayer            // points from the landmarks resource
        {
            Key = "mud", Name = "บ่อโคลน", Group = "น้ำและจุดพัก", Glyph = "●",
            Color = Color.FromRgb(0xB0, 0x7A, 0x4F), DefaultOn = true
        };
        var mj = Res("SolriVan.Assets.landmarks.json");
        // Each landmark is labelled with the layer's name instead of a name from the file, and its
        // coordinates come from x and y properties instead of a position array.
        foreach (var o in mj.GetProperty("points").EnumerateArray())
            mud.Points.Add(new MapPoint("บ่อโคลน", new Point(o.GetProperty("x").GetDouble(),
                o.GetProperty("y").GetDouble()), mud.Glyph, mud.Color, false));
        Layers.Add(mud);

        var salt = new MapLayer           // Salt Lick landmarks (zones.salt_licks.json)
        {
            Key = "salt", Name = "Salt lick (เกลือ)", Group = "น้ำและจุดพัก", Glyph = "◇",
            Color = Color.FromRgb(0xC7, 0xCE, 0xEA), DefaultOn = true
        };
        AddPoints(salt, Res("zones.salt_licks.json"), null, null,
            null, default(Color?));
        Layers.Add(salt);

        // animals seen live nearby — the layer starts empty
        var live = new MapLayer
        {
            Key = "ai.live", Name = "สัตว์ที่อยู่จริงตอนนี้ (สด · 500 ม.)", Group = "สัตว์ (อาหารเนื้อ)",
            Glyph = "📡", Color = Color.FromRgb(0xFF, 0x80, 0x97), DefaultOn = true, IsLive = true
        };
        // Added empty; nothing in this class adds points to it.
        Layers.Add(live);

        // foods — each named plant, labelled with its category.
        var food = new MapLayer
        {
            Key = "food.near", Name = "พืชและผลไม้ (500 ม.)", Group = "พืชและผลไม้",
            Glyph = "🍎", Color = Color.FromRgb(0xFF, 0x9E, 0xAA),
            DefaultOn = true, IsNear = true
        };
        var foodRoot = Res("zones.food.json");
        // The plant name serves as the category filter, so only items whose category equals that
        // name are added, each labelled category first; for Mango the label is "ผลไม้ · Mango".
        // The parsed root is scanned 27 times, once per name.
        foreach (var (names, cat) in new[]
        {
            (new[] { "Banana", "Coconut", "Jackfruit", "Mango", "Melon", "Orange",
                      "Red Currant", "Papaya", "Pumpkin", "Cashew" }, "ผลไม้"),
            (new[] { "Azure Apol", "Crimson Apol", "Violet Apol" }, "Apol"),
            (new[] { "Potato", "Radish", "Potato Vine", "Sunchoke" }, "หัวมัน / ผัก"),
            (new[] { "Ash", "Fireweed", "Marigold", "Sumac", "Trillium", "Agave",
                      "Fiddlehead" }, "ใบไม้ / ดอกไม้"),
            (new[] { "Chanterelle", "Russula" }, "เห็ด"),
            (new[] { "Clam Rock" }, "หอย"),
        })
            foreach (var n in names)
                AddPoints(food, foodRoot, n, $"{cat} · {n}",
                    null, default(Color?));
        Layers.Add(food);

        var places = new MapLayer
        {
            Key = "places", Name = "ชื่อสถานที่", Group = "อื่น ๆ", Glyph = "📍",
            Color = Color.FromRgb(0x47, 0x55, 0x69), DefaultOn = true, IsLabel = true
        };
        var loc = Res("zones.locations.json");
        foreach (var o in loc.GetProperty("items").EnumerateArray())
        {
            var name = o.GetProperty("name").GetString() ?? "";
            // Items without a position are skipped.
            if (!o.TryGetProperty("position", out var p)) continue;
            var at = new Point(p[0].GetDouble(), p[1].GetDouble());
            // Known names take their display name and count as major points. Unknown names that
            // start with one of the listed prefixes are dropped, and the rest are added as minor
            // points. An empty name matches no prefix, so it becomes a minor point with an empty
            // label.
            if (Places.TryGetValue(name, out var th))
                places.Points.Add(new MapPoint(th, at, places.Glyph, places.Color));
            else if (!new[] { "Site ", "Gate ", "Collapsed", "TN.", "Storage" }
                         .Any(name.StartsWith))
                places.Points.Add(new MapPoint(name, at, places.Glyph, places.Color, Minor: true));
        }
        // a landmark added by hand
        places.Points.Add(new MapPoint("Eastern Jungle",
            new Point(-157500, 403800), places.Glyph, places.Color));
        Layers.Add(places);
    }

    /// <summary>
    /// Adds one point for each entry in root's items array that has a position. When a category is
    /// given, entries whose category is missing or different are skipped. The label, glyph and
    /// color arguments override the entry's name, the layer's glyph and the layer's colour
    /// respectively.
    /// </summary>
    static void AddPoints(MapLayer layer, JsonElement root, string? category = null,
                          string? label = null, string? glyph = null, Color? color = null)
    {
        foreach (var o in root.GetProperty("items").EnumerateArray())
        {
            if (category != null && (!o.TryGetProperty("category", out var c)
                                     || c.GetString() != category)) continue;
            if (!o.TryGetProperty("position", out var p)) continue;
            layer.Points.Add(new MapPoint(
                label ?? o.GetProperty("name").GetString() ?? "",
                new Point(p[0].GetDouble(), p[1].GetDouble()),
                glyph ?? layer.Glyph, color ?? layer.Color));
        }
    }

    /// <summary>
    /// A saved entry for the layer key wins, whether it is true or false; with no entry, the
    /// layer's DefaultOn applies.
    /// </summary>
    public static bool IsOn(Settings cfg, MapLayer l) => cfg.Layers.TryGetValue(l.Key, out var on) ? on : l.DefaultOn;

    /// <summary>
    /// Callers pass latitude as x and longitude as y, so polygon X values are compared with
    /// latitude.
    /// </summary>
    static bool Inside(Point[] poly, double x, double y)     // ray casting
    {
        bool inside = false;
        // Counts the edges that a horizontal ray from the point crosses; an odd count means the
        // point is inside. j trails i, so the last vertex pairs with the first and closes the
        // ring. The straddle test runs first, so the division happens only when the edge's two Y
        // values differ and its denominator is never zero. An empty array skips the loop and
        // returns false.
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            if ((poly[i].Y > y) != (poly[j].Y > y)
                && x < (poly[j].X - poly[i].X) * (y - poly[i].Y)
                       / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        return inside;
    }

    // Ids (layer key and zone index) of the zones containing a point.
    public static IEnumerable<string> ZoneIdsAt(double lat, double lng) =>
        Layers.Where(l => l.IsZone)
              .SelectMany(l => l.Zones.Select((z, i) => (l, z, i)))
              .Where(t => Inside(t.z.Item2, lat, lng))
              .Select(t => $"{t.l.Key}:{t.i}");

    /// <summary>
    /// A plain mean of the vertices rather than an area centroid; an empty array makes Average
    /// throw.
    /// </summary>
    public static Point Centre(Point[] poly) => new(poly.Average(p => p.X),
                                                    poly.Average(p => p.Y));

    /// <summary>
    /// Tests every polygon of each zone layer. Distinct then merges pairs with the same layer and
    /// name, so a zone split over several polygons is listed once. The stable sort puts sanctuaries
    /// first, migrations second and all other layers after, keeping load order within each group.
    /// </summary>
    public static List<(MapLayer layer, string name)> ZonesAt(double lat, double lng) =>
        Layers.Where(l => l.IsZone)
              .SelectMany(l => l.Zones.Where(z => Inside(z.Item2, lat, lng))
                                  .Select(z => (l, z.Item1)))
              .Distinct().OrderBy(z => z.Item1.Key switch { "sanctuary" => 0, "migration" => 1, _ => 2 })
              .ToList();
}
