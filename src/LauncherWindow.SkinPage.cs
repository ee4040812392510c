/*
 * Builds the skin-color page from the latest server reply held in skin, and rebuilds the whole
 * tree each time the chosen part changes. Several fields are shared across rebuilds: skinEdit maps
 * each part to a lowercase six-digit hex, skinPart is the part being edited, and skinMsg carries
 * status text. The page stops early when there is no valid key, no loaded data, or no dino class
 * in the reply. Otherwise it shows the parts in the left column and, in the right column, the
 * palette, an optional RGB editor for VIP or admin, the action buttons and a preview countdown.
 * Every edit writes into skinEdit and then calls SkinChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace SolriVan;

public partial class LauncherWindow : Window
{

    /// <summary>
    /// Each call returns a new element tree, so a caller refreshes the page by assigning the result
    /// to Page.Content again.
    /// </summary>
    private UIElement SkinPage()
    {
        // The poll timer is created only on the first build and survives rebuilds, so it calls
        // LoadSkin(true) every 5 seconds without stacking extra timers.
        if (skinPoll == null)
        {
            skinPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            skinPoll.Tick += (_, _) => LoadSkin(true);
            skinPoll.Start();
            // Loads once right away so the first data does not wait a full 5-second interval.
            LoadSkin(true);
        }
        var stack = new StackPanel();
        var card = Section("🎨", "สีสกิน");
        // ไม่มี key อิง Steam ใช้ไม่ได้
        if (!System.Text.RegularExpressions.Regex.IsMatch(cfg.Key ?? "", "^[0-9a-f]{48}$"))
        {
            card.Children.Add(T("ต้องเข้าสู่ระบบด้วย Steam ก่อนถึงจะเปลี่ยนสีได้", 14, FontWeights.SemiBold, null));
            stack.Children.Add(Card(card));
            return stack;
        }

        // Until skin holds a JsonElement, the card shows skinMsg, or a loading text when skinMsg
        // is empty.
        if (skin is not JsonElement s)
        {
            card.Children.Add(T(skinMsg == "" ? "กำลังโหลด…" : skinMsg, 14, FontWeights.SemiBold, Soft));
            stack.Children.Add(Card(card));
            return stack;
        }

        // GetProperty throws if "admin" is missing, so the reply must always carry it; vip falls
        // back to admin when "rgb" is absent.
        var admin = s.GetProperty("admin").GetBoolean();
        // ส่วนเกิน VIP = rgb เท่านั้น (แอดมินก็ได้ เพราะเป็น VIP ขึ้นไป) — สีทั่วไปทุก role เลือกได้หมด
        var vip = s.TryGetProperty("rgb", out var rgbEl) ? rgbEl.GetBoolean() : admin;
        var cooldown = s.GetProperty("cooldownMs").GetInt64();
        // ยังไม่มีข้อมูลไดโนในเกม — ต้องบอกให้รู้ว่าเกิดในเกมก่อน
        if (!s.TryGetProperty("cls", out var clsEl))
        {
            card.Children.Add(T("ยังไม่เจอไดโนของคุณในเกม — เกิดในเกมก่อน แล้วหน้านี้จะโหลดสีปัจจุบันให้เอง", 14, FontWeights.SemiBold, Soft));
            stack.Children.Add(Card(card));
            return stack;
        }
        var cls = clsEl.GetString() ?? "";
        // The role text is fixed in this line; the real remaining cooldown comes from cooldownMs
        // further down.
        card.Children.Add(T($"{cls}  ·  " + (admin ? "แอดมิน: ปรับ RGB ได้ทุกสี ไม่มีคูลดาวน์" : vip ? "VIP: ปรับ RGB ได้ทุกสี · คูลดาวน์ 15 นาที" : "เลือกจากชุดสี · คูลดาวน์ 30 นาที"), 14, FontWeights.SemiBold, Pink));

        var grid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var left = new StackPanel();
        left.Children.Add(SkinPreview(cls));
        foreach (var (part, label) in SkinParts)
        {
            // Parts with no entry in skinEdit get no row.
            if (!skinEdit.ContainsKey(part)) continue;
            var p = part;
            var row = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 5, 8, 5),
                Margin = new Thickness(0, 2, 8, 2),
                Cursor = Cursors.Hand,
                Background = new SolidColorBrush(p == skinPart ? Color.FromRgb(255, 228, 240) : Colors.Transparent),
            };
            var dock = new DockPanel();
            var chip = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(Hex(skinEdit[p])), BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 10, 0) };
            DockPanel.SetDock(chip, Dock.Left);
            dock.Children.Add(chip);
            var hexText = T("#" + skinEdit[p], 11, FontWeights.Normal, Soft);
            DockPanel.SetDock(hexText, Dock.Right);
            hexText.VerticalAlignment = VerticalAlignment.Center;
            dock.Children.Add(hexText);
            var labelText = T(label, 13, FontWeights.SemiBold, null);
            labelText.VerticalAlignment = VerticalAlignment.Center;
            dock.Children.Add(labelText);
            row.Child = dock;
            // A row click changes skinPart and rebuilds the page, which moves the highlight and
            // repoints the palette and the RGB editor at the new part.
            row.MouseLeftButtonUp += (_, _) => { skinPart = p; Page.Content = SkinPage(); };
            left.Children.Add(row);
        }
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        var right = new StackPanel();
        // The heading names the selected skinPart, the part the swatches below change.
        var part0 = SkinParts.First(pp => pp.Item1 == skinPart).Item2;
        right.Children.Add(T($"สี{part0}", 15, FontWeights.Bold, null));

        var wrap = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var p in s.GetProperty("palette").EnumerateArray())
        {
            // A null palette entry is shown as gray 808080.
            var hex = p.GetString() ?? "808080";
            // The swatch for the current part is matched without regard to case, so "FF0080" and
            // "ff0080" both count as selected.
            var selected = skinEdit.TryGetValue(skinPart, out var v) && v.Equals(hex, StringComparison.OrdinalIgnoreCase);
            var sw = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(8), Margin = new Thickness(3),
                Background = new SolidColorBrush(Hex(hex)),
                BorderBrush = new SolidColorBrush(selected ? Pink : Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(selected ? 3 : 1),
                Cursor = Cursors.Hand, ToolTip = "#" + hex,
            };
            sw.MouseLeftButtonUp += (_, _) => { skinEdit[skinPart] = hex; SkinChanged(); };
            wrap.Children.Add(sw);
        }
        right.Children.Add(wrap);

        if (vip)
        {
            right.Children.Add(T("RGB อิสระ (VIP ขึ้นไป)", 13, FontWeights.Bold, Pink));
            var start = Hex(skinEdit.GetValueOrDefault(skinPart, "808080"));
            // This array is shared by the slider and text-box closures, so whichever control
            // changes last sets the preview swatch.
            var rgb = new[] { start.R, start.G, start.B };
            var swatch = new Border { Height = 26, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 6, 0, 4), Background = new SolidColorBrush(start) };
            var hexBox = new TextBox { Text = skinEdit.GetValueOrDefault(skinPart, "808080"), Height = 28, FontSize = 13, MaxLength = 6, Margin = new Thickness(0, 0, 0, 6) };
            var sliders = new Slider[3];
            var names = new[] { "R", "G", "B" };
            // One release handler is built on the first pass through ??= and attached to all three
            // sliders. Dragging only recolors the swatch, and the value is committed once, on
            // mouse-up.
            MouseButtonEventHandler release = null;
            for (var i = 0; i < 3; i++)
            {
                var idx = i;
                var dock = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                dock.Children.Add(T(names[i], 13, FontWeights.Bold, null));
                ((TextBlock)dock.Children[0]).Width = 18;
                DockPanel.SetDock(dock.Children[0], Dock.Left);
                // Snapping to whole ticks between 0 and 255 keeps the byte casts exact.
                sliders[idx] = new Slider { Minimum = 0, Maximum = 255, Value = rgb[i], IsSnapToTickEnabled = true, TickFrequency = 1 };
                sliders[idx].ValueChanged += (_, _) =>
                {
                    rgb[idx] = (byte)sliders[idx].Value;
                    swatch.Background = new SolidColorBrush(Color.FromRgb(rgb[0], rgb[1], rgb[2]));
                };
                // Formats the channels as lowercase hex, for example 255,0,128 gives "ff0080", and
                // skips SkinChanged when the value is unchanged.
                sliders[idx].PreviewMouseLeftButtonUp += release ??= new MouseButtonEventHandler((_, _) => { var c = Color.FromRgb((byte)sliders[0].Value, (byte)sliders[1].Value, (byte)sliders[2].Value); var hx = $"{c.R:x2}{c.G:x2}{c.B:x2}"; if (skinEdit[skinPart] == hx) return; skinEdit[skinPart] = hx; SkinChanged(); });
                dock.Children.Add(sliders[idx]);
                right.Children.Add(dock);
            }
            hexBox.TextChanged += (_, _) =>
            {
                var h = hexBox.Text.Trim().TrimStart('#');
                // Accepts exactly six hex digits after trimming spaces and a leading '#'. Shorter
                // or invalid text is ignored without changing any state.
                if (h.Length != 6 || !ulong.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out _)) return;
                var typed = Hex(h.ToLower());
                rgb[0] = typed.R; rgb[1] = typed.G; rgb[2] = typed.B;
                swatch.Background = new SolidColorBrush(typed);
                // Moving the sliders here raises ValueChanged, which refreshes rgb and the swatch.
                // No mouse-up happens, so the release handler does not commit a second time.
                for (var i = 0; i < 3; i++) sliders[i].Value = rgb[i];
                if (skinEdit[skinPart].Equals(h, StringComparison.OrdinalIgnoreCase)) return;
                // The value is stored in lowercase to match the format the slider commit produces.
                skinEdit[skinPart] = h.ToLower();
                SkinChanged();
            };
            right.Children.Add(swatch);
            right.Children.Add(hexBox);
        }

        var row2 = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The first button toggles: while a preview runs it posts /reset, otherwise it posts
        // /preview.
        var b1 = new Button { Content = Previewing ? "✖  เลิกลอง (กลับสีเดิม)" : "👁  ลองในเกม 60 วิ", Style = (Style)FindResource("Pill"), Margin = new Thickness(0, 0, 8, 6) };
        b1.Click += async (_, _) => await SkinCall(Previewing ? "/reset" : "/preview", Previewing ? "กลับสีเดิมแล้ว ✓" : "กำลังลองในเกม — กดเม้าครบ 1 ชิ้น (6 ชิ้นสุ่มรอบละ 30 วิ) จะเปลี่ยนสีทันที");
        // cooldownMs comes from the reply, so Apply is enabled only once it reaches zero or below.
        var b2 = new Button { Content = "🎨  ใช้สีนี้ในเกม", Style = (Style)FindResource("Pill"), IsEnabled = cooldown <= 0, Margin = new Thickness(0, 0, 8, 6) };
        b2.Click += async (_, _) => await ApplySkin();
        // Reloading the current colors is disabled while a preview is running.
        var b3 = new Button { Content = "↺  สีปัจจุบัน", Style = (Style)FindResource("Pill"), IsEnabled = !Previewing, Margin = new Thickness(0, 0, 8, 6) };
        b3.Click += async (_, _) => await LoadSkin(false, true);
        row2.Children.Add(b1); row2.Children.Add(b2); row2.Children.Add(b3);
        right.Children.Add(row2);

        var previewText = T("", 14, FontWeights.Bold, Color.FromRgb(59, 130, 246));
        right.Children.Add(previewText);
        // Shows the whole seconds left before previewEnd; a cast of 12.7 gives 12. When the count
        // reaches zero after a preview had set previewEnd, it stops the ticker, resets previewEnd
        // to its MinValue sentinel and reloads the colors.
        void Describe()
        {
            var secs = (int)(previewEnd - DateTime.UtcNow).TotalSeconds;
            previewText.Text = secs > 0 ? $"👁 ลองในเกม — เหลือ {secs} วิ" : "";
            if (skinTick != null && secs <= 0 && previewEnd != DateTime.MinValue)
            {
                skinTick.Stop();
                skinTick = null;
                previewEnd = DateTime.MinValue;
                LoadSkin(false);
            }
        }
        Describe();
        // Each rebuild makes a new ticker, so the previous one is stopped first; otherwise old
        // timers would keep updating text that is no longer on screen.
        skinTick?.Stop();
        skinTick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        skinTick.Tick += (_, _) => Describe();
        skinTick.Start();

        if (admin) right.Children.Add(RainbowPanel(s));

        // The value rounds up to whole minutes plus one, for example 90000 ms gives 1 + 1 = 2, and
        // exactly 60000 ms also shows 2.
        if (cooldown > 0)
            right.Children.Add(T($"⏱ เปลี่ยนสีได้อีกครั้งใน {cooldown / 60000 + 1} นาที", 12, FontWeights.SemiBold, Color.FromRgb(245, 158, 11)));
        if (skinMsg != "")
            right.Children.Add(T(skinMsg, 13, FontWeights.SemiBold, Pink));

        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        card.Children.Add(grid);
        stack.Children.Add(Card(card));
        return stack;
    }
}
