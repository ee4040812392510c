/*
 * Appends time-stamped diagnostic lines to setup.log under LocalAppData\SolriVan for the installer
 * and for startup. Step is the only writer; Start and Modules each build one summary line and hand
 * it to Step. Every method swallows its own errors, so logging never stops setup or startup.
 */
using System.IO;

namespace SolriVan;

// Leaves a trail of setup and startup stages in %LocalAppData%\SolriVan\setup.log,
// so a run that exits without showing anything still shows how far it got.
public static class SetupLog
{
    public static string File => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolriVan", "setup.log");
    /// <summary>
    /// Serialises appends from different threads so lines do not interleave.
    /// </summary>
    static readonly object gate = new();

    // Append one time-stamped line
    public static void Step(string what)
    {
        try
        {
            lock (gate)
            {
                // Created on every call because logging can start before Install creates the
                // folder.
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                System.IO.File.AppendAllText(File, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {what}\n");
            }
        }
        catch { }
    }

    // DLLs loaded from outside the Windows folder and the .NET shared folder — what the overlay
    // actually pulls in besides itself
    public static void Modules()
    {
        try
        {
            var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Keeps modules outside the Windows folder, off any path containing \.net\, and not
            // the exe itself; empty names are dropped.
            var odd = System.Diagnostics.Process.GetCurrentProcess().Modules.Cast<System.Diagnostics.ProcessModule>()
                .Select(m => m.FileName ?? "")
                .Where(f => f != "" && !f.StartsWith(win, StringComparison.OrdinalIgnoreCase)
                    && !f.Contains(@"\.net\", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(f, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase));
            Step("other dlls: " + string.Join(" ; ", odd));
        }
        catch (Exception e) { Step("other dlls: ? " + e.GetType().Name); }
    }

    // a run divider with where we were: exe path, app version, windows build, runtime, temp space
    public static void Start()
    {
        string build = "?";
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // DisplayVersion is preferred over ReleaseId; a missing value prints as empty text.
            build = $"{k?.GetValue("ProductName")} {k?.GetValue("DisplayVersion") ?? k?.GetValue("ReleaseId")} build {k?.GetValue("CurrentBuildNumber")}.{k?.GetValue("UBR")}";
        }
        catch { }
        string temp = "?";
        // Shifting right by 20 turns bytes into whole megabytes.
        try { temp = $"{new DriveInfo(Path.GetPathRoot(Path.GetTempPath())!).AvailableFreeSpace >> 20} MB free on temp drive"; } catch { }
        Step($"---- start {Environment.ProcessPath} v{Updater.Display} ({Updater.Current}) | {build} | {Environment.OSVersion.Version} {(Environment.Is64BitOperatingSystem ? "x64" : "x86")} | .NET {Environment.Version} | {temp} | shadow stack {ShadowStack()}");
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern bool GetProcessMitigationPolicy(IntPtr process, int policy, out uint flags, IntPtr size);

    static string ShadowStack()
    {
        try
        {
            // Asks for policy 15 into a 4-byte flags value and reports bit 0; a failed call gives
            // "?".
            return GetProcessMitigationPolicy(System.Diagnostics.Process.GetCurrentProcess().Handle, 15, out uint f, 4) ? (f & 1) != 0 ? "on" : "off" : "?";
        }
        catch { return "?"; }
    }
}
