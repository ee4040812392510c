/*
 * Queues error reports in a text file under the application-data folder and posts them to the
 * configured server from one background loop. Add appends an entry and wakes the loop. The loop
 * then sends the whole queue. The file is touched only under fileLock, while HTTP requests run
 * outside the lock. Until Start is called, entries only accumulate.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

namespace SolriVan;

/// <summary>
/// ส่ง error report ขึ้นเซิร์ฟเวอร์แบบ background โดยคิวไว้ในไฟล์ —
/// ถ้าค้าง/ปิดไปก่อน เปิดครั้งถัดไปค่อยส่งต่อ
/// ส่งไม่ผ่านก็เงียบ ๆ (ไม่รบกวนตัวเกม) และกันไฟล์คิวโตเกิน
/// </summary>
internal static class Reporter
{
    private static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolriVan");
    private static string QueueFile => Path.Combine(Dir, "report_queue.txt");

    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly object fileLock = new();
    private static readonly SemaphoreSlim wake = new(0);

    private static Func<Settings>? cfg;

    public static void Start(Func<Settings> settings)
    {
        cfg = settings;
        _ = Task.Run(Loop);
        // Gives the semaphore a count so the first pass sends entries left from an earlier run
        // without waiting two minutes.
        wake.Release(); // ได้คิวเก่าค้างก็ส่งรอบแรกเลย
    }

    /// <summary>เพิ่มรายงานเข้าคิว — ไว้ส่งรอบถัดไป (ไม่ส่งทันที/ไม่รบกวนตัวเกม)</summary>
    public static void Add(string text)
    {
        try
        {
            string entry = $"{DateTime.Now:s} v{Updater.Display} ({Updater.Current}) {Environment.OSVersion.VersionString}\n{text}";
            if (entry.Length > 6000) entry = entry[..6000] + "\n…";
            lock (fileLock)
            {
                Directory.CreateDirectory(Dir);
                // Once the file passes 200,000 bytes, new entries are dropped and older ones are
                // kept.
                if (File.Exists(QueueFile) && new FileInfo(QueueFile).Length > 200_000) return; // คิวไม่เกิน ~200KB
                File.AppendAllText(QueueFile, entry + Sep);
            }
            wake.Release();
        }
        catch { }
    }

    /// <summary>
    /// Entries are joined by the record-separator control character between newlines, and
    /// SendQueued splits on that.
    /// </summary>
    private const string Sep = "\n\u001E\n";

    private static async Task Loop()
    {
        for (;;)
        {
            await wake.WaitAsync(TimeSpan.FromMinutes(2)).ConfigureAwait(false); // Add ปลุกทันที หรือครบ 2 นาทีก็เช็คคิวเอง
            // Each Add raises the semaphore count, so a burst of reports wakes later passes at
            // once, but every pass still waits these three seconds first.
            await Task.Delay(3000).ConfigureAwait(false); // รวมรายงานที่เพิ่งตามมา
            try { await SendQueued().ConfigureAwait(false); } catch { }
        }
    }

    private static async Task SendQueued()
    {
        var c = cfg?.Invoke();
        if (c == null || string.IsNullOrWhiteSpace(c.Key)) return;
        string all;
        lock (fileLock)
        {
            if (!File.Exists(QueueFile)) return;
            all = File.ReadAllText(QueueFile);
        }
        if (all.Trim().Length == 0) return;
        string url = c.Server.TrimEnd('/') + "/api/app/report?key=" + Uri.EscapeDataString(c.Key);
        foreach (var entry in all.Split(Sep, StringSplitOptions.RemoveEmptyEntries))
        {
            var res = await http.PostAsync(url,
                new StringContent(entry, Encoding.UTF8, "text/plain")).ConfigureAwait(false);
            using (res)
            {
                // Any other failure returns with the file untouched, so entries already posted
                // this pass are posted again next time. A 429 reply counts as delivered.
                if (!res.IsSuccessStatusCode && res.StatusCode != HttpStatusCode.TooManyRequests) return;
            }
        }
        lock (fileLock) // ลบส่วนที่ส่งแล้ว ส่วนที่ต่อท้ายเข้ามาระหว่างส่งยังเก็บไว้
        {
            string cur = File.Exists(QueueFile) ? File.ReadAllText(QueueFile) : "";
            // Removes only the snapshot that was sent. If all was A plus separator and B was
            // appended meanwhile, B stays. If the file changed in any other way, it is kept whole.
            File.WriteAllText(QueueFile, cur.StartsWith(all) ? cur[all.Length..] : cur);
        }
    }
}
