using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace SolriVan;

public partial class App : Application
{
    [DllImport("user32.dll")] private static extern void DisableProcessWindowsGhosting();

    [DllImport("user32.dll")] private static extern uint GetGuiResources(nint process, uint flags); // 0: GDI objects, 1: user
    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MemStatus m);
    [StructLayout(LayoutKind.Sequential)] private struct MemStatus
    {
        public uint len, load;
        public ulong totalPhys, availPhys, totalPage, availPage, totalVirt, availVirt, availExt;
    }

    public static bool HudPreview;
    public static string? TestMapKey;
    public static string? PromoDir;
    /// <summary>--theme-shots DIR: render every hunt theme's splash into DIR and quit.</summary>
    public static string? ThemeShots;
    public static bool SetupPreview;
    private const string MutexName = "Local\\SolriVan.SingleInstance";
    private const string ShowEventName = "Local\\SolriVan.Show";
    private static Mutex? instance;
    private static volatile DispatcherOperation? runningOp;
    private static int uiThreadId;
    public static readonly ConcurrentDictionary<string, string> UiState = new();

    /// <summary>Set after a memory restart so it doesn't fire again while the new process is coming up.</summary>
    private static bool restarting;
    private static readonly long startedAt = Environment.TickCount64;
    private static long gcLastAt = long.MinValue / 2, gcPrevPriv = -1, gcQuietUntil;
    private static int gcRunning;

    public static event Action? ShowRequested;

    static App() => SetupLog.Start();

    protected override void OnStartup(StartupEventArgs e)
    {
        // Checker (CI): load the denoiser, write pass/fail, exit — not a real launch.
        int ci = System.Array.IndexOf(e.Args, "--denoise-check");
        // Each flag that needs a value is ignored when the value is missing, and startup carries
        // on to the next check.
        if (ci >= 0 && ci + 1 < e.Args.Length)
        {
            using (var d = new Denoiser()) File.WriteAllText(e.Args[ci + 1], d.Available ? "loaded" : "not loaded");
            Shutdown();
            return;
        }

        // Asset preview: render every hunt theme's splash into a folder.
        int ti = System.Array.IndexOf(e.Args, "--theme-shots");
        if (ti >= 0 && ti + 1 < e.Args.Length)
        {
            ThemeShots = e.Args[ti + 1];
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);
            LauncherWindow.RunThemeShots(ThemeShots);
            return;
        }

        // Asset preview: render the party member card into a PNG.
        int mi = System.Array.IndexOf(e.Args, "--member-shot");
        if (mi >= 0 && mi + 1 < e.Args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);
            var s = e.Args[mi + 1];
            // An optional numeric id may follow the path; if it is missing or not a number, id is
            // null.
            int? id = (mi + 2 < e.Args.Length && int.TryParse(e.Args[mi + 2], out int v)) ? v : null;
            LauncherWindow.RunMemberShot(s, id);
            return;
        }

        // Asset preview: render the login News card into a PNG.
        int ni = System.Array.IndexOf(e.Args, "--news-shot");
        if (ni >= 0 && ni + 1 < e.Args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);
            var s = e.Args[ni + 1];
            int? id = (ni + 2 < e.Args.Length && int.TryParse(e.Args[ni + 2], out int v)) ? v : null;
            LauncherWindow.RunNewsShot(s, id);
            return;
        }

        // Asset preview: render the login UGZ button in its current theme.
        int gi = System.Array.IndexOf(e.Args, "--gz-shot");
        if (gi >= 0 && gi + 1 < e.Args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);
            LauncherWindow.RunGzShot(e.Args[gi + 1]);
            return;
        }

        // Discord presence test: run it, then quit.
        int di = System.Array.IndexOf(e.Args, "--discord-test");
        if (di >= 0 && di + 1 < e.Args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);
            var log = e.Args[di + 1];
            // The continuation runs on a pool thread, so Shutdown is sent to the dispatcher. It
            // runs whether the test succeeded or threw.
            Task.Run(() => DiscordRpc.RunTest(log)).ContinueWith(_ => Dispatcher.BeginInvoke(() => Shutdown()));
            return;
        }

        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        SetupLog.Step("OnStartup");
        System.Windows.Threading.DispatcherUnhandledExceptionEventHandler installError = (_, ex) =>
        {
            SetupLog.Step("UI error " + ex.Exception);
            ex.Handled = true;
            try { MessageBox.Show("ติดตั้งไม่สำเร็จ: " + ex.Exception.Message + "\n\nรายละเอียดอยู่ในไฟล์ " + SetupLog.File, "Unicorn Island"); } catch { }
        };
        DispatcherUnhandledException += installError;
        AppDomain.CurrentDomain.UnhandledException += (_, ex) => SetupLog.Step("crash " + ex.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, ex) => { SetupLog.Step("task error " + ex.Exception); ex.SetObserved(); };

        // With arguments the exe installs or uninstalls and exits; without them it carries on.
        if (Installer.Run(e.Args)) { Shutdown(); return; }
        Installer.EnsureUninstallLink();
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        HudPreview = e.Args.Contains("--hud-preview");

        int mk = System.Array.IndexOf(e.Args, "--test-mapkey");
        if (mk >= 0 && mk + 1 < e.Args.Length) TestMapKey = e.Args[mk + 1];

        // Performance log file.
        int pf = System.Array.IndexOf(e.Args, "--perf");
        if (pf >= 0 && pf + 1 < e.Args.Length) Perf.File = e.Args[pf + 1];
        if (e.Args.Contains("--perf-hide-launcher"))
        {
            var hideInit = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            hideInit.Tick += (_, _) => { hideInit.Stop(); foreach (Window w in Current.Windows) if (w is LauncherWindow) w.Hide(); };
            hideInit.Start();
        }

        // Promo screenshots run on the HUD preview.
        int ps = System.Array.IndexOf(e.Args, "--promo-shots");
        // Promo shots set HudPreview, so they take the HUD preview path below.
        if (ps >= 0 && ps + 1 < e.Args.Length) { PromoDir = e.Args[ps + 1]; HudPreview = true; }

        // Block the UI thread for some seconds to test the hang watch.
        if (HudPreview && e.Args.Contains("--test-hang"))
        {
            // HUD preview returns before the normal StartHangWatch further down, so the hang test
            // starts the watch here.
            StartHangWatch();
            var hangInit = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            int hi = System.Array.IndexOf(e.Args, "--test-hang");
            int hsecs = hi + 1 < e.Args.Length && int.TryParse(e.Args[hi + 1], out int hv) ? hv : 7;
            // Sleep on the UI thread on purpose. The default of 7 s passes the 5 s report
            // threshold.
            hangInit.Tick += (_, _) => { hangInit.Stop(); Thread.Sleep(hsecs * 1000); };
            hangInit.Start();
        }

        int sp = System.Array.IndexOf(e.Args, "--party-shot");
        if (sp >= 0 && sp + 1 < e.Args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);
            var w = new PartyWindow(Settings.Load()) { Left = 40, Top = 40 };
            w.Show();
            w.Update(new List<PartyMember>
            {
                new("Rexford", "Tyrannosaurus", 1200,  300, 0.92, true,
                    new("gold", "gold", true, ""), ""),
                new("Spike", "Stegosaurus", 4000, 2000, 0.55, false,
                    new("", "aqua", false, "blaze"), ""),
                new("Horns", "Triceratops", 9000, 7000, 0.20, false,
                    new("crystal", "", false, ""), ""),
                new("Newbie", "Hypsilophodon", 150000, 0, 1.0, false, null, ""),
            }, 0, 0);
            var shot = e.Args[sp + 1];
            // Waiting gives the window time to lay out; before layout ActualWidth and ActualHeight
            // are 0.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                try
                {
                    // Flat single colour where the cards aren't, so the card edge actually shows.
                    var el = (FrameworkElement)w.Content;
                    var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        (int)el.ActualWidth, (int)el.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    var dv = new System.Windows.Media.DrawingVisual();
                    using (var dc = dv.RenderOpen())
                        dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 90, 58)), null,
                            new System.Windows.Rect(0, 0, el.ActualWidth, el.ActualHeight));
                    rtb.Render(dv);
                    // Render adds to the bitmap, so the background drawn first stays under the
                    // element.
                    rtb.Render(el);
                    var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                    using var fs = File.Create(shot);
                    enc.Save(fs);
                }
                catch (System.Exception ex) { File.WriteAllText(shot + ".txt", ex.ToString()); }
                Shutdown();
            };
            t.Start();
            return;
        }

        if (HudPreview) { base.OnStartup(e); new MainWindow().Start(); return; }

        // Layout editor: runs without touching the live config.
        int li = System.Array.IndexOf(e.Args, "--setup-preview");
        if (li >= 0)
        {
            SetupPreview = true;
            base.OnStartup(e);
            if (li + 1 < e.Args.Length)
            {
                // Both login result pages are written into the folder that SetupWindow also uses
                // for its shots.
                Directory.CreateDirectory(e.Args[li + 1]);
                File.WriteAllText(Path.Combine(e.Args[li + 1], "steam-ok.html"), SteamLogin.DonePage(true));
                File.WriteAllText(Path.Combine(e.Args[li + 1], "steam-fail.html"), SteamLogin.DonePage(false));
                SetupWindow.ShotDir = e.Args[li + 1];
            }
            new SetupWindow(new Settings()).ShowDialog();
            Shutdown();
            return;
        }

        // The Local\ prefix scopes the mutex and the show event to the current session.
        instance = new Mutex(false, MutexName);
        // A self-update can overlap the old process shutting down; give it a moment to let go.
        bool updated = e.Args.Contains("--updated");
        bool first;
        // When started by a memory restart (--updated), wait up to 8 s for the old process to exit
        // and drop the mutex. A normal launch does not wait, so a second copy sees at once that
        // one is running.
        try { first = instance.WaitOne(updated ? TimeSpan.FromSeconds(8) : TimeSpan.Zero); }
        catch (AbandonedMutexException) { first = true; }

        if (!first)
        {
            // A second copy asks the first one to show itself and quits. Errors are ignored, e.g.
            // when the first copy has not created the event yet.
            try { using var ev = EventWaitHandle.OpenExisting(ShowEventName); ev.Set(); } catch { }
            Shutdown();
            return;
        }

        // Auto-reset, so each Set from a second copy wakes the loop once. The thread is background
        // so it never keeps the process alive.
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        new Thread(() =>
        {
            while (show.WaitOne())
                Dispatcher.BeginInvoke(() => ShowRequested?.Invoke());
        }) { IsBackground = true }.Start();

        DispatcherUnhandledException -= installError; // past the install phase: UI errors are logged, not shown as install failures
        DispatcherUnhandledException += (_, ex) =>
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolriVan");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "error.log"), $"{DateTime.Now:s} {Updater.Current}\n{ex.Exception}\n\n");
            }
            catch { }
            Reporter.Add("UI error (kept running)\n" + ex.Exception);
            ex.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, ex) => { Reporter.Add("crash\n" + ex.ExceptionObject); };

        StartHangWatch();
        base.OnStartup(e);
        new MainWindow().Start();
    }

    /// <summary>Which line of the dispatcher got stuck, and what is queued behind it.</summary>
    private static string Describe(DispatcherOperation? op)
    {
        // For timers and BeginInvoke the framework keeps the method that runs first in _method and
        // the user's one in _args[0]; the _method target holds the queue.
        static string Name(System.Delegate l) => (l.Target?.GetType().FullName ?? l.Method.DeclaringType?.FullName ?? "?") + "." + l.Method.Name;
        if (op is null) return "";
        try
        {
            var t = typeof(DispatcherOperation);
            const BindingFlags f = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
            var del = t.GetField("_method", f)?.GetValue(op) as System.Delegate;
            var args = t.GetField("_args", f)?.GetValue(op);
            var s = del is null ? "?" : Name(del);
            if (args is System.Delegate inner) s += " <- " + Name(inner);
            else if (args is object[] { Length: > 0 } arr && arr[0] is System.Delegate inner2) s += " <- " + Name(inner2);
            if (del?.Target is DispatcherTimer timer)
                if (typeof(DispatcherTimer).GetField("Tick", f)?.GetValue(timer) is System.Delegate tick)
                    s += " tick: " + string.Join(", ", tick.GetInvocationList().Select(Name));
            // Capped at 300 characters for the log line.
            return s.Length > 300 ? s[..300] : s;
        }
        catch (System.Exception ex) { return "describe failed: " + ex.GetType().Name; }
    }

    /// <summary>
    /// Stack of the UI thread, method names only. ClrMD is split out so the runtime can
    /// load its native side lazily at the call of this helper, not inside Main.
    /// </summary>
    private static string UiStack()
    {
        try { return UiStackClrMd(); }
        catch (System.Exception ex) { return "stack failed: " + ex.GetType().Name + " " + ex.Message; }
    }

    /// <summary>
    /// If the ClrMD assembly cannot load, the failure is thrown when this method is compiled on
    /// first call. It is caught by the try in UiStack, not here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string UiStackClrMd()
    {
        try
        {
            // Attach to a snapshot of this process.
            using var target = Microsoft.Diagnostics.Runtime.DataTarget.CreateSnapshotAndAttach(Environment.ProcessId);
            using var rt = target.ClrVersions[0].CreateRuntime();
            var thread = rt.Threads.FirstOrDefault(t => t.ManagedThreadId == uiThreadId);
            if (thread is null) return "stack: no UI thread";
            var frames = new System.Collections.Generic.List<string>();
            foreach (var fr in thread.EnumerateStackTrace(false))
            {
                var m = fr.Method;
                var name = m is null ? fr.FrameName ?? fr.Kind.ToString() : (m.Type?.Name + "." + m.Name);
                // Consecutive identical frames, as in deep recursion, collapse into one entry.
                if (frames.Count > 0 && frames[^1] == name) continue;   // collapse, not count
                frames.Add(name);
                if (frames.Count >= 400) break;
            }
            // Over 55 frames, keep the first 30 and the last 25. With 100 frames the middle line
            // reads "… 45 frames …".
            if (frames.Count > 55)
                frames = frames.Take(30).Append($"… {frames.Count - 55} frames …").Concat(frames.Skip(frames.Count - 25)).ToList();
            return "stack:\n  " + string.Join("\n  ", frames);
        }
        catch (System.Exception ex) { return "stack failed: " + ex.GetType().Name + " " + ex.Message; }
    }

    private static (long privMb, long wsMb, long gcMb, int handles, uint gdi, uint user, long pcFree, long pcTotal, long commitFree) MemNums()
    {
        try
        {
            using var p = Process.GetCurrentProcess();
            // GlobalMemoryStatusEx needs len set to the struct size before the call.
            var ms = new MemStatus { len = (uint)Marshal.SizeOf<MemStatus>() };
            GlobalMemoryStatusEx(ref ms);
            // >> 20 turns bytes into MB, e.g. 3,221,225,472 >> 20 = 3072.
            return (p.PrivateMemorySize64 >> 20, p.WorkingSet64 >> 20, GC.GetTotalMemory(false) >> 20,
                p.HandleCount, GetGuiResources(p.Handle, 0), GetGuiResources(p.Handle, 1),
                (long)ms.availPhys >> 20, (long)ms.totalPhys >> 20, (long)ms.availPage >> 20);
        }
        catch { return default; }
    }

    /// <summary>What is using memory: our renderers (private MB), GDI/USER objects, and whether an unrefreshed UI text is frozen.</summary>
    private static string Mem()
    {
        // Positional deconstruction: cTotal receives pcTotal and cFree receives commitFree.
        var (privMb, wsMb, gcMb, handles, gdi, user, pcFree, cTotal, cFree) = MemNums();
        var state = string.Join(" ", UiState.Select(kv => kv.Key + "=" + kv.Value));
        return $"[app {privMb} MB (gc {gcMb}, ws {wsMb}) handles {handles} gdi {gdi} user {user} | hud cache {D2DHud.CacheCount} ({D2DHud.CacheBitmapMb:0} MB bitmaps) {state} | pc free {pcFree}/{cTotal} MB, commit free {cFree} MB] {MemDiag.Fields(privMb)}";
    }

    /// <summary>
    /// The net- buffer pool grows until the process gives it back, and the GC never asks. A restart
    /// brought it to a few hundred MB again, so past the threshold we start a fresh process and let
    /// the old one go.
    /// </summary>
    private static void RestartForMemory(long mb)
    {
        if (restarting) return;
        restarting = true;
        HangLog($"memory restart at {mb} MB {Mem()}");
        try
        {
            var exe = Environment.ProcessPath; // .exe when deployed, .dll under dotnet
            if (exe is not null)
                Process.Start(new ProcessStartInfo(exe, "--updated --quiet") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! });
        }
        catch { }
        Thread.Sleep(1500); // let the new process finish waiting for our mutex
        // Exiting while holding the mutex leaves it abandoned. The new process, waiting on it with
        // --updated, then takes ownership through the AbandonedMutexException path.
        Environment.Exit(0);
    }

    /// <summary>
    /// Force a full collection when private bytes jump or stand far above what .NET knows about,
    /// so framework allocations alone do not trigger it.
    /// </summary>
    private static void MaybeForceGc(long privMb, long now)
    {
        var prev = gcPrevPriv;
        gcPrevPriv = privMb;
        // gcPrevPriv is updated before this gate so the next jump is measured against the last 10
        // s sample even when this one is skipped. gcLastAt starts at long.MinValue / 2, so now -
        // gcLastAt cannot overflow and the 30 s spacing passes on the first call.
        if (now < gcQuietUntil || now - gcLastAt < 30000 || Volatile.Read(ref gcRunning) != 0) return;

        string why;
        // prev > 0 skips the first sample (-1) and failed reads (0). The samples come from the 10
        // s memory check, so a jump from 900 to 1250 MB gives "+350 MB in 10 s".
        if (prev > 0 && privMb - prev > 300) why = $"+{privMb - prev} MB in 10 s";
        else
        {
            var (gcMb, heaps) = MemDiag.Parts();
            var known = gcMb + Math.Max(0, heaps);
            // Negative heap figures count as 0. For example, gc 200 + heaps 100 = 300 known, so
            // only more than 700 MB private triggers a collection.
            if (privMb <= known + 400) return;
            why = $"{privMb - known} MB outside GC {gcMb} + heaps {heaps}";
        }

        gcLastAt = now;
        // Set before queuing so the next 10 s check skips while this collection is still in
        // flight. The finally block always clears it.
        Interlocked.Exchange(ref gcRunning, 1);
        ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            try
            {
                var sw = Stopwatch.StartNew();
                int gen2 = GC.CollectionCount(2);
                GC.Collect(2, GCCollectionMode.Forced, blocking: false);
                while (GC.CollectionCount(2) == gen2 && sw.ElapsedMilliseconds < 10000) Thread.Sleep(50);
                GC.WaitForPendingFinalizers();
                Thread.Sleep(1000);
                var after = MemNums().privMb;
                // If a forced collection frees under 50 MB, further ones are held off for 10
                // minutes (600000 ms).
                if (privMb - after < 50) gcQuietUntil = Environment.TickCount64 + 600000;
                HangLog($"memory gc: before {privMb} MB after {after} MB ({why}; gen2 +{GC.CollectionCount(2) - gen2}, {sw.ElapsedMilliseconds} ms, wc={MemDiag.WriteCombinedMb()} MB)");
            }
            catch { }
            finally { Interlocked.Exchange(ref gcRunning, 0); }
        }, null);
    }

    private void StartHangWatch()
    {
        // Keep Windows from swapping in a "not responding" ghost window while the UI thread is busy.
        try { DisableProcessWindowsGhosting(); } catch { }

        // Must run on the UI thread; UiStackClrMd looks up the stack of the thread with this id.
        uiThreadId = Environment.CurrentManagedThreadId;
        MemDiag.Start();

        long beat = Environment.TickCount64;
        // Remember which dispatcher operation is running.
        Dispatcher.Hooks.OperationStarted += (_, e) => runningOp = e.Operation;
        // Clear only when the finished operation is the one recorded, so a later operation that
        // has already replaced it is kept.
        Dispatcher.Hooks.OperationCompleted += (_, e) => { if (ReferenceEquals(runningOp, e.Operation)) runningOp = null; };
        Dispatcher.Hooks.OperationAborted += (_, e) => { if (ReferenceEquals(runningOp, e.Operation)) runningOp = null; };

        new Thread(() =>
        {
            long logged = 0, deep = 0, lastBeat = Environment.TickCount64, memCheckAt = 0, lastMem = 0;
            string hangWhat = "", hangStack = "";
            bool stillLogged = false;
            while (true)
            {
                Thread.Sleep(1000);
                // Heartbeat: the dispatcher stamps the time when it gets to this.
                try { Dispatcher.BeginInvoke(() => Interlocked.Exchange(ref beat, Environment.TickCount64)); }
                catch { break; }                          // app shutting down

                long now = Environment.TickCount64;
                // The whole PC paused (sleep, or it being starved): the queue could not have progressed, and nobody can have tried anything.
                long seen = Interlocked.Read(ref beat);
                // The loop sleeps 1 s, so a gap over 4 s means this thread itself was not running.
                if (now - lastBeat > 4000)
                    HangLog($"whole PC paused {(now - lastBeat) / 1000.0:N1} s (sleep or system freeze) {Mem()}");
                lastBeat = now;

                // Memory check every 10 s.
                if (now >= memCheckAt)
                {
                    memCheckAt = now + 10000;
                    var m = MemNums();
                    // Restart only above 3000 MB private, only after the first 5 minutes (300000
                    // ms) of this process, and never in HUD preview.
                    if (m.privMb > 3000 && Environment.TickCount64 - startedAt > 300000 && !HudPreview)
                        RestartForMemory(m.privMb);
                    // Log high use at most once every half hour.
                    bool high = m.privMb > 1500 || m.gdi > 5000 || m.user > 5000
                        || (m.pcFree > 0 && m.pcFree < 600);
                    if (high && now - lastMem > 1800000) { lastMem = now; HangLog("memory high " + Mem()); }
                    if (m.privMb > 0) MaybeForceGc(m.privMb, now);
                }

                // Capture the stack as soon as the thread looks stuck, before the 5 s report.
                if (now - seen >= 3000 && logged == 0 && seen != deep)
                {
                    deep = seen;
                    hangStack = UiStack();
                }
                // Report once per stall at 5 s. logged keeps that stall's heartbeat time until the
                // UI answers again.
                if (now - seen >= 5000 && logged == 0)
                {
                    logged = seen;
                    hangWhat = Perf.Current; if (hangWhat == "") hangWhat = "op " + Describe(runningOp);
                    // Reuse the 3 s stack only if it belongs to this same stall; otherwise take a
                    // fresh one.
                    HangLog($"UI hang: no response for {(now - seen) / 1000} s, in \"{(hangWhat == "" ? "?" : hangWhat)}\" {Mem()}\n{(deep == seen ? hangStack : UiStack())}");
                }
                // A hang that lasts a minute gets one more stack sample.
                else if (logged != 0 && logged == seen && !stillLogged && now - seen >= 60000)
                {
                    stillLogged = true;
                    HangLog($"UI still hung after {(now - seen) / 1000} s {Mem()}\n{UiStack()}");
                }
                // A heartbeat under 2 s old ends the stall. The reported time is measured from the
                // last heartbeat before the hang, e.g. logged at 100 s and back at 112.5 s gives
                // 12.5 s.
                if (now - seen < 2000 && logged != 0)
                {
                    HangLog($"UI back after {(now - logged) / 1000d:N1} s (was in \"{(hangWhat == "" ? "?" : hangWhat)}\") {Mem()}");
                    logged = 0;
                    stillLogged = false;
                }
            }
        }) { IsBackground = true, Name = "hang watch" }.Start();
    }

    private static void HangLog(string line)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolriVan");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "error.log"), $"{DateTime.Now:s} {Updater.Current} {line}\n");
        }
        catch { }
        Reporter.Add(line);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        DiscordRpc.Stop();
        // Throws if this thread does not own the mutex, e.g. in a second copy that never acquired
        // it; ignored.
        try { instance?.ReleaseMutex(); } catch { }
        base.OnExit(e);
    }
}
