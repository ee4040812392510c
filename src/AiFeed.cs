/*
 * Polls a server for live animal and food positions and turns its compact JSON into map-ready
 * records. Poll styles each animal class, swaps the whole Animals list in one step and then raises
 * Updated, while PollFood hands its points straight back to the caller without storing them. Each
 * feed has its own busy flag, so a call that overlaps one still running on the same feed returns
 * at once. Settings are read through the delegate on every call, so key or server changes apply on
 * the next poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace SolriVan;

// Livemap AI feed:
//   GET server_base + "/api/ai?key=" + key, parsing compact {a:[{c,x,y}]}.
public sealed class AiFeed
{
    public sealed record Animal(string Cls, double Lat, double Lng, string Glyph, Color Color);

    public IReadOnlyList<Animal> Animals { get; private set; } = Array.Empty<Animal>();

    /// <summary>
    /// Keys are matched as case-insensitive substrings in array order and the first hit wins, so
    /// the lowercase "frog" still matches "Frog".
    /// </summary>
    static readonly (string, string, Color)[] Styles =
    {
        ("Deer", "🦌", Color.FromRgb(232,168,124)), ("Boar", "🐗", Color.FromRgb(201,139,107)),
        ("Goat", "🐐", Color.FromRgb(217,194,156)), ("Chicken", "🐔", Color.FromRgb(255,216,107)),
        ("Rabbit", "🐇", Color.FromRgb(245,184,200)), ("Fish", "🐟", Color.FromRgb(127,200,248)),
        ("Crab", "🦀", Color.FromRgb(255,138,122)), ("frog", "🐸", Color.FromRgb(155,224,138)),
        ("Turtle", "🐢", Color.FromRgb(111,208,176)), ("Compsognathus", "🦎", Color.FromRgb(255,176,92)),
        ("Gallimimus", "🦖", Color.FromRgb(192,154,240)), ("Dryosaurus", "🦕", Color.FromRgb(167,216,143)),
        ("Psittacosaurus", "🦕", Color.FromRgb(242,194,122)), ("Bird", "🐦", Color.FromRgb(181,216,245)),
        ("Deinosuchus", "🐊", Color.FromRgb(94,168,122)), ("Allosaurus", "🦖", Color.FromRgb(229,72,77)),
        ("Maiasaura", "🦕", Color.FromRgb(123,200,108)),
    };

    public static (string, Color) Style(string cls)
    {
        // Configured styles are checked before the built-in ones and so override them; for
        // example, a class "BP_Deer_C" contains "Deer" and gets the deer glyph unless a configured
        // key matches first.
        foreach (var (key, g, c) in AppConfig.AiStyles().Concat(Styles)) if (cls.Contains(key, StringComparison.OrdinalIgnoreCase)) return (g, c);
        // Fallback for any class that matches no key, including an empty one.
        return ("●", Color.FromRgb(255, 183, 201));
    }

    /// <summary>
    /// A request past three seconds throws, and the poll's catch treats that as a failed poll.
    /// </summary>
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(3) };
    readonly Func<Settings> cfg;
    bool busy;

    public event Action? Updated;

    public AiFeed(Func<Settings> cfg) => this.cfg = cfg;

    // /api/food?key= : live food points, drawn on the "food.near" layer.
    public async Task<(bool live, List<MapPoint>? pts)> PollFood()
    {
        var c = cfg();
        // A call while a food poll is running, or with a blank key, reports failure without any
        // request.
        if (foodBusy || string.IsNullOrWhiteSpace(c.Key)) return (false, null);
        foodBusy = true;
        try
        {
            var s = await http.GetStringAsync(c.Server.TrimEnd('/') + "/api/food?key=" + Uri.EscapeDataString(c.Key));
            var r = JsonDocument.Parse(s).RootElement;
            // Returning (true, null) means the server answered but has no live data, which callers
            // can tell apart from the (false, null) failure.
            if (!r.GetProperty("live").GetBoolean()) return (true, null);
            // First throws if the layer is absent, and that lands in the catch as a failure.
            var fl = MapData.Layers.First(l => l.Key == "food.near");
            var pts = new List<MapPoint>();
            foreach (var f in r.GetProperty("f").EnumerateArray())
            {
                var name = f[0].GetString() ?? "";
                // Each entry is an array of name, x and y, and y is passed before x, matching the
                // Lat/Lng order used for animals; unknown names fall back to the raw name.
                pts.Add(new MapPoint(FoodThai.GetValueOrDefault(name, name) + " (สด)", new(f[2].GetDouble(), f[1].GetDouble()), fl.Glyph, fl.Color, false));
            }
            return (true, pts);
        }
        catch { return (false, null); }
        finally { foodBusy = false; }
    }
    bool foodBusy;
    static readonly Dictionary<string, string> FoodThai = new() {
        ["Banana"]="กล้วย",["Coconut"]="มะพร้าว",["Jackfruit"]="ขนุน",["Mango"]="มะม่วง",["Melon"]="แตงโม",["HornedMelon"]="แตงหนาม",["Pumpkin"]="ฟักทอง",["Papaya"]="มะละกอ",["Cashew"]="มะม่วงหิมพานต์",["Brazilnuts"]="ถั่วบราซิล",["JuvMushroom"]="เห็ด (ตัวเล็ก)",["ChanterelleMushroom"]="เห็ด Chanterelle",["RussulaMushroom"]="เห็ด Russula",["Fireweed"]="Fireweed",["Marigold"]="ดาวเรือง",["Agave"]="Agave",["RadishFlower"]="หัวไชเท้า",["Potato"]="มันฝรั่ง"};

    public async Task Poll()
    {
        var c = cfg();
        if (busy || string.IsNullOrWhiteSpace(c.Key)) return;
        busy = true;
        try
        {
            var s = await http.GetStringAsync(c.Server.TrimEnd('/') + "/api/ai?key=" + Uri.EscapeDataString(c.Key));
            var root = JsonDocument.Parse(s).RootElement;
            var list = new List<Animal>();
            foreach (var a in root.GetProperty("a").EnumerateArray())
            {
                var cls = a.GetProperty("c").GetString() ?? "";
                var (glyph, col) = Style(cls);
                // Lat comes from "y" and Lng from "x".
                list.Add(new Animal(cls, a.GetProperty("y").GetDouble(), a.GetProperty("x").GetDouble(), glyph, col));
            }
            // The list is assigned only after every entry parses, so a bad entry partway through
            // leaves the previous list untouched.
            Animals = list;
            Updated?.Invoke();
        }
        catch { /* scraper offline / no game—keep last */ }
        finally { busy = false; }
    }
}
