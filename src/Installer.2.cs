using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SolriVan;

/// <summary>
/// Per-user install: the exe is copied to %LocalAppData%\SolriVan with Start menu and
/// desktop shortcuts and an uninstall entry. Run with --portable, or already installed, it starts normally.
/// </summary>
public static class Installer
{
    const string AppName = "Unicorn Island";
    const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\UnicornIsland";

    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolriVan");
    public static string InstalledExe => Path.Combine(InstallDir, "SolriVan.exe");
    static string AppIcon => Path.Combine(InstallDir, "UnicornIsland.ico");

    /// <summary>
    /// Writes the app.ico resource into the install dir, for the shortcuts and the uninstall entry.
    /// </summary>
    static void WriteAppIcon()
    {
        var ico = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"));
        if (ico == null) return;
        using var f = File.Create(AppIcon);
        ico.Stream.CopyTo(f);
    }

    static string ExePath => Environment.ProcessPath ?? "";
    static string DesktopLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Unicorn Island.lnk");
    static string StartLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Unicorn Island.lnk");

    /// <summary>
    /// Only an exe running from the install dir counts as installed; a copy run from elsewhere
    /// offers the installer.
    /// </summary>
    public static bool IsInstalled => string.Equals(
        Path.GetFullPath(ExePath), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);

    public static bool Run(string[] args)
    {
        if (args.Contains("--uninstall")) { Uninstall(); return true; }
        // --updated skips the dialog so a restart after a self-update starts normally even if the
        // path check fails.
        if (args.Contains("--portable") || IsInstalled || args.Contains("--updated")) return false; // nothing to do: start normally
        new InstallWindow().ShowDialog();
        return true;
    }

    public static void Install(bool desktop)
    {
        // kill a running installed copy so its exe isn't locked
        foreach (var p in System.Diagnostics.Process.GetProcessesByName("SolriVan"))
        {
            // The current process is skipped because the installer may itself be named
            // SolriVan; MainModule can throw for another user's or an elevated process,
            // which the empty catch swallows.
            try { if (p.Id != Environment.ProcessId && string.Equals(p.MainModule?.FileName, InstalledExe, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(5000); } } catch { }
        }
        Directory.CreateDirectory(InstallDir);
        // This overwrites the existing copy, which only works once any running installed copy has
        // exited.
        File.Copy(ExePath, InstalledExe, true);
        try { WriteAppIcon(); } catch { }
        MakeShortcut(StartLink);
        if (desktop) MakeShortcut(DesktopLink);
        // "Apps & features" entry, so normal windows uninstall works too
        using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            k.SetValue("DisplayName", AppName);
            // Without the written .ico, the icon falls back to the first icon resource inside the
            // exe.
            k.SetValue("DisplayIcon", File.Exists(AppIcon) ? AppIcon : InstalledExe + ",0");
            k.SetValue("DisplayVersion", Updater.Display);
            k.SetValue("Publisher", AppName);
            k.SetValue("InstallLocation", InstallDir);
            k.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
            k.SetValue("NoModify", 1); k.SetValue("NoRepair", 1);
        }
        // The installed copy is launched directly; the caller returns true so this installer
        // process does not keep running.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(InstalledExe) { UseShellExecute = false, WorkingDirectory = InstallDir });
    }

    public static void EnsureDesktopShortcutOnce(Settings cfg)
    {
        if (!IsInstalled) return;
        // the shortcuts point at the .ico, so make sure it is there
        try { if (!File.Exists(AppIcon)) WriteAppIcon(); } catch { }
        // ShortcutDone stops shortcuts the user deleted from being recreated on every start.
        if (cfg.ShortcutDone)
        {
            // shortcuts already exist but may still point at the exe's icon, repoint them once
            if (!cfg.ShortcutIconFixed)
            {
                try
                {
                    if (File.Exists(DesktopLink)) MakeShortcut(DesktopLink);
                    if (File.Exists(StartLink)) MakeShortcut(StartLink);
                }
                catch { }
                // Marked done even when repointing failed, so a failure is never retried.
                cfg.ShortcutIconFixed = true;
                cfg.Save();
            }
            return;
        }
        // Existing shortcuts are never duplicated.
        try { if (!File.Exists(DesktopLink)) MakeShortcut(DesktopLink); if (!File.Exists(StartLink)) MakeShortcut(StartLink); }
        catch { }
        // Both flags are set together because freshly made shortcuts already point at the .ico.
        cfg.ShortcutDone = cfg.ShortcutIconFixed = true; cfg.Save();
    }

    static void MakeShortcut(string path)
    {
        // When the WScript.Shell COM class is missing, no shortcut is created and no error is
        // raised.
        var t = Type.GetTypeFromProgID("WScript.Shell");
        if (t == null) return;
        dynamic shell = Activator.CreateInstance(t);
        dynamic lnk = shell.CreateShortcut(path);
        lnk.TargetPath = InstalledExe;
        lnk.WorkingDirectory = InstallDir;
        lnk.IconLocation = (File.Exists(AppIcon) ? AppIcon : InstalledExe) + ",0";
        lnk.Description = "Unicorn Island · The Isle server app";
        lnk.Save();
    }

    static void Uninstall()
    {
        if (MessageBox.Show("ถอนการติดตั้ง Unicorn Island ออกจากเครื่องนี้?", AppName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Failures are ignored so a missing shortcut or key never blocks the rest of the
        // uninstall.
        foreach (var f in new[] { DesktopLink, StartLink }) try { File.Delete(f); } catch { }
        try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
        // can't delete its own dir, hand that to a detached cmd after this exe has exited
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", $"/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{InstallDir}\"") { CreateNoWindow = true, UseShellExecute = false });
        MessageBox.Show("ถอนการติดตั้งเรียบร้อย", AppName);
    }
}

/// <summary>
/// The install dialog: logo, version, a desktop shortcut option, the install location and an install button.
/// </summary>
public sealed class InstallWindow : Window
{
    public InstallWindow()
    {
        Title = "ติดตั้ง Unicorn Island"; Width = 420; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new System.Windows.Media.LinearGradientBrush(
            System.Windows.Media.Color.FromRgb(207, 230, 255), System.Windows.Media.Color.FromRgb(253, 239, 246), 90);
        try { Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/app.ico")); } catch { }

        var stack = new System.Windows.Controls.StackPanel { Margin = new Thickness(26) };
        try { stack.Children.Add(new System.Windows.Controls.Image { Source = new BitmapImage(new Uri("pack://application:,,,/Assets/ui/logo-round.png")), Width = 110, Height = 110, Margin = new Thickness(0, 0, 0, 12) }); }
        catch { }
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = "Unicorn Island", FontSize = 24, FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 111, 168)) });
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = "แอปเซิร์ฟ The Isle · เวอร์ชัน " + Updater.Display, FontSize = 13,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 14),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105)) });

        var desktop = new System.Windows.Controls.CheckBox { Content = "สร้างทางลัดบนเดสก์ท็อป", IsChecked = true, FontSize = 14, Margin = new Thickness(0, 0, 0, 6) };
        stack.Children.Add(desktop);
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = $"ติดตั้งที่ {Installer.InstallDir}\nอัปเดตเองอัตโนมัติ ไม่ต้องโหลดใหม่", FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)) });

        var status = new System.Windows.Controls.TextBlock { FontSize = 12, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(225, 29, 72)), TextWrapping = TextWrapping.Wrap };
        var go = new System.Windows.Controls.Button { Content = "ติดตั้ง", FontSize = 16, FontWeight = FontWeights.Bold, Height = 42, Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 123, 181)), Cursor = System.Windows.Input.Cursors.Hand };
        go.Click += (_, _) =>
        {
            go.IsEnabled = false; go.Content = "กำลังติดตั้ง…";
            // Close only after a successful install; on an error the button is re-enabled so the
            // user can retry.
            try { Installer.Install(desktop.IsChecked == true); Close(); }
            catch (Exception ex) { status.Text = "ติดตั้งไม่สำเร็จ: " + ex.Message; go.IsEnabled = true; go.Content = "ลองอีกครั้ง"; }
        };
        stack.Children.Add(go);
        stack.Children.Add(status);
        Content = stack;
    }
}
