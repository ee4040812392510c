/*
 * Shows a small topmost strip of hotkey hints built from Settings, which mouse clicks pass through
 * except in move mode. Once the native handle exists, Win32 extended styles make it layered,
 * click-through, non-activating and a tool window. SetMove toggles dragging and saves the final
 * position; Place, run after first render, restores it or uses the bottom-right corner, and
 * KeepClickThrough reapplies lost styles.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace SolriVan
{
    /// <summary>แถบคีย์ลัดเล็กๆ จมุมจอ — ปกติทะลุคลิกได้ ลากได้เมื่อกด Ctrl+F8</summary>
    public sealed class KeyHintWindow : Window
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_LAYERED     = 0x00080000;
        private const int WS_EX_TOOLWINDOW  = 0x00000080;
        private const int WS_EX_NOACTIVATE  = 0x08000000;
        [DllImport("user32.dll")] private static extern int GetWindowLong(nint h, int i);
        [DllImport("user32.dll")] private static extern int SetWindowLong(nint h, int i, int v);

        /// <summary>
        /// Ink colours keycap text; the card border switches from Faint to Moving while the strip
        /// can be dragged.
        /// </summary>
        private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x23, 0x32, 0x5C));
        private static readonly Brush Faint = new SolidColorBrush(Color.FromArgb(128, 0xFF, 0xB7, 0xC9));
        private static readonly Brush Moving = new SolidColorBrush(Color.FromRgb(0xFF, 0x80, 0x97));

        private readonly Settings cfg;
        private readonly StackPanel rows = new() { Orientation = Orientation.Horizontal };
        private readonly Border card;
        /// <summary>
        /// hwnd stays zero until SourceInitialized, and the style calls are skipped until then;
        /// moving is true only in drag mode.
        /// </summary>
        private nint hwnd;
        private bool moving;

        public KeyHintWindow(Settings cfg)
        {
            this.cfg = cfg;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            FontFamily = (FontFamily)Application.Current.FindResource("UiFont");

            card = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 6, 12, 6),
                BorderThickness = new Thickness(1.5),
                Background = new SolidColorBrush(Color.FromArgb(0xB8, 0x23, 0x32, 0x5C)),
                BorderBrush = Faint,
                Child = rows
            };
            Content = new Grid { Margin = new Thickness(6), Children = { card } };

            // Click-through is applied as soon as a native handle exists; Place waits for
            // ContentRendered because it needs ActualWidth and ActualHeight from SizeToContent.
            SourceInitialized += (_, _) => { hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle; SetClickThrough(true); };
            ContentRendered += (_, _) => Place();
            // Dragging is possible only in move mode; otherwise the transparent style lets clicks
            // fall through to the window below.
            MouseLeftButtonDown += (_, _) => { if (moving) DragMove(); };
            Refresh();
        }

        /// <summary>สร้างแถวคีย์ลัดตาม HotkeyLauncher / HotkeyMap / กดพูด + Ctrl+F8</summary>
        public void Refresh()
        {
            // Rebuilds every row from cfg on each call, so it picks up changed hotkeys; each Parse
            // call is given a default combination (F4, F8, Alt+M).
            rows.Children.Clear();
            var launch = Hotkey.Parse(cfg.LauncherHotkey, new Hotkey(ModifierKeys.None, Key.F4));
            var hud = Hotkey.Parse(cfg.HudHotkey, new Hotkey(ModifierKeys.None, Key.F8));
            var map = Hotkey.Parse(cfg.MapHotkey, new Hotkey(ModifierKeys.Alt, Key.M));

            Row(launch.ToString(), "เปิด / ปิดแอป");
            Row(hud.ToString(), "ซ่อน / แสดง HUD");
            Row(map.ToString(), cfg.MapKeyMode == "hold" ? "แผนที่ (กดค้าง)" : "แผนที่");
            if (cfg.VoiceEnabled && cfg.VoiceMode == "push")
                Row(VoiceClient.KeyLabel(cfg.VoiceKey), "กดค้างเพื่อพูด");
            Row("Ctrl+F8", "ย้ายตำแหน่ง HUD");
        }

        private void Row(string key, string what)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(rows.Children.Count == 0 ? 0 : 14, 0, 0, 0) };
            row.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 0, 6, 1),
                MinWidth = 28, Background = Brushes.White,
                Child = new TextBlock { Text = key, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Ink, HorizontalAlignment = HorizontalAlignment.Center }
            });
            row.Children.Add(new TextBlock { Text = what, FontSize = 11.5, Foreground = Brushes.White, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            rows.Children.Add(row);
        }

        private void Place()
        {
            var area = SystemParameters.WorkArea;
            // A negative saved coordinate means none is stored, giving the bottom-right of the
            // work area with an 8 px gap.
            Left = cfg.HintLeft >= 0 ? cfg.HintLeft : area.Right - ActualWidth - 8;
            Top = cfg.HintTop >= 0 ? cfg.HintTop : area.Bottom - ActualHeight - 8;
            // Keeps the strip inside the work area, e.g. a 400 px strip saved at 1800 on a 1920 px
            // area moves to 1520; Math.Max keeps the bounds ordered when the strip is larger than
            // the area, as Math.Clamp throws otherwise.
            Left = Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - ActualWidth));
            Top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - ActualHeight));
        }

        /// <summary>Ctrl+F8 — โหมดลากแถบคีย์ลัด</summary>
        public void SetMove(bool on)
        {
            moving = on;
            // Move mode lifts click-through; leaving it while visible stores Left and Top and
            // saves the settings, so Place restores them later.
            if (hwnd != nint.Zero) SetClickThrough(!on);
            card.BorderBrush = on ? Moving : Faint;
            if (!on && IsVisible) { cfg.HintLeft = Left; cfg.HintTop = Top; cfg.Save(); }
        }

        /// <summary>หลังภาพนิ่งทั้งนอก / ในเซิร์ฟ — ตรึงคลิกทะลุ</summary>
        public void KeepClickThrough()
        {
            if (moving || hwnd == nint.Zero) return;
            // If either WS_EX_LAYERED or WS_EX_TRANSPARENT has been cleared, both are set again.
            if ((GetWindowLong(hwnd, GWL_EXSTYLE) & (WS_EX_LAYERED | WS_EX_TRANSPARENT)) != (WS_EX_LAYERED | WS_EX_TRANSPARENT)) SetClickThrough(true);
        }

        private void SetClickThrough(bool on)
        {
            // Layered, tool-window and no-activate are always added; only the transparent bit,
            // which makes the window ignore mouse input, is toggled.
            int s = GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
            s = on ? s | WS_EX_TRANSPARENT : s & ~WS_EX_TRANSPARENT;
            SetWindowLong(hwnd, GWL_EXSTYLE, s);
        }
    }
}
