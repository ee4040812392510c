/*
 * Updates the running program in place from a server-published version.json. CheckAndApply
 * compares the published version with the assembly version and downloads the new exe, trying the
 * CDN first and the origin server second. It checks the download against the published SHA-256. It
 * then swaps files: the bytes go to exe.new, the running exe becomes exe.old, and exe.new takes
 * its name. Finally it starts a new process with --updated. CleanupOld later deletes the .old
 * file, failing silently while it is still in use.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace SolriVan;

// อัปเดตตัวเอง: เช็คเวอร์ชันที่เซิร์ฟเวอร์ → ถ้าใหม่กว่า = ดาวน์โหลด+ตรวจ sha →
// สลับ exe แล้วรีสตาร์ต
public static class Updater
{
    /// <summary>
    /// With no assembly version this falls back to 0.0, so any published version counts as newer.
    /// </summary>
    public static System.Version Current => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new System.Version(0, 0);

    /// <summary>
    /// Build metadata after '+' is dropped, e.g. 1.4.2+abc becomes 1.4.2. Without the attribute,
    /// the first three parts of Current are used.
    /// </summary>
    public static string Display => System.Reflection.Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? Current.ToString(3);

    private static string ExePath => System.Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "SolriVan.exe");

    public static void CleanupOld()
    {
        try { File.Delete(ExePath + ".old"); } catch { }
    }

    private const string CdnBase = "https://cdn.example";

    // คืนหมายเหตุของรุ่น "ที่เพิ่งอัปเดต" ("notes" ใน version.json) | null ถ้าไม่อัปเดต
    public static async System.Threading.Tasks.Task<string?> CheckAndApply(string server, System.Action<string> status, bool quiet = false)
    {
        using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(60) };
        var meta = JsonDocument.Parse(await http.GetStringAsync(server.TrimEnd('/') + "/overlay/version.json")).RootElement;
        var ver = System.Version.Parse(meta.GetProperty("version").GetString()!);
        // Version compares an omitted part below 0, so a published 1.2.0 counts as older than an
        // assembly version of 1.2.0.0. In that case null returns without side effects.
        if (ver <= Current) { return null; }
        var display = meta.TryGetProperty("display", out var d) && d.GetString() is { Length: > 0 } dd
            ? dd : ver.ToString(3);

        status($"กำลังอัปเดต v{display}…");
        // quiet skips the splash entirely, and every later splash call is null-guarded.
        var splash = quiet ? null : new UpdateSplash(Display, display);
        splash?.Show();
        byte[] bytes;
        try
        {
            var sha = meta.GetProperty("sha256").GetString()!.ToLowerInvariant();
            // ดาวน์โหลดจาก CDN ก่อน (?v= (sha) กัน cache เก่า); CDN พลาด → origin
            System.Net.Http.HttpResponseMessage resp;
            try
            {
                // Using the hash prefix as a query value gives each release its own URL. The
                // published hash must have at least 12 characters.
                resp = await http.GetAsync(CdnBase + "/overlay/SolriVan.exe?v=" + sha[..12],
                    System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
            }
            catch
            {
                // Any CDN failure, including a non-success status, falls back to the origin. A
                // failure there propagates.
                resp = await http.GetAsync(server.TrimEnd('/') + "/overlay/SolriVan.exe",
                    System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
            }
            using (resp)
            {
                // A missing Content-Length makes total 0, and that 0 is what Progress receives.
                var total = resp.Content.Headers.ContentLength.GetValueOrDefault();
                await using var stream = await resp.Content.ReadAsStreamAsync();
                using var ms = new MemoryStream();
                var buf = new byte[80 * 1024];
                int got;
                while ((got = await stream.ReadAsync(buf)) > 0)
                {
                    ms.Write(buf, 0, got);
                    splash?.Progress(ms.Length, total);
                }
                bytes = ms.ToArray();
                // Convert.ToHexString produces uppercase, so it is lowered before comparing. A
                // mismatch throws before any file is written.
                if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant() != sha)
                { throw new System.IO.InvalidDataException("update checksum mismatch"); }
                splash?.Done();
            }
        }
        catch
        {
            splash?.Close();
            throw;
        }

        var exe = ExePath;
        var ok = exe + ".new";
        var old = exe + ".old";
        try
        {
            // The new bytes land beside the exe first, so a failed write leaves the running exe
            // untouched.
            await File.WriteAllBytesAsync(ok, bytes);
            try { File.Delete(old); } catch { }
            // The running exe is moved aside rather than overwritten, which frees its name for the
            // new file.
            File.Move(exe, old);
            File.Move(ok, exe);
            // The current process keeps running after this call; only the new one gets --updated,
            // plus --quiet when quiet.
            Process.Start(new ProcessStartInfo(exe, quiet ? "--updated --quiet" : "--updated")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)!,
            });
        }
        catch
        {
            // A locked or read-only program folder: the splash must not keep announcing the start.
            splash?.Close();
            throw;
        }
        // Missing or null notes become an empty string, so a non-null result always means an
        // update was started.
        return meta.TryGetProperty("notes", out var nEl) ? nEl.GetString() ?? "" : "";
    }
}
