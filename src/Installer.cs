/*
 * Installs, repairs and removes the app for the current user, asking for elevation only to run the
 * .NET desktop runtime installer. Run is the startup gate: --uninstall goes to Uninstall, an
 * installed copy (or one started with --portable or --updated) starts normally, and any other run
 * shows the install window modally. Install stops the running installed copy and adds the runtime
 * when it is absent. It then downloads and hash-checks the exe into InstallDir, writes the icon,
 * shortcuts and per-user Add/Remove key, and launches that copy. On later runs,
 * EnsureDesktopShortcutOnce and EnsureUninstallLink repair shortcuts, using the ShortcutDone and
 * ShortcutIconFixed flags kept in Settings.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace SolriVan;

// The exe IS the installer: it puts itself in its installed home — runtime check, file,
// shortcuts, Add/Remove entry — and launches.
public static class Installer
{
    const string AppName = "ObdaLia";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObdaLia";
    // The CDN first; the server itself is the fallback
    const string CdnBase = "https://downloads.example";
    // The community server itself (Settings.Server), the second download source.
    static string Direct => Settings.Load().Server.TrimEnd('/');
    /// <summary>
    /// Fetched by InstallRuntime only when HasDesktopRuntime finds no 9.x folder.
    /// </summary>
    const string RuntimeUrl = "https://aka.ms/dotnet/9.0/windowsdesktop-runtime-win-x64.exe";

    // %LocalAppData%\SolriVan — home of the installed binary
    public static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolriVan");
    /// <summary>
    /// Target of the download, every shortcut, the registry UninstallString and the IsInstalled
    /// comparison.
    /// </summary>
    public static string InstalledExe => Path.Combine(InstallDir, "SolriVan.exe");
    /// <summary>
    /// Shortcuts and DisplayIcon fall back to the exe's own icon when this file is absent.
    /// </summary>
    static string AppIcon => Path.Combine(InstallDir, "ObdaLia.ico");

    /// <summary>
    /// Copies the icon embedded as an application resource over AppIcon; when the resource is not
    /// found, the file is left untouched.
    /// </summary>
    static void WriteAppIcon()
    {
        var src = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"));
        if (src == null) return;
        using var f = File.Create(AppIcon);
        src.Stream.CopyTo(f);
    }
    static string ExePath => Environment.ProcessPath ?? "";
    static string DesktopLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");
    static string StartLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk");
    static string UninstallLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ถอนการติดตั้ง ObdaLia.lnk");
    static string SettingsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolriVan");

    // Recreate the uninstall shortcut when an installed copy is missing it
    public static void EnsureUninstallLink()
    {
        // Only an installed copy creates it, so no shortcut points at an exe that is not in
        // InstallDir; any failure is ignored so startup continues.
        try { if (IsInstalled && !File.Exists(UninstallLink)) MakeShortcut(UninstallLink, "--uninstall", "ถอนการติดตั้ง ObdaLia"); }
        catch { }
    }

    // Is this process running from the installed location?
    public static bool IsInstalled => string.Equals(Path.GetFullPath(ExePath), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);

    // true = the install window ran: the CALLER should return, so nothing
    // below runs in the not-yet-installed copy
    public static bool Run(string[] args)
    {
        // Also reached from the installed copy through the uninstall shortcut and the Add/Remove
        // UninstallString; true makes the caller exit afterwards.
        if (args.Contains("--uninstall")) { Uninstall(); return true; }
        // --updated skips the dialog so a restart after a self-update starts normally even if the
        // path check fails.
        if (args.Contains("--portable") || IsInstalled || args.Contains("--updated")) return false; // nothing to do: start normally
        SetupLog.Step("install window: creating");
        var window = new InstallWindow();
        window.ContentRendered += (_, _) =>
        {
            SetupLog.Step("install window: shown");
            SetupLog.Modules();
        };
        // Blocks until the window closes; the surrounding log steps show whether the window ever
        // rendered.
        window.ShowDialog();
        SetupLog.Step("install window: closed");
        return true;
    }

    public static async Task Install(bool desktop, Action<string> status)
    {
        // Release the installed file first — the copy below can't overwrite a running exe
        foreach (var p in Process.GetProcessesByName("SolriVan"))
            try
            {
                // Kills only other processes whose main module is the installed file, so this
                // process and copies run from elsewhere survive; MainModule can throw for
                // processes it cannot open, which the catch absorbs.
                if (p.Id != Environment.ProcessId && string.Equals(p.MainModule?.FileName, InstalledExe, StringComparison.OrdinalIgnoreCase))
                {
                    p.Kill();
                    // The wait of up to 5 seconds lets the file handle go before DownloadApp moves
                    // the new exe over it.
                    p.WaitForExit(5000);
                }
            }
            catch { }

        Directory.CreateDirectory(InstallDir);
        // The desktop runtime is installed only when it is missing
        bool hasRuntime = HasDesktopRuntime();
        SetupLog.Step($"install: desktop runtime 9 present = {hasRuntime}");
        // InstallRuntime throws when the runtime still cannot be found, so nothing after this line
        // runs in that case.
        if (!hasRuntime) await InstallRuntime(status);
        SetupLog.Step("install: downloading the app");
        string version = await DownloadApp(status);
        SetupLog.Step("install: app " + version + " in place");

        status.Invoke("กำลังสร้างทางลัด…");
        // The icon is written out as a plain .ico file for the shortcuts and the Add/Remove entry
        try { WriteAppIcon(); } catch { }
        // Each shortcut has its own try, so one failure does not stop the rest or the registry
        // entry.
        try { MakeShortcut(StartLink, desc: "ObdaLia · The Isle server app"); } catch { }
        try { MakeShortcut(UninstallLink, "--uninstall", "ถอนการติดตั้ง ObdaLia"); } catch { }
        if (desktop) try { MakeShortcut(DesktopLink, desc: "ObdaLia · The Isle server app"); } catch { }

        // HKCU needs no elevation; CreateSubKey also opens an existing key, so a reinstall
        // overwrites the values.
        using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            k!.SetValue("DisplayName", AppName);
            // The ",0" form points at icon index 0 inside the exe.
            k.SetValue("DisplayIcon", File.Exists(AppIcon) ? AppIcon : InstalledExe + ",0");
            k.SetValue("DisplayVersion", version);
            k.SetValue("Publisher", AppName);
            k.SetValue("InstallLocation", InstallDir);
            // Quoted because the path may contain spaces; the argument leads back into Run's
            // uninstall branch.
            k.SetValue("UninstallString", "\"" + InstalledExe + "\" --uninstall");
            // Setting NoModify and NoRepair to 1 leaves only the Uninstall action in Add/Remove.
            k.SetValue("NoModify", 1);
            k.SetValue("NoRepair", 1);
        }

        SetupLog.Step("install: shortcuts + registry done, starting the app");
        // That copy passes the IsInstalled check, so its Run returns false and it starts normally.
        Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = false, WorkingDirectory = InstallDir });
    }

    static bool HasDesktopRuntime()
    {
        // Only the default Program Files dotnet location is checked; a folder named like "9.0.4"
        // counts, while "8.0.11" does not.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.WindowsDesktop.App");
        // Any IO error counts as missing, which leads to a runtime install.
        try { return Directory.Exists(dir) && Directory.GetDirectories(dir).Any(d => Path.GetFileName(d).StartsWith("9.")); }
        catch { return false; }
    }

    // Shared by both the .NET runtime and the app itself: stream to a file,
    // reporting percent (or MB when the size isn't known)
    static async Task Download(HttpClient http, string url, string to, string what, Action<string> status)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body streams to disk instead
        // of being buffered in memory.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // A missing Content-Length becomes 0, which switches the status to megabytes.
        var total = resp.Content.Headers.ContentLength ?? 0L;
        long got = 0;
        await using var src = await resp.Content.ReadAsStreamAsync();
        await using var dst = File.Create(to);
        var buf = new byte[81920];
        for (int n; (n = await src.ReadAsync(buf)) > 0;)
        {
            await dst.WriteAsync(buf.AsMemory(0, n));
            got += n;
            // With a total of 40,000,000 bytes and 10,000,000 received, the status shows 25%;
            // without a length, 5,242,880 bytes >> 20 shows 5 MB. Status is reported after every
            // chunk of up to 81,920 bytes.
            status.Invoke(total > 0 ? $"กำลังโหลด{what}… {got * 100 / total}%" : $"กำลังโหลด{what}… {got >> 20} MB");
        }
    }

    static async Task InstallRuntime(Action<string> status)
    {
        // Microsoft's own redirector of the latest official installer
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // A fixed temp name means a rerun overwrites any earlier download.
        var file = Path.Combine(Path.GetTempPath(), "windowsdesktop-runtime-9-win-x64.exe");
        await Download(http, RuntimeUrl, file, " .NET 9", status);
        status.Invoke("กำลังติดตั้ง .NET 9… (กด Yes ถ้า Windows ถาม)");
        SetupLog.Step("install: .NET 9 downloaded, running its installer");
        Process p;
        // The runas verb triggers the UAC prompt; refusing it raises Win32Exception, which becomes
        // the message shown to the user.
        try { p = Process.Start(new ProcessStartInfo(file, "/install /quiet /norestart") { UseShellExecute = true, Verb = "runas" })!; }
        catch (System.ComponentModel.Win32Exception) { throw new Exception("ต้องกด Yes ให้ Windows ติดตั้ง .NET 9 ก่อน"); }
        await p.WaitForExitAsync();
        // The installer file is deleted after it exits, whatever the outcome.
        try { File.Delete(file); } catch { }
        // A code outside the accepted set still passes if the runtime folder now exists.
        SetupLog.Step($"install: .NET 9 installer exit code {p.ExitCode}");
        // 1638 = a runtime this new or newer is already installed, 3010 = reboot required (fine too)
        if (p.ExitCode is not (0 or 1638 or 3010) && !HasDesktopRuntime())
            throw new Exception($"ติดตั้ง .NET 9 ไม่สำเร็จ (code {p.ExitCode})");
    }

    // Download + verify + put in place. version.json supplies the sha and the
    // installed version label.
    static async Task<string> DownloadApp(Action<string> status)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // The CDN is tried first; the when filter catches only CDN failures, so an error from the
        // server itself propagates to Install's caller.
        foreach (var server in new[] { CdnBase, Direct })
            try
            {
                status.Invoke("กำลังเชื่อมต่อเซิร์ฟ…");
                // The tick count makes every request URL unique, so no cache can serve an old
                // version.json.
                var info = JsonDocument.Parse(await http.GetStringAsync($"{server}/overlay/version.json?t={DateTime.UtcNow.Ticks}")).RootElement;
                var sha = info.GetProperty("sha256").GetString()!.ToLowerInvariant();
                // Downloading beside the target means a failed or mismatched download never
                // replaces the installed exe.
                var tmp = InstalledExe + ".new";
                // The first 12 hex characters of the expected hash give each build its own URL for
                // caches.
                await Download(http, server + "/overlay/SolriVan.exe?v=" + sha.Substring(0, 12), tmp, "แอป", status);
                string hash;
                using (var fs = File.OpenRead(tmp))
                    hash = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
                // Both sides are lowercase hex; on a mismatch the temp file is removed and the
                // throw moves on to the next server or out to the caller.
                if (hash != sha) { File.Delete(tmp); throw new InvalidDataException("ไฟล์ที่โหลดมาไม่ครบ ลองใหม่อีกครั้ง"); }
                // Overwriting works because Install already stopped the running installed copy.
                File.Move(tmp, InstalledExe, true);
                var display = info.TryGetProperty("display", out var d) ? d.GetString() : null;
                // A non-empty "display" wins; an empty or missing one falls back to "version", or
                // to "" when that is null.
                return display is { Length: > 0 } ? display : info.GetProperty("version").GetString() ?? "";
            }
            catch (Exception ex) when (server == CdnBase) { SetupLog.Step($"install: {CdnBase} failed ({ex.GetType().Name}: {ex.Message}), trying the server itself"); }
        // Every loop pass either returns or throws, so this line only gives the method a final
        // exit.
        throw new InvalidOperationException("unreachable");
    }

    // Self-heal the shortcuts of an installed copy: rewrite the icon file when the bundled one
    // differs in size, refresh existing shortcuts after an icon change or once for the icon fix,
    // and create missing desktop/Start shortcuts once.
    public static void EnsureDesktopShortcutOnce(Settings cfg)
    {
        // Portable and not-yet-installed runs never touch shortcuts.
        if (!IsInstalled) return;
        bool iconChanged = false;
        try
        {
            var res = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"));
            // Size is 0 when the resource is missing, which skips the rewrite below.
            var size = res?.Stream.Length ?? 0;
            if (res == null) { }
            else res.Stream.Dispose();
            if (size > 0)
            {
                // Only the length is compared, so a different icon with the same byte count is not
                // detected.
                if (!File.Exists(AppIcon) || new FileInfo(AppIcon).Length != size)
                {
                    // Counts as a change only when an old file existed; writing the icon for the
                    // first time is not a change.
                    iconChanged = File.Exists(AppIcon);
                    WriteAppIcon();
                }
            }
        }
        catch { }
        // Refresh whenever this launch wrote a NEW icon over an old one
        if (iconChanged && cfg.ShortcutDone)
        {
            try
            {
                if (File.Exists(DesktopLink)) MakeShortcut(DesktopLink, desc: "ObdaLia · The Isle server app");
                if (File.Exists(StartLink)) MakeShortcut(StartLink, desc: "ObdaLia · The Isle server app");
            }
            catch { }
        }
        // After the first pass, shortcuts are never recreated here; only the one-time icon refresh
        // can still run.
        if (cfg.ShortcutDone)
        {
            if (!cfg.ShortcutIconFixed)
            {
                try
                {
                    if (File.Exists(DesktopLink)) MakeShortcut(DesktopLink, desc: "ObdaLia · The Isle server app");
                    if (File.Exists(StartLink)) MakeShortcut(StartLink, desc: "ObdaLia · The Isle server app");
                }
                catch { }
                cfg.ShortcutIconFixed = true;
                cfg.Save();
            }
            return;
        }
        try
        {
            // Only missing shortcuts are created; because the flag is saved afterwards, a shortcut
            // the user deletes later stays deleted.
            if (!File.Exists(DesktopLink)) MakeShortcut(DesktopLink, desc: "ObdaLia · The Isle server app");
            if (!File.Exists(StartLink)) MakeShortcut(StartLink, desc: "ObdaLia · The Isle server app");
        }
        catch { }
        // Both flags are set here, so a fresh install never runs the icon-fix pass.
        cfg.ShortcutDone = cfg.ShortcutIconFixed = true;
        cfg.Save();
    }

    /// <summary>
    /// Always targets InstalledExe and overwrites any .lnk already at path.
    /// </summary>
    static void MakeShortcut(string path, string args = "", string desc = "ObdaLia · The Isle server app")
    {
        // Instantiating the COM class and casting it exposes the IShellLinkW calls; the finally
        // releases it even when Save throws.
        var sh = (IShellLinkW)new ShellLinkObject();
        try
        {
            sh.SetPath(InstalledExe);
            if (args != "") sh.SetArguments(args);
            sh.SetWorkingDirectory(InstallDir);
            sh.SetIconLocation(File.Exists(AppIcon) ? AppIcon : InstalledExe, 0);
            sh.SetDescription(desc);
            ((IPersistFile)sh).Save(path, true);
        }
        finally { Marshal.FinalReleaseComObject(sh); }
    }

    /// <summary>
    /// The Guid identifies the COM class that new creates.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")] class ShellLinkObject { }

    /// <summary>
    /// Members map to native vtable slots by position, so their order must stay as declared, unused
    /// getters included; removing or reordering them would call the wrong native method.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        void GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, IntPtr findData, uint flags);
        void GetIDList(out IntPtr pidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int cch, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relPath, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    // Remove everything, delete itself, leave quietly
    static void Uninstall()
    {
        // Declining here leaves everything untouched.
        if (!Confirm.Ask(null, "ถอนการติดตั้ง ObdaLia?", "ลบแอปออกจากเครื่องนี้ รวมทางลัดบนเดสก์ท็อปและเมนู Start", "ถอนการติดตั้ง")) return;

        // Unlike Install, this kills every SolriVan process except itself, whatever path it runs
        // from.
        foreach (var p in Process.GetProcessesByName("SolriVan"))
            try { if (p.Id != Environment.ProcessId) { p.Kill(); p.WaitForExit(5000); } } catch { }

        // This answer decides only whether SettingsDir is removed; InstallDir is always removed.
        var deleteData = Confirm.Ask(null, "ลบการตั้งค่าและบัญชีที่บันทึกไว้ด้วยไหม?", "ปุ่มลัด หน้าตา HUD เสียง และการเข้าสู่ระบบ Steam ในเครื่องนี้\nไม่ลบ = ติดตั้งใหม่ภายหลังแล้วใช้ต่อได้เลย (ไดโน คลัง และเงินอยู่บนเซิร์ฟ ไม่หายทั้งสองแบบ)", "ลบด้วย");

        foreach (var f in new[] { DesktopLink, StartLink, UninstallLink })
            try { File.Delete(f); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); } catch { }

        // The folders go after a short wait, from a hidden shell. The last dialog comes first, so
        // this exe has exited and let go of its file when the wait ends.
        var dataDirs = deleteData ? " & rmdir /s /q \"" + SettingsDir + "\"" : "";
        // "&" runs each command whether or not the previous one succeeded, so the settings folder
        // is removed even if removing the install folder fails.
        var cmd = "timeout /t 2 /nobreak >nul & rmdir /s /q \"" + InstallDir + "\"" + dataDirs;

        Confirm.Info(null, "ถอนการติดตั้งเรียบร้อย", "ขอบคุณที่เล่นกับ ObdaLia", "👋");

        // Not waited on; Run then returns true, so this exe exits while the hidden shell waits.
        Process.Start(new ProcessStartInfo("cmd.exe", "/c " + cmd)
        { CreateNoWindow = true, UseShellExecute = false });
    }
}
