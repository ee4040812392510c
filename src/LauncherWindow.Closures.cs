/*
 * Event handlers for the launcher window live here as small classes, each holding the controls and
 * values one page needs. Most share state on the owning window: the skinEdit map of part name to
 * six-digit hex colour, the selected skinPart, the skinMsg status text, and Page.Content. A common
 * pattern is to change that state, then rebuild the page by assigning SkinPage() to Page.Content.
 * While Previewing is true, handlers also call SkinChanged so the new colours reach the game. The
 * colour wheel converts between screen points and HSV, and the code scope imports shared colour
 * codes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xaml;
using NAudio.Wave;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfPoint = System.Windows.Point;
using WpfVisibility = System.Windows.Visibility;

namespace SolriVan;

public partial class LauncherWindow : Window
{
    private sealed partial class ShopBuyScope
    {
        /// <summary>
        /// Asks for confirmation, disables the button, then posts the purchase; the note and the
        /// success text both depend on the grant prefix.
        /// </summary>
        internal async void BuyClick(object sender, RoutedEventArgs e)
        {
            // Checks the carcass: prefix before slot:, and any other grant falls through to the
            // last note.
            string note = card.grant.StartsWith("carcass:")
                ? "ของจะเข้าช่องเก็บของ กดใช้ได้ตอนอยู่ในเกม"
                : card.grant.StartsWith("slot:")
                    ? "ช่องเก็บไดโนเพิ่ม 1 ช่อง ถาวร"
                    : "หักจากยอดของคุณ แล้วได้ของทันที";
            // Declining returns before the button is disabled or anything is sent.
            if (!Confirm.Ask(card.owner, "ซื้อ \"" + card.name + "\"?", note + "\nซื้อแล้วไม่คืน · กดยอมรับ = ยอมรับข้อตกลงการใช้งาน (game-terms.example/terms)", "ยอมรับข้อตกลงและซื้อ", false, "🛍\uFE0F"))
                return;
            ((UIElement)button).IsEnabled = false;
            // The id is URL-escaped and the pay field is added only when it is not null. The third
            // argument is the message shown on success.
            await card.owner.ShopPost(
                "/api/shop/buy",
                "&id=" + Uri.EscapeDataString(card.id) + (pay != null ? "&pay=" + pay : ""),
                card.grant.StartsWith("carcass:") ? "✓ ซื้อ " + card.name + " แล้ว อยู่ในช่องเก็บของ" : "✓ ได้ " + card.name + " แล้ว");
        }
    }

    private sealed class SkinPageScope
    {
        public LauncherWindow owner;
        public Button apply;
        /// <summary>
        /// Part names that randomizing and code import must not change.
        /// </summary>
        public HashSet<string> locked;
        public bool female;
        /// <summary>
        /// Optional JSON object mapping a part name to an array of allowed colour strings.
        /// </summary>
        public JsonElement? palettes;
        public string cls;
        public TextBlock previewText;

        /// <summary>
        /// Reloads only while the skin page is the current page and the window is visible.
        /// </summary>
        internal async void RefreshTick(object sender, EventArgs e)
        {
            if (owner.current == "skin" && owner.IsVisible)
                await owner.LoadSkin(false, true);
        }

        /// <summary>
        /// Compares only the first item of the pair with the selected part.
        /// </summary>
        internal bool IsCurrentPart((string, string) p)
        {
            return p.Item1 == owner.skinPart;
        }

        internal void PreviewOnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (owner.Previewing) owner.SkinChanged();
        }

        internal void PreviewOnFocusLost(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (owner.Previewing) owner.SkinChanged();
        }

        /// <summary>
        /// The enabled state is read once, when the pill is created, so it changes only when the
        /// page is rebuilt.
        /// </summary>
        internal Button MakePill(string text, string tip)
        {
            var pill = new Button
            {
                Content = text,
                Style = (Style)owner.FindResource("Pill"),
                Height = 30,
                FontSize = 12.5,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 6, 0),
                ToolTip = tip,
                IsEnabled = !owner.SkinSetWaiting
            };
            return pill;
        }

        /// <summary>
        /// Toggles the preview; when one is running, the reload starts only after the cancel call
        /// has completed.
        /// </summary>
        internal async void PreviewClick(object sender, RoutedEventArgs e)
        {
            if (owner.Previewing)
            {
                await owner.SkinCall("/cancel", "กลับเป็นสีเดิมแล้ว");
                await owner.LoadSkin(true, false);
            }
            else
            {
                await owner.SkinCall("/preview", "กำลังลองในเกม — ไดโนจะกระพริบเกิดใหม่ตรงที่เดิมพร้อมสีใหม่");
            }
        }

        internal async void ApplyClick(object sender, RoutedEventArgs e)
        {
            // Disabled before the await, so a second click during the call cannot start another
            // apply.
            apply.IsEnabled = false;
            await owner.ApplySkin();
        }

        internal void RandomizeClick(object sender, RoutedEventArgs e)
        {
            // ToList takes a snapshot of the keys before their values are overwritten inside the
            // loop.
            foreach (string part in owner.skinEdit.Keys.ToList())
            {
                if (locked.Contains(part)) continue;
                if (female && part == "MaleDisplayColor") continue;
                // A palette with at least one entry gives a random pick; a null string keeps the
                // current value.
                if (palettes is JsonElement pal && pal.TryGetProperty(part, out var choices) && choices.GetArrayLength() > 0)
                {
                    owner.skinEdit[part] = choices[Random.Shared.Next(choices.GetArrayLength())].GetString() ?? owner.skinEdit[part];
                    continue;
                }
                // A part listed in the palettes with an empty array keeps its colour rather than
                // getting a free random one.
                if (palettes is JsonElement known && known.TryGetProperty(part, out _)) continue;
                // Parts with no palette get three random bytes as uppercase hex, e.g. 255, 0, 16
                // gives FF0010.
                owner.skinEdit[part] = $"{Random.Shared.Next(256):X2}{Random.Shared.Next(256):X2}{Random.Shared.Next(256):X2}";
            }
            owner.skinMsg = "";
            owner.Page.Content = owner.SkinPage();
            if (owner.Previewing) owner.SkinChanged();
        }

        internal async void ResetClick(object sender, RoutedEventArgs e)
        {
            owner.skinMsg = "";
            await owner.LoadSkin(true, false);
        }

        internal void ToggleCodeClick(object sender, RoutedEventArgs e)
        {
            owner.skinCodeOpen = !owner.skinCodeOpen;
            owner.Page.Content = owner.SkinPage();
        }

        internal async void ForgetClick(object sender, MouseButtonEventArgs e)
        {
            if (owner.SkinSetWaiting) return;
            await owner.ForgetSkin();
        }

        /// <summary>
        /// Shows the countdown while time remains, e.g. 4.2 s left is shown as 5 through
        /// Math.Ceiling.
        /// </summary>
        internal void UpdatePreviewText()
        {
            var left = owner.previewEnd - DateTime.UtcNow;
            previewText.Visibility = left > TimeSpan.Zero ? WpfVisibility.Visible : WpfVisibility.Collapsed;
            previewText.Text = "👁 กำลังลองในเกม · เหลือ " + ((int)Math.Ceiling(left.TotalSeconds)) + " วิ · กด \"ใช้สีนี้ในเกม\" เพื่อเก็บไว้ · เลือกสีอื่นแล้วเปลี่ยนในเกมทันที";
            // previewEnd is reset to MinValue, so expiry reloads only once; the reload is not
            // awaited.
            if (left <= TimeSpan.Zero && owner.previewEnd != DateTime.MinValue)
            {
                owner.previewEnd = DateTime.MinValue;
                owner.skinMsg = "หมดเวลาลอง — กลับเป็นสีเดิมแล้ว";
                _ = owner.LoadSkin(true, false);
            }
        }

        internal void PreviewTick(object sender, EventArgs e)
        {
            // Stops the timer once the skin page is no longer current, so it does not keep ticking
            // elsewhere.
            if (owner.current != "skin") { owner.skinTick?.Stop(); return; }
            if (owner.IsVisible) UpdatePreviewText();
        }
    }

    /// <summary>
    /// Selecting a part rebuilds the page around it.
    /// </summary>
    private sealed class SkinPartScope
    {
        public string part;
        public SkinPageScope scope;

        internal void PartClick(object sender, MouseButtonEventArgs e)
        {
            scope.owner.skinPart = part;
            scope.owner.Page.Content = scope.owner.SkinPage();
        }
    }

    /// <summary>
    /// Hue is in degrees 0–360, sat and val run 0–1, and the wheel is centred at (105,105) with
    /// radius 103.
    /// </summary>
    private sealed class ColorWheelScope
    {
        public double hue;
        public double sat;
        public Ellipse dot;
        public Border brightBar;
        public double val;
        public Border swatch;
        public TextBox hexBox;
        public Slider bright;
        public Grid wheelGrid;
        public SkinPageScope scope;

        internal void PlaceDot()
        {
            // Converts polar to margins and flips y because screen y grows downward. Example: hue
            // 90, sat 1 gives margins (97, -6). The bar shades from black to this hue at full
            // brightness.
            double angle = hue * Math.PI / 180;
            double radius = sat * 103;
            dot.Margin = new Thickness(105 + Math.Cos(angle) * radius - 8, 105 - Math.Sin(angle) * radius - 8, 0, 0);
            brightBar.Background = new LinearGradientBrush(WpfColors.Black, FromHsv(hue, sat, 1), 0);
        }

        /// <summary>
        /// Writes the colour to the selected part and the swatch. fromHex skips rewriting the hex
        /// box so the user's typing is left alone.
        /// </summary>
        internal void Commit(bool fromHex = false)
        {
            WpfColor color = FromHsv(hue, sat, val);
            string hex = $"{color.R:X2}{color.G:X2}{color.B:X2}";
            scope.owner.skinEdit[scope.owner.skinPart] = hex;
            swatch.Background = new SolidColorBrush(color);
            if (!fromHex) hexBox.Text = "#" + hex;
            PlaceDot();
            scope.owner.SkinLive(scope.owner.skinPart);
        }

        /// <summary>
        /// Inverse of PlaceDot. Example: point (208,105) gives x 103 and y 0, so hue is 0 and sat
        /// is 1. Adding 360 before the modulo keeps the hue in [0,360). Sat is capped at 1, so
        /// points past the rim give full saturation.
        /// </summary>
        internal void PickAt(WpfPoint p)
        {
            double x = p.X - 105;
            double y = 105 - p.Y;
            hue = (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
            sat = Math.Min(1, Math.Sqrt(x * x + y * y) / 103);
            // A near-black brightness is raised to 1, so picking a hue gives a visible colour.
            if (val < 0.05)
            {
                val = 1;
                bright.Value = 1;
            }
            Commit(false);
        }

        internal void WheelDown(object sender, MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps drags that leave the grid updating through WheelMove.
            wheelGrid.CaptureMouse();
            PickAt(e.GetPosition(wheelGrid));
        }

        internal void WheelMove(object sender, MouseEventArgs e)
        {
            if (wheelGrid.IsMouseCaptured) PickAt(e.GetPosition(wheelGrid));
        }

        internal void WheelUp(object sender, MouseButtonEventArgs e)
        {
            wheelGrid.ReleaseMouseCapture();
            // The game is updated once on release, not on every move.
            if (scope.owner.Previewing) scope.owner.SkinChanged();
        }

        internal void BrightChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            val = e.NewValue;
            Commit(false);
        }

        internal void HexChanged(object sender, TextChangedEventArgs e)
        {
            string text = hexBox.Text.Trim().TrimStart('#');
            // Reacts only to keyboard input and to exactly six hex digits once '#' is removed, so
            // text that Commit sets itself is ignored.
            if (!hexBox.IsKeyboardFocused || !Regex.IsMatch(text, "^[0-9A-Fa-f]{6}$")) return;
            var hsv = ToHsv(Hex(text));
            hue = hsv.Item1;
            sat = hsv.Item2;
            val = hsv.Item3;
            bright.Value = val;
            Commit(true);
        }
    }

    private sealed class SkinCodeScope
    {
        public string myCode;
        public TextBox codeBox;
        public SkinPageScope scope;

        internal void CopyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The class name is added after the code in parentheses; a clipboard failure is
                // shown as a message instead of an error.
                Clipboard.SetText(myCode + "  (" + scope.cls + ")");
                scope.owner.skinMsg = "✓ คัดลอกโค้ดสีแล้ว วางส่งให้เพื่อนได้เลย";
            }
            catch
            {
                scope.owner.skinMsg = "คัดลอกไม่สำเร็จ ลองอีกครั้ง";
            }
            scope.owner.Page.Content = scope.owner.SkinPage();
        }

        internal void CodeChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the typed text on the window so it survives page rebuilds.
            scope.owner.skinCodeInput = codeBox.Text;
        }

        internal void LoadCodeClick(object sender, RoutedEventArgs e)
        {
            var parsed = ReadSkinCode(codeBox.Text);
            if (parsed == null)
            {
                scope.owner.skinMsg = "โค้ดสีไม่ถูกต้อง ต้องขึ้นต้นด้วย UNI-";
                scope.owner.Page.Content = scope.owner.SkinPage();
                return;
            }
            int skipped = 0;
            // Only parts present in skinEdit are taken. Locked parts, and MaleDisplayColor on a
            // female, are counted as skipped.
            foreach (var (key, value) in parsed.Value.Item1)
            {
                if (!scope.owner.skinEdit.ContainsKey(key)) continue;
                if (scope.locked.Contains(key) || scope.female && key == "MaleDisplayColor")
                    skipped++;
                else
                    scope.owner.skinEdit[key] = value;
            }
            // The pattern is used only when the class has a known count and the pattern is below
            // it; a pattern equal to BodyPattern is stored as null.
            if (parsed.Value.Item2 is int pattern && scope.owner.patternCount.TryGetValue(scope.cls, out int count) && pattern < count)
                scope.owner.skinPattern = pattern != scope.owner.BodyPattern ? (int?)pattern : null;
            scope.owner.skinMsg = "ใส่สีจากโค้ดบนโมเดลแล้ว · กด 👁 ลองในเกม หรือ 🎨 ใช้สีนี้ในเกม" + (skipped > 0 ? $" (ข้าม {skipped} ส่วนที่เกมล็อกไว้)" : "");
            scope.owner.Page.Content = scope.owner.SkinPage();
            if (scope.owner.Previewing) scope.owner.SkinChanged();
        }
    }

    private sealed class SwatchScope
    {
        public LauncherWindow owner;
        public List<(Border, string)> cells;

        internal void MarkSelected()
        {
            // A part with no colour compares against the empty string, so normally no cell is
            // marked.
            string current = owner.skinEdit.GetValueOrDefault(owner.skinPart, "");
            foreach (var cell in cells)
            {
                Border border = cell.Item1;
                bool selected = string.Equals(cell.Item2, current, StringComparison.OrdinalIgnoreCase);
                // The selected cell gets a dark border 3 thick and every other cell a white border
                // 1 thick, with case ignored.
                border.BorderThickness = new Thickness(selected ? 3 : 1);
                border.BorderBrush = new SolidColorBrush(selected ? WpfColor.FromRgb(30, 41, 59) : WpfColors.White);
            }
        }
    }

    private sealed class SwatchCellScope
    {
        public string hx;
        public SwatchScope swatches;

        /// <summary>
        /// Stores the cell's hex for the selected part, re-marks the cells, shows the change live,
        /// and pushes it to the game while previewing.
        /// </summary>
        internal void CellClick(object sender, MouseButtonEventArgs e)
        {
            swatches.owner.skinEdit[swatches.owner.skinPart] = hx;
            swatches.MarkSelected();
            swatches.owner.SkinLive(swatches.owner.skinPart);
            if (swatches.owner.Previewing) swatches.owner.SkinChanged();
        }
    }

    private sealed class SteamScope
    {
        public string steam;
        public System.Windows.Shapes.Path icon;
        public SolidColorBrush soft;

        /// <summary>
        /// If the clipboard fails, nothing changes. Otherwise a green tick shows for 1500 ms before
        /// the copy icon and soft stroke come back.
        /// </summary>
        internal async void CopyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(steam);
            }
            catch
            {
                return;
            }
            icon.Data = TickIcon;
            icon.Stroke = new SolidColorBrush(WpfColor.FromRgb(15, 138, 85));
            icon.StrokeThickness = 2.6;
            await Task.Delay(1500);
            icon.Data = CopyIcon;
            icon.Stroke = soft;
            icon.StrokeThickness = 2;
        }

        internal void OpenProfileClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the Steam community profile for the id through the shell, and any failure
                // is ignored.
                Process.Start(new ProcessStartInfo("https://steamcommunity.com/profiles/" + steam) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }

    private sealed partial class GzMixScope
    {
        public LauncherWindow owner;
        public string running;
        public string[] parts;
        public string rawStyle;

        internal bool IsMixedRowField(string f)
        {
            // True only when the field is a row field and has an entry in gzMix; callers need this
            // before FieldColor, whose indexer needs the key.
            return owner.GzRowFields.Contains(f) && owner.gzMix.ContainsKey(f);
        }

        internal (string, WpfColor) FieldColor(string f)
        {
            // If no GzSets entry matches the mix value, FirstOrDefault returns a default tuple, so
            // the colour is default(Color).
            return (f, GzSets.FirstOrDefault(g => g.Item1 == owner.gzMix[f]).Item3);
        }
    }
}
