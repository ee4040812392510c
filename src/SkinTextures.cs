/*
 * Loads skin metadata (JSON) and textures (PNG) by file name, and composes coloured skins from
 * them. File serves each name from the local cache folder and downloads only files missing there.
 * MetaFor and Pixels build on File, and the tasks are kept per name so concurrent callers share
 * one fetch. A task that finished with null is re-run once Stale finds its miss more than a minute
 * old. Compose takes two decoded 512x512 weight textures and writes an opaque BGRA image from
 * per-slot colours.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolriVan;

/// <summary>
/// Skin textures and sizing metadata from the server's /site/ endpoint,
/// cached on disk. Fetches are async. Texture PNGs are scaled to 512x512 RGB.
/// </summary>
internal static class SkinTextures
{
    /// <summary>
    /// Side length in pixels. Pixels returns Size*Size*3 bytes and Compose writes Size*Size*4
    /// bytes, so callers size their buffers from it.
    /// </summary>
    public const int Size = 512;
    /// <summary>
    /// Base URL, read when a download starts. Trailing slashes are trimmed. Tasks that already
    /// finished keep their result after it changes.
    /// </summary>
    public static string Server = "";

    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// files is keyed by file name, pixels by skin name. Each task is stored as soon as it is
    /// created, so callers holding the lock get the same running task.
    /// </summary>
    private static readonly Dictionary<string, Task<byte[]?>> files = new(), pixels = new();

    private static string CacheDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolriVan", "skins");

    // A fetch that ended without data is tried again once a minute has
    // passed since the miss, so a skin published later still shows up.
    private static readonly Dictionary<string, DateTime> missedAt = new();
    private static bool Stale(Task<byte[]?> t, string file)
    {
        // A running task or one with data is kept. With no miss time recorded, GetValueOrDefault
        // gives DateTime.MinValue, so the task is redone on the next call.
        if (!t.IsCompleted || t.Result != null) return false;
        lock (missedAt) return DateTime.UtcNow - missedAt.GetValueOrDefault(file) > TimeSpan.FromMinutes(1);
    }

    // Files are read from the local cache; only a missing file is downloaded
    // from the server and then written to the cache.
    private static Task<byte[]?> File(string name)
    {
        lock (files)
        {
            if (files.TryGetValue(name, out var t) && !Stale(t, name)) return t;
            return files[name] = Task.Run<byte[]?>(async () =>
            {
                var local = Path.Combine(CacheDir, name);
                try { if (System.IO.File.Exists(local)) return await System.IO.File.ReadAllBytesAsync(local); } catch { }
                lock (missedAt) missedAt[name] = DateTime.UtcNow;
                try
                {
                    var r = await http.GetAsync(Server.TrimEnd('/') + "/site/" + name);
                    // A non-success status returns null and keeps the miss time, so it is retried
                    // after a minute.
                    if (!r.IsSuccessStatusCode) return null;
                    var b = await r.Content.ReadAsByteArrayAsync();
                    Directory.CreateDirectory(CacheDir);
                    // If the cache write throws, the catch returns null even though the bytes
                    // arrived.
                    await System.IO.File.WriteAllBytesAsync(local, b);
                    lock (missedAt) missedAt.Remove(name);
                    return b;
                }
                catch { return null; }
            });
        }
    }

    public sealed record Meta(double[] Offset, double[] Scale, int Adult,
                              bool Juvenile, bool Hatchling,
                              double HatchlingToJuvenile, double JuvenileToAdult);

    /// <summary>
    /// Not cached itself: the JSON bytes come from File's cache and are parsed again on each call.
    /// A missing property or wrong JSON type gives null.
    /// </summary>
    public static async Task<Meta?> MetaFor(string species)
    {
        var b = await File($"skin-{species}.json");
        if (b == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(b);
            var r = doc.RootElement;
            // Reads a number array of any length under the uv object.
            double[] xj(string k, JsonElement uv) => uv.GetProperty(k).EnumerateArray().Select(e => e.GetDouble()).ToArray();
            var uv = r.GetProperty("uv");
            return new(xj("offset", uv), xj("scale", uv),
                       r.GetProperty("adult").GetInt32(),
                       r.GetProperty("juvenile").GetBoolean(),
                       r.GetProperty("hatchling").GetBoolean(),
                       r.GetProperty("hatchlingToJuvenile").GetDouble(),
                       r.GetProperty("juvenileToAdult").GetDouble());
        }
        catch { return null; }
    }

    public static Task<byte[]?> Pixels(string name)
    {
        lock (pixels)
        {
            // Staleness is checked against the PNG file's miss time, so a pixel retry follows the
            // file retry.
            if (pixels.TryGetValue(name, out var t) && !Stale(t, "skin-" + name + ".png")) return t;
            return pixels[name] = Task.Run<byte[]?>(async () =>
            {
                var png = await File($"skin-{name}.png");
                if (png == null) return null;
                try
                {
                    // OnLoad decodes at once, so the MemoryStream is not needed afterwards. Only
                    // the first frame is used, converted to 8-bit RGB.
                    BitmapSource src = new FormatConvertedBitmap(
                        BitmapDecoder.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0],
                        PixelFormats.Rgb24, null, 0);
                    if (src.PixelWidth != Size || src.PixelHeight != Size)
                        src = new TransformedBitmap(src, new ScaleTransform(Size / (double)src.PixelWidth, Size / (double)src.PixelHeight));
                    var bytes = new byte[Size * Size * 3];
                    // The stride is 512*3 = 1536 bytes per row.
                    src.CopyPixels(bytes, Size * 3, 0);
                    return bytes;
                }
                catch { return null; }
            });
        }
    }

    /// <summary>Texture name for a growth stage: "-hatchling" below
    /// hatchlingToJuvenile, "-juvenile" below juvenileToAdult (each only if the
    /// species has it), otherwise one of the species' "-adult1..n" by pattern.</summary>
    public static string PatternName(string species, Meta m, int pattern, double growth)
    {
        // A negative growth skips both young stages and gives an adult name.
        if (growth >= 0 && growth < m.HatchlingToJuvenile && m.Hatchling) return species + "-hatchling";
        if (growth >= 0 && growth < m.JuvenileToAdult && m.Juvenile) return species + "-juvenile";
        // The pattern is clamped into 0..Adult-1 and numbered from 1. With Adult 3, pattern 5
        // gives adult3 and pattern -1 gives adult1. With Adult 0, the result is adult1.
        return $"{species}-adult{Math.Clamp(pattern, 0, Math.Max(0, m.Adult - 1)) + 1}";
    }

    /// <summary>
    /// Standard sRGB-to-linear decode for each 8-bit value.
    /// </summary>
    static readonly double[] toLinear = Enumerable.Range(0, 256).Select(i =>
    {
        double c = i / 255.0;
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }).ToArray();
    /// <summary>
    /// Linear-to-sRGB encode over 4096 steps, finer than 256, so dark linear values do not all
    /// round to the same byte.
    /// </summary>
    static readonly byte[] toSrgb = Enumerable.Range(0, 4096).Select(i =>
    {
        double c = i / 4095.0;
        c = c <= 0.0031308 ? c * 12.92 : 1.055 * Math.Pow(c, 1 / 2.4) - 0.055;
        return (byte)Math.Round(Math.Clamp(c, 0, 1) * 255.0);
    }).ToArray();

    /// <summary>mask and pattern are 512x512 RGB weight textures;
    /// colourOf gives the colour for a named colour slot. The colours are
    /// blended in linear light by the region weights, saturation is raised
    /// by 1.18 around Rec.709 luma, and the result is written as opaque BGRA.</summary>
    public static void Compose(byte[] mask, byte[] pattern, Func<string, System.Windows.Media.Color> colourOf,
                               bool female, byte[] outBgr32)
    {
        double[] L(string ex) { var c = colourOf(ex); return new[] { toLinear[c.R], toLinear[c.G], toLinear[c.B] }; }
        // Smoothstep of sum/0.6, so sums at or above 0.6 give full strength. Sum 0.3 gives 0.5,
        // then 0.5*0.5*(3-1) = 0.5.
        double Smooth(double go) { go = Math.Clamp(go / 0.6, 0.0, 1.0); return go * go * (3 - 2 * go); }
        var A = L("BodyColor"); var B = L("FlankColor"); var C = L("UnderbellyColor");
        var Dc = L("MarkingsColor"); var Ef = L("Detail1Color");
        // Females use the markings colour in place of the male display colour.
        var Del = female ? Dc : L("MaleDisplayColor");
        var Teeth = L("TeethColor"); var Mouth = L("MouthColor"); var Claw = L("ClawsColor");
        const int N = Size * Size;
        for (int i = 0; i < N; i++)
        {
            double m1 = mask[i * 3] / 255.0, m2 = mask[i * 3 + 1] / 255.0, m3 = mask[i * 3 + 2] / 255.0;
            double p1 = pattern[i * 3] / 255.0, p2 = pattern[i * 3 + 1] / 255.0, p3 = pattern[i * 3 + 2] / 255.0;
            // w1..w3 are high for one channel alone, and w4..w6 for a pair of channels. Mask
            // (255,0,0) gives w1 = 1. Mask (0,255,255) gives w4 = 1, and every other weight is 0.
            double w1 = m1 * (1 - m2) * (1 - m3), w2 = m2 * (1 - m1) * (1 - m3),
                   w3 = m3 * (1 - m1) * (1 - m2), w4 = m2 * m3 * (1 - m1),
                   w5 = m1 * m3 * (1 - m2), w6 = m1 * m2 * (1 - m3);
            double q1 = p1 * (1 - p2) * (1 - p3), q2 = p2 * (1 - p1) * (1 - p3),
                   q3 = p3 * (1 - p1) * (1 - p2), q4 = p2 * p3 * (1 - p1),
                   q5 = p1 * p3 * (1 - p2), q6 = p1 * p2 * (1 - p3);
            double pr = 0.72, pg = 0.72, pb = 0.72;                          // floor = neutral grey
            double bsum = w4 + w5 + w6;
            // The pair weights blend body, markings and detail, normalised by their sum, and fade
            // in over the grey floor.
            if (bsum > 1e-4)
            { var t = Smooth(bsum); pr += ((w4 * A[0] + w5 * Dc[0] + w6 * Ef[0]) / bsum - pr) * t; pg += ((w4 * A[1] + w5 * Dc[1] + w6 * Ef[1]) / bsum - pg) * t; pb += ((w4 * A[2] + w5 * Dc[2] + w6 * Ef[2]) / bsum - pb) * t; }
            double dsum = q1 + q2 + q3 + q4 + q5 + q6;
            // The pattern layer then blends over that base. Its six weights pick display,
            // underbelly, flank, body, markings and detail.
            if (dsum > 1e-4)
            {
              var t = Smooth(dsum);
              pr += ((q1 * Del[0] + q2 * C[0] + q3 * B[0] + q4 * A[0] + q5 * Dc[0] + q6 * Ef[0]) / dsum - pr) * t;
              pg += ((q1 * Del[1] + q2 * C[1] + q3 * B[1] + q4 * A[1] + q5 * Dc[1] + q6 * Ef[1]) / dsum - pg) * t;
              pb += ((q1 * Del[2] + q2 * C[2] + q3 * B[2] + q4 * A[2] + q5 * Dc[2] + q6 * Ef[2]) / dsum - pb) * t; }
            // Teeth, mouth and claws are applied last from the single-channel mask weights, so
            // they override the layers below.
            pr += (Teeth[0] - pr) * w1; pg += (Teeth[1] - pg) * w1; pb += (Teeth[2] - pb) * w1;
            pr += (Mouth[0] - pr) * w2; pg += (Mouth[1] - pg) * w2; pb += (Mouth[2] - pb) * w2;
            pr += (Claw[0] - pr) * w3; pg += (Claw[1] - pg) * w3; pb += (Claw[2] - pb) * w3;
            // saturation 1.18 around Rec.709 luma, clamped to [0,1]
            var y = 0.2126 * pr + 0.7152 * pg + 0.0722 * pb;
            // A grey pixel is unchanged because each channel equals y. Clamping keeps the table
            // index below in 0..4095.
            pr = Math.Clamp(y + (pr - y) * 1.18, 0, 1); pg = Math.Clamp(y + (pg - y) * 1.18, 0, 1); pb = Math.Clamp(y + (pb - y) * 1.18, 0, 1);
            // The fraction is truncated to the table index, and bytes are written in B, G, R, A
            // order.
            outBgr32[i * 4]     = toSrgb[(int)(pb * 4095)];
            outBgr32[i * 4 + 1] = toSrgb[(int)(pg * 4095)];
            outBgr32[i * 4 + 2] = toSrgb[(int)(pr * 4095)];
            outBgr32[i * 4 + 3] = 255;
        }
    }
}
