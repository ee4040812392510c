/*
 * Times named jobs and accumulates total ticks and call count per name, but only while File is
 * set. Once at least a second has passed since the last flush, it appends a line to File listing
 * each name's milliseconds and calls sorted by total time, the managed heap size, and each
 * window's visibility and render mode, then resets the sums. Current holds the name of the running
 * job.
 */
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;
using System.Windows;

namespace SolriVan;

/// <summary>จับเวลางานตามชื่อ แล้วเขียนสรุปลงไฟล์ราวทุกวินาที — File เป็น null = ปิด</summary>
static class Perf
{
    public static string? File;
    static readonly Dictionary<string, (long Ticks, int N)> sums = [];
    static readonly Stopwatch clock = Stopwatch.StartNew();
    public static volatile string Current = "";
    static long lastFlush;

    public static void Run(string name, Action job)
    {
        // The previous name is restored in finally, so nested runs and exceptions leave Current
        // correct.
        var was = Current;
        Current = name;
        try { RunTimed(name, job); }
        finally { Current = was; }
    }

    static void RunTimed(string name, Action job)
    {
        if (File == null) { job(); return; } // off = zero overhead (default)
        var t0 = Stopwatch.GetTimestamp();
        try { job(); } finally { Add(name, Stopwatch.GetTimestamp() - t0); }
    }

    public static void Add(string name, long ticks)
    {
        if (File == null) return;
        // The lock serializes access to sums and lastFlush across threads.
        lock (sums)
        {
            var (t, n) = sums.GetValueOrDefault(name);
            sums[name] = (t + ticks, n + 1);
            if (clock.ElapsedMilliseconds - lastFlush < 1000) return;
            lastFlush = clock.ElapsedMilliseconds;
            var line = string.Join("  ", sums.OrderByDescending(kv => kv.Value.Ticks)
                .Select(kv => $"{kv.Key} {kv.Value.Ticks * 1000.0 / Stopwatch.Frequency:N1}ms/{kv.Value.N}"));
            sums.Clear();
            line += $"  managed {GC.GetTotalMemory(false) / 1048576} MB";
            // แต่ละหน้าต่าง: แสดงอยู่ไหม + โหมด render ของ target
            if (Application.Current?.Dispatcher.CheckAccess() == true)
                foreach (Window w in Application.Current.Windows)
                {
                    var target = (System.Windows.PresentationSource.FromVisual(w) as System.Windows.Interop.HwndSource)?.CompositionTarget;
                    line += $"  [{w.GetType().Name} {(w.IsVisible ? "shown" : "hidden")} {target?.RenderMode.ToString() ?? "no hwnd"}]";
                }
            // Write failures are ignored so timing never throws.
            try { System.IO.File.AppendAllText(File, DateTime.Now.ToString("HH:mm:ss ") + line + "\n"); } catch { }
        }
    }
}
