/*
 * Shows the installer window, built in code, and runs the install when its button is clicked. The
 * constructor stacks the logo, the app name, the version from Updater.Display, a desktop-shortcut
 * checkbox, the target folder from Installer.InstallDir, the install button and a status line. A
 * click awaits Installer.Install with the checkbox value and a callback that writes each progress
 * message into the status line. Success closes the window; an exception puts its message into the
 * same line and re-arms the button for another try.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SolriVan;


/// <summary>
/// The install dialog: logo, version, a desktop shortcut option, the install location and an install button.
/// </summary>
public sealed class InstallWindow : Window
{
    public InstallWindow()
    {
        Title = "ติดตั้ง Unicorn Island"; Width = 420; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Uses the same two-colour vertical gradient as the in-app dialog cards.
        Background = new System.Windows.Media.LinearGradientBrush(
            System.Windows.Media.Color.FromRgb(207, 230, 255), System.Windows.Media.Color.FromRgb(253, 239, 246), 90);
        // If the icon resource cannot be loaded, the exception is swallowed and the window keeps
        // the default icon.
        try { Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/app.ico")); } catch { }

        var stack = new System.Windows.Controls.StackPanel { Margin = new Thickness(26) };
        // A missing logo is skipped the same way, and the rest of the stack still renders.
        try { stack.Children.Add(new System.Windows.Controls.Image { Source = new BitmapImage(new Uri("pack://application:,,,/Assets/ui/logo-round.png")), Width = 110, Height = 110, Margin = new Thickness(0, 0, 0, 12) }); }
        catch { }
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = "Unicorn Island", FontSize = 24, FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 111, 168)) });
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = "แอปเซิร์ฟ The Isle · เวอร์ชัน " + Updater.Display, FontSize = 13,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 14),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105)) });

        // Checked by default; only its state at click time reaches Installer.Install.
        var desktop = new System.Windows.Controls.CheckBox { Content = "สร้างทางลัดบนเดสก์ท็อป", IsChecked = true, FontSize = 14, Margin = new Thickness(0, 0, 0, 6) };
        stack.Children.Add(desktop);
        // The target folder is shown before anything is installed, so the user sees where files
        // will go.
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = $"ติดตั้งที่ {Installer.InstallDir}\nอัปเดตเองอัตโนมัติ ไม่ต้องโหลดใหม่", FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)) });

        // Starts empty and shares one red brush for both progress and error text, since the
        // callback and the catch block write to the same line.
        var status = new System.Windows.Controls.TextBlock { FontSize = 12, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(225, 29, 72)), TextWrapping = TextWrapping.Wrap };
        var go = new System.Windows.Controls.Button { Content = "ติดตั้ง", FontSize = 16, FontWeight = FontWeights.Bold, Height = 42, Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 123, 181)), Cursor = System.Windows.Input.Cursors.Hand };
        go.Click += async (_, _) =>
        {
            // Disabling before the await stops a second click from starting a parallel Install
            // while the first is still running.
            go.IsEnabled = false; go.Content = "กำลังติดตั้ง…";
            // Close only after a successful install; on an error the button is re-enabled so the
            // user can retry.
            try { await Installer.Install(desktop.IsChecked == true, s => status.Text = s); Close(); }
            catch (Exception ex) { status.Text = "ติดตั้งไม่สำเร็จ: " + ex.Message; go.IsEnabled = true; go.Content = "ลองอีกครั้ง"; }
        };
        stack.Children.Add(go);
        // Placed under the button, so messages appear right below where the user clicked.
        stack.Children.Add(status);
        Content = stack;
    }
}
