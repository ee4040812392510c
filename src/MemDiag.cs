/*
 * Builds a one-line diagnostic string of GPU and memory facts for the process. Start reads the WPF
 * render tier and starts a background thread that enumerates DXGI adapters once, caching a
 * description string and the adapters that expose IDXGIAdapter3 in volatile fields; SetLauncher
 * records launcher state the same way. Fields joins these cached values with fresh readings: GC
 * committed bytes, summed process-heap commit, write-combined private memory from an address-space
 * walk, and per-adapter video memory use. Most steps catch their own failures and report a
 * placeholder or a negative number instead.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using Vortice.DXGI;

namespace SolriVan;

internal static class MemDiag
{
    /// <summary>
    /// Field order matches the 64-bit MEMORY_BASIC_INFORMATION layout that VirtualQuery fills.
    /// </summary>
    private struct MemInfo {
        public nint BaseAddress, AllocationBase; public uint AllocationProtect; public ushort PartitionId;
        public nint RegionSize; public uint State, Protect, Type;
    }
    /// <summary>
    /// Matches HEAP_SUMMARY; cb must hold the struct size before each call.
    /// </summary>
    private struct HeapSummaryInfo {
        public uint cb; public nuint allocated, committed, reserved, maxReserve;
    }
    [DllImport("kernel32.dll")] private static extern uint GetProcessHeaps(uint count, nint[] heaps);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool HeapSummary(nint heap, uint flags, ref HeapSummaryInfo summary);
    [DllImport("kernel32.dll")] private static extern nint VirtualQuery(nint address, out MemInfo info, nint length);

    private static volatile string gpu = "gpu=?";
    private static volatile string tier = "tier=?";
    // Each adapter's own usage accounting, as the GPU budgets memory (dxgi MemorySegmentGroup).
    private static volatile IDXGIAdapter3[] adapters = [];
    private static volatile string launcher = "none", view = "none";

    public static void SetLauncher(string state, string page) {
        launcher = state;
        // The page is reported only while the launcher is neither hidden nor absent.
        view = state is "hidden" or "none" ? "none" : page;
    }

    public static void Start() {
        ReadTier();
        try { System.Windows.Media.RenderCapability.TierChanged += (_, _) => ReadTier(); } catch { }
        // Until this thread finishes, gpu stays "gpu=?" and adapters is empty, so Fields leaves
        // out the gpulocal and gpushared fields.
        new Thread(ReadGpu) { IsBackground = true, Name = "gpu info", Priority = ThreadPriority.BelowNormal }.Start();
    }

    private static void ReadTier() {
        // Tier keeps the tier number in its high word, hence the shift by 16.
        try { tier = $"tier={System.Windows.Media.RenderCapability.Tier >> 16} render={System.Windows.Media.RenderOptions.ProcessRenderMode}"; } catch { }
    }

    private static void ReadGpu() {
        try {
            using var f = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            var parts = new List<string>();
            var kept = new List<IDXGIAdapter3>();
            // Tries at most 8 indices, stops at the first failed index, and keeps at most 3
            // hardware adapters.
            for (uint i = 0; i < 8 && parts.Count < 3; i++) {
                if (!f.EnumAdapters1(i, out var a).Success) break;
                using (a) {
                    var d = a.Description1;
                    if ((d.Flags & AdapterFlags.Software) != 0) continue;
                    string drv = "?";
                    // The version is four 16-bit parts, high word first: v = 0x001F0000000D0001
                    // gives 31.0.13.1.
                    try { if (a.CheckInterfaceSupport(typeof(IDXGIDevice).GUID, out long v).Success) drv = $"{v >> 48 & 65535}.{v >> 32 & 65535}.{v >> 16 & 65535}.{v & 65535}"; } catch { }
                    // The first adapter gets unsuffixed keys, later ones "2" and "3"; double
                    // quotes become single quotes so the name stays one quoted value.
                    string n = (d.Description ?? "").Replace("\"", "'").Trim(), s = parts.Count == 0 ? "" : (parts.Count + 1).ToString();
                    parts.Add($"gpu{s}=\"{n}\" vendor{s}={d.VendorId:x4} dev{s}={d.DeviceId:x4} driver{s}={drv} vram{s}={d.DedicatedVideoMemory >> 20}");
                    // Adapters without IDXGIAdapter3 still appear in the text but add nothing to
                    // the usage totals.
                    var a3 = a.QueryInterfaceOrNull<IDXGIAdapter3>();
                    if (a3 is not null) kept.Add(a3);
                }
            }
            // Published as one array after the loop; Fields copies the reference before reading
            // it.
            adapters = [.. kept];
            gpu = parts.Count > 0 ? string.Join(" ", parts) : "gpu=none";
        } catch (Exception e) { gpu = "gpu=? (" + e.GetType().Name + ")"; }
    }

    /// <summary>
    /// Duration of the last completed heap pass in ms; 0 until one completes.
    /// </summary>
    private static long heapMs;

    private static (long mb, int segments) Heaps() {
        try {
            var hs = new nint[256];
            uint n = GetProcessHeaps((uint)hs.Length, hs);
            // A count above 256 means the buffer was too small, reported as -1.
            if (n == 0 || n > hs.Length) return (-1, (int)n);
            // Skip rather than block once a pass has been slow. heapMs separates slow from unmeasured.
            if (Interlocked.Read(ref heapMs) > 50) return (-2, (int)n);
            var sw = Stopwatch.StartNew();
            long b = 0;
            for (int i = 0; i < (int)n; i++) {
                var s = new HeapSummaryInfo { cb = (uint)Marshal.SizeOf<HeapSummaryInfo>() };
                // A heap whose summary fails adds nothing to the total.
                if (HeapSummary(hs[i], 0, ref s)) b += (long)s.committed;
            }
            Interlocked.Exchange(ref heapMs, sw.ElapsedMilliseconds);
            return (b >> 20, (int)n);
        }
        catch { return (-1, 0); }
    }

    // PAGE_WRITECOMBINE, MEM_COMMIT, MEM_PRIVATE.
    public static long WriteCombinedMb() {
        try {
            long total = 0, p = 0, step;
            int sz = Marshal.SizeOf<MemInfo>();
            do {
                // A return of 0 ends the walk, for example past the highest queryable address.
                if (VirtualQuery((nint)p, out var m, sz) == 0) break;
                step = m.RegionSize;
                if (m.State == 0x1000 && m.Type == 0x20000 && (m.Protect & 0x400) != 0) total += step;
                p = m.BaseAddress + step;
            } while (step > 0 && p > 0 && p < 0x7FFFFFFFFFFF);
            return total >> 20;
        }
        catch { return -1; }
    }

    /// <summary>
    /// heaps carries Heaps' -1 and -2 codes unchanged.
    /// </summary>
    public static (long gc, long heaps) Parts() => (GC.GetGCMemoryInfo().TotalCommittedBytes >> 20, Heaps().mb);

    public static string Fields(long privMb) {
        try {
            long gc = GC.GetGCMemoryInfo().TotalCommittedBytes >> 20;
            var (h, segs) = Heaps();
            string gpu2 = "";
            // Sums CurrentUsage over every kept adapter and converts to MiB; any failure drops
            // both fields.
            try { var a = adapters; if (a.Length > 0) { ulong l = 0, sh = 0; foreach (var x in a) { l += x.QueryVideoMemoryInfo(0, MemorySegmentGroup.Local).CurrentUsage; sh += x.QueryVideoMemoryInfo(0, MemorySegmentGroup.NonLocal).CurrentUsage; } gpu2 = $" gpulocal={(long)l >>> 20} gpushared={(long)sh >>> 20}"; } } catch { }
            // What is left of Private Bytes once the managed heap and the process heaps are taken away.
            long other = h >= 0 ? privMb - gc - h : -1;
            // wc walks the whole address space on every call.
            return $"{gpu} {tier} launcher={launcher} view={view} fx={FxGate.Running}/{FxGate.Total} gccommit={gc} heaps={h}/{segs} heapms={Interlocked.Read(ref heapMs)} other={other} wc={WriteCombinedMb()}{gpu2}";
        }
        catch (Exception e) { return "diag failed: " + e.GetType().Name; }
    }
}
