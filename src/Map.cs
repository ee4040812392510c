/*
 * Builds a static set of map layers from embedded JSON resources and answers point-in-zone queries
 * over them. Load runs once. It reads a calibration file into the bounds used by ToImg, then
 * appends layers to the shared Layers list: zone layers with polygons, point layers filled through
 * AddPoints, and one layer that only sets a flag. ZoneIdsAt and ZonesAt scan only layers flagged
 * IsZone and test each polygon with Inside, so they return nothing before Load. IsOn combines a
 * layer's DefaultOn with per-key overrides from settings.
 */
using System.Reflection;
using System.Text.Json;
using Point = System.Windows.Point;

namespace SolriVan;

/// <summary>
/// One toggleable map layer: zone layers fill Zones with named polygons, and other layers fill
/// Points. Key is what IsOn looks up and what zone ids start with.
/// </summary>
public sealed class MapLayer
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public required string Group { get; init; }
    public required string Glyph { get; init; }
    public required System.Windows.Media.Color Color { get; init; }
    public bool DefaultOn { get; init; }
    public bool IsZone { get; init; }
    public bool IsLabel { get; init; }
    public bool IsLive { get; init; }
    public bool IsNear { get; init; }
    public string? Note { get; init; }
    public List<MapPoint> Points { get; } = new();
    /// <summary>
    /// Holds one entry per polygon, so an item with several polygons appears several times under
    /// the same name.
    /// </summary>
    public List<(string Zone, Point[] Poly)> Zones { get; } = new();
}
public sealed record MapPoint(string Name, Point World, string Glyph, System.Windows.Media.Color Color);

public static class MapData
{
    /// <summary>
    /// Filled by Load from the calibration resource; until then every value is zero, and ToImg
    /// divides by a zero range, giving NaN or infinity. Example: LongMin 0, LongMax 100, ImgW 1000
    /// maps lng 25 to x 250.
    /// </summary>
    public static double LatMin, LatMax, LongMin, LongMax, ImgW, ImgH;
    // worldPoint→image pixel (ตำแหน่งในโลก; lat+ = เหนือ/เข้าใน, long+ = ตะวันออก/ออกจาก)
    public static Point ToImg(double lat, double lng) => new(
        (lng - LongMin) / (LongMax - LongMin) * ImgW,
        (lat - LatMin) / (LatMax - LatMin) * ImgH);

    public static readonly List<MapLayer> Layers = new();
    /// <summary>
    /// Every Group value assigned in Load is one of these five strings.
    /// </summary>
    public static readonly string[] Groups = { "โซน", "สัตว์ (อาหารเนื้อ)", "พืชและผลไม้", "น้ำและจุดพัก", "อื่น ๆ" };
    static bool loaded;

    public static void Load()
    {
        // Repeat calls return at once, so layers are never appended twice.
        if (loaded) return; loaded = true;
        var asm = Assembly.GetExecutingAssembly();
        JsonElement Res(string name)
        {
            using var s = asm.GetManifestResourceStream(name)!;
            // Clone keeps the element usable independently of the parsed document.
            return JsonDocument.Parse(s).RootElement.Clone();
        }
        var cal = Res("SolriVan.Assets.calibration.json");
        LatMin = cal.GetProperty("v_min").GetDouble(); LatMax = cal.GetProperty("v_max").GetDouble();
        LongMin = cal.GetProperty("u_min").GetDouble(); LongMax = cal.GetProperty("u_max").GetDouble();
        ImgW = cal.GetProperty("image_width").GetDouble(); ImgH = cal.GetProperty("image_height").GetDouble();

        // โซน: หลายรูปหลายเหลี่ยม (polygons[] หรือ polygon)
        foreach (var (file, key, name, col, on) in new[] {
            ("migrations","migration","โซนอพยพ (Migration)",System.Windows.Media.Color.FromRgb(255,200,61),true),
            ("sanctuaries","sanctuary","Sanctuary",System.Windows.Media.Color.FromRgb(61,214,140),true),
            ("patrol_zones","patrol","Patrol",System.Windows.Media.Color.FromRgb(255,107,139),false) })
        {
            var z = new MapLayer { Key = key, Name = name, Group = "โซน", Glyph = "", Color = col, DefaultOn = on, IsZone = true };
            var zr = Res($"zones.{file}.json");
            foreach (var it in zr.GetProperty("items").EnumerateArray())
            {
                // An item may carry a polygons array, a single polygon, or neither; with neither
                // it adds no zone. Each vertex is read as a two-number array.
                var polys = it.TryGetProperty("polygons", out var pp) ? pp.EnumerateArray().ToList()
                          : it.TryGetProperty("polygon", out var pp1) ? new List<JsonElement> { pp1 }
                          : new List<JsonElement>();
                foreach (var poly in polys)
                    z.Zones.Add((it.GetProperty("name").GetString() ?? "",
                        poly.EnumerateArray().Select(pt => new Point(pt[0].GetDouble(), pt[1].GetDouble())).ToArray()));
            }
            Layers.Add(z);
        }
        // ชื่อแหล่งน้ำ
        var water = new MapLayer { Key="water", Name="ชื่อแหล่งน้ำ", Group="น้ำและจุดพัก", Glyph="💧", Color=System.Windows.Media.Color.FromRgb(84,160,255), DefaultOn=true, IsLabel=true };
        // A null category keeps every item that has a position.
        AddPoints(water, Res("zones.water.json"), null);
        Layers.Add(water);
        // บ่อโคลน — ตำแหน่งจริง
        var mud = new MapLayer { Key="mud", Name="บ่อโคลน", Group="น้ำและจุดพัก", Glyph="●", Color=System.Windows.Media.Color.FromRgb(176,122,79), DefaultOn=true };
        // Landmark points are x/y objects rather than position arrays, and all of them share one
        // label.
        foreach (var m in Res("SolriVan.Assets.landmarks.json").GetProperty("points").EnumerateArray())
            mud.Points.Add(new("บ่อโคลน", new Point(m.GetProperty("x").GetDouble(), m.GetProperty("y").GetDouble()), mud.Glyph, mud.Color));
        Layers.Add(mud);
        // เกลือ
        var salt = new MapLayer { Key="salt", Name="Salt lick (เกลือ)", Group="น้ำและจุดพัก", Glyph="◇", Color=System.Windows.Media.Color.FromRgb(199,206,234), DefaultOn=true };
        AddPoints(salt, Res("zones.salt_licks.json"), null);
        Layers.Add(salt);

        // สัตว์ที่อยู่จริงตอนนี้ (สด) — ติ๊กเดียว
        Layers.Add(new MapLayer { Key="ai.live", Name="สัตว์ที่อยู่จริงตอนนี้ (สด · 500 ม.)", Group="สัตว์ (อาหารเนื้อ)", Glyph="📡", Color=System.Windows.Media.Color.FromRgb(255,128,151), DefaultOn=true, IsLive=true });

        // พืชและผลไม้รอบ 500 ม. แบ่งรายพืช
        var food = Res("zones.food.json");
        var near = new MapLayer { Key = "food.near", Name = "พืชและผลไม้ (500 ม.)", Group = "พืชและผลไม้", Glyph = "🍎", Color = System.Windows.Media.Color.FromRgb(255,158,170), DefaultOn = true, IsNear = true };
        // Each crop name is used as a category filter on the same food document. One layer
        // therefore collects every listed crop, and each point is labelled "group · crop".
        foreach (var (names, label) in new (string[] Names, string Label)[] {
            (new[]{"Banana","Coconut","Jackfruit","Mango","Melon","Orange","Red Currant","Papaya","Pumpkin","Cashew"},"ผลไม้"),
            (new[]{"Azure Apol","Crimson Apol","Violet Apol"},"Apol"),
            (new[]{"Potato","Radish","Potato Vine","Sunchoke"},"หัวมัน / ผัก"),
            (new[]{"Ash","Fireweed","Marigold","Sumac","Trillium","Agave","Fiddlehead"},"ใบไม้ / ดอกไม้"),
            (new[]{"Chanterelle","Russula"},"เห็ด"),
            (new[]{"Clam Rock"},"หอย") }) foreach (var nm in names)
            AddPoints(near, food, nm, label + " · " + nm);
        Layers.Add(near);

        var gast = new MapLayer { Key="gastrolith", Name="Gastrolith (หินกระเพาะ)", Group="อื่น ๆ", Glyph="◆", Color=System.Windows.Media.Color.FromRgb(184,184,200) };
        AddPoints(gast, Res("zones.gastrolith.json"), null);
        Layers.Add(gast);
        // updraft: แสดงจุดถ้า JSON มีตำแหน่ง
        var up = new MapLayer { Key="updraft", Name="Updraft (ลมร่อน)", Group="อื่น ๆ", Glyph="↑", Color=System.Windows.Media.Color.FromRgb(137,207,240) };
        AddPoints(up, Res("zones.updrafts.json"), null);
        Layers.Add(up);
        // ชื่อสถานที่ landmark/cave/city ของเกม (มีพิกัด)
        var places = new MapLayer { Key="places", Name="ชื่อสถานที่", Group="อื่น ๆ", Glyph="📍", Color=System.Windows.Media.Color.FromRgb(71,85,105), DefaultOn=true, IsLabel=true };
        AddPoints(places, Res("zones.locations.json"), null);
        Layers.Add(places);
    }
    /// <summary>
    /// Skips items without a position, and when category is given, items whose category is missing
    /// or different. When label, glyph or color are given, they replace the item name or the layer
    /// defaults; a null name becomes an empty string.
    /// </summary>
    static void AddPoints(MapLayer layer, JsonElement root, string? category = null, string? label = null, string? glyph = null, System.Windows.Media.Color? color = null)
    {
        foreach (var it in root.GetProperty("items").EnumerateArray())
        {
            if (category != null && (!it.TryGetProperty("category", out var c) || c.GetString() != category)) continue;
            if (!it.TryGetProperty("position", out var pos)) continue;
            layer.Points.Add(new(label ?? (it.GetProperty("name").GetString() ?? ""),
                new Point(pos[0].GetDouble(), pos[1].GetDouble()), glyph ?? layer.Glyph, color ?? layer.Color));
        }
    }

    /// <summary>
    /// A settings entry for the layer's Key wins, whether true or false; otherwise DefaultOn
    /// applies.
    /// </summary>
    public static bool IsOn(Settings cfg, MapLayer l) => cfg.Layers.TryGetValue(l.Key, out var on) ? on : l.DefaultOn;

    // --- ตำแหน่งในโลก: "อยู่ในโซนไหน" ---
    static bool Inside(Point[] poly, double x, double y)   // ray casting
    {
        bool inside = false;
        // Flips inside at each edge that straddles y and crosses to the right of x; an odd count
        // means inside. Example: for square (0,0),(2,0),(2,2),(0,2) and point (1,1), only the
        // edges at x=0 and x=2 straddle y=1, and only 2 lies right of 1, so the result is true.
        // The straddle test keeps horizontal edges out of the division.
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            if ((poly[i].Y > y) != (poly[j].Y > y) &&
                x < (poly[j].X - poly[i].X) * (y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
        return inside;
    }
    /// <summary>
    /// Each id is the layer key plus the polygon's index in that layer's Zones, such as
    /// "sanctuary:3". Separate polygons of one named zone therefore get separate ids.
    /// </summary>
    public static IEnumerable<string> ZoneIdsAt(double lat, double lng)
        => Layers.Where(l => l.IsZone).SelectMany(l => l.Zones.Select((z, i) => (l, z, i)))
           .Where(t => Inside(t.z.Poly, lat, lng)).Select(t => $"{t.l.Key}:{t.i}");
    // จุดกลาง polygon (world units)
    public static Point Centre(Point[] poly) => new(poly.Average(p => p.X), poly.Average(p => p.Y));
    // โซนที่อยู่ ณ ตำแหน่ง (sanctuary ก่อน แล้ว migration แล้วค่อย patrol); ไม่อยู่ในโซน = ว่าง
    public static List<(MapLayer Cat, string Zone)> ZonesAt(double lat, double lng)
    {
        // Distinct merges several polygons with the same layer and zone name into one entry.
        // OrderBy is stable, so zones of equal rank keep layer order, and any key other than
        // sanctuary or migration ranks last.
        return Layers.Where(l => l.IsZone)
            .SelectMany(l => l.Zones.Where(z => Inside(z.Poly, lat, lng)).Select(z => (Cat: l, z.Zone)))
            .Distinct().OrderBy(z => z.Cat.Key == "sanctuary" ? 0 : (z.Cat.Key == "migration" ? 1 : 2)).ToList();
    }
}
