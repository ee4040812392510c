/*
 * Builds the skin colour page of the launcher window. It rebuilds the whole page from shared
 * fields on each call, and clicks and edits change those fields and then call Rebuild. It starts a
 * 5-second poll that reloads the skin payload and shows a status card until that payload arrives.
 * Once it has the payload, it lays out part rows, a colour picker and action buttons in two
 * columns. The picker is either a locked notice, the game's palette grid or a free HSV wheel. A
 * code panel can be opened to copy or paste colours, and a 250 ms timer is restarted on each
 * build.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SolriVan;

public partial class LauncherWindow
{
    UIElement SkinPage()
    {
        var col = new StackPanel();
        // The poll timer lives in a field, so repeated rebuilds start it only once. The extra
        // immediate LoadSkin call means the first data arrives without waiting for the first
        // 5-second tick.
        if (skinPoll == null)
        {
            skinPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            skinPoll.Tick += async (_, _) => await LoadSkin(true, false);
            skinPoll.Start();
            _ = LoadSkin(true, false);   // ดึงทันที ไม่รอ 5 วิ
        }

        var card = Section("🎨", "สีสกิน");
        // The key must be exactly 48 lowercase hex characters. A null key becomes an empty string
        // and fails, and so does an uppercase key, so only the sign-in notice is shown.
        if (!System.Text.RegularExpressions.Regex.IsMatch(cfg.Key ?? "", @"^[0-9a-f]{48}$"))
        {
            card.Children.Add(T("ต้องเข้าสู่ระบบด้วย Steam ก่อนถึงจะเปลี่ยนสีได้", 14, FontWeights.SemiBold, null));
            col.Children.Add(Card(card));
            return col;
        }
        // skin stays null until a load succeeds. Until then the card shows skinMsg, or a loading
        // text when skinMsg is empty.
        if (skin is not JsonElement root)
        {
            card.Children.Add(T(skinMsg == "" ? "กำลังโหลด…" : skinMsg, 14, FontWeights.SemiBold, Soft));
            col.Children.Add(Card(card));
            return col;
        }

        // admin and cooldownMs are read with GetProperty, so the payload must carry them. rgb and
        // vip are optional and count as false when absent.
        bool admin = root.GetProperty("admin").GetBoolean();
        bool rgb = root.TryGetProperty("rgb", out var rgbEl) && rgbEl.GetBoolean();
        long cd = root.GetProperty("cooldownMs").GetInt64();
        // When the payload has no cls entry, the page stops at a waiting message and builds no
        // editor.
        if (!root.TryGetProperty("cls", out var clsEl))   // เกมยังไม่เกิดไดโน = ไม่มีคลาส/พาเล็ต
        {
            card.Children.Add(T("ยังไม่เจอไดโนของคุณในเกม — เกิดในเกมก่อน แล้วหน้านี้จะโหลดสีปัจจุบันให้เอง", 14, FontWeights.SemiBold, Soft));
            col.Children.Add(Card(card));
            return col;
        }
        string cls = clsEl.GetString() ?? "";
        bool female = SkinLookNow().Female;   // เพศเดียวกับโมเดล (gender toggle)
        // A female model has no male display colour, so a selection left on that part moves to
        // BodyColor before any row is drawn.
        if (female && skinPart == "MaleDisplayColor") skinPart = "BodyColor";   // เมีย ไม่มีสี display ตัวผู้
        string note = "";
        // Admin takes priority over VIP. If neither flag is set, the default 30-minute note is
        // used.
        if (admin) note = "แอดมิน: ไม่มีคูลดาวน์";
        else if (root.TryGetProperty("vip", out var vipEl) && vipEl.GetBoolean()) note = "VIP: คูลดาวน์ 15 นาที";
        else note = "คูลดาวน์ 30 นาที";
        card.Children.Add(T($"{cls} {(female ? "♀ ตัวเมีย" : "♂ ตัวผู้")}  ·  {note}", 14, FontWeights.SemiBold, Pink));

        // 2 คอลัมน์: ซ้าย = ส่วน+ลาย, ขวา = ล้อ+ปุ่ม+โค้ด
        var grid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        // The left column is fixed at 250 units and the right column takes the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel();

        left.Children.Add(SkinPreview(cls));
        left.Children.Add(PatternPicker(cls));

        left.Children.Add(T("1. เลือกส่วนที่จะเปลี่ยน", 12, FontWeights.Bold, Soft));
        // partRows maps each part key to its colour dot and hex text. It is cleared because every
        // rebuild creates new elements, and stale entries would point at detached controls.
        partRows.Clear();
        JsonElement? palettes = root.TryGetProperty("palettes", out var palEl) ? palEl : null;
        // The locked parts come from a string array, and null entries become empty strings. When
        // the array is absent, nothing is locked.
        var locked = root.TryGetProperty("locked", out var lockEl)
            ? lockEl.EnumerateArray().Select(x => x.GetString() ?? "").ToHashSet()
            : new HashSet<string>();
        foreach (var (k, label) in SkinParts)
        {
            // Rows appear only for parts that already have an edit value, in the order of
            // SkinParts.
            if (!skinEdit.ContainsKey(k)) continue;
            if (female && k == "MaleDisplayColor") continue;
            var row = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 7, 8, 7),
                BorderThickness = new Thickness(k == skinPart ? 2 : 0), BorderBrush = new SolidColorBrush(Pink), Margin = new Thickness(0, 2, 8, 2),
                Cursor = Cursors.Hand,
                Background = new SolidColorBrush(k == skinPart ? Color.FromRgb(255, 228, 240) : Colors.Transparent) };
            var dock = new DockPanel();
            var dot = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 10, 0),
                Background = new SolidColorBrush(Hex(skinEdit[k])), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)) };
            DockPanel.SetDock(dot, Dock.Left);
            dock.Children.Add(dot);
            var hexT = T(PartHex(k), 11, FontWeights.Normal, Soft); DockPanel.SetDock(hexT, Dock.Right);
            hexT.VerticalAlignment = VerticalAlignment.Center; dock.Children.Add(hexT);
            partRows[k] = (dot, hexT);
            var lbl = T(locked.Contains(k) ? "🔒 " + label : label, 13, FontWeights.SemiBold);
            lbl.VerticalAlignment = VerticalAlignment.Center;
            // A locked part is still clickable, but it is dimmed and labelled. The right column
            // then shows the lock notice instead of a picker.
            if (locked.Contains(k)) row.Opacity = 0.55;
            dock.Children.Add(lbl);
            row.Child = dock;
            // Selecting a row clears any old message and rebuilds the page, so the highlight and
            // the picker follow the new part.
            row.MouseLeftButtonUp += (_, _) => { skinPart = k; skinMsg = ""; Rebuild(); };
            left.Children.Add(row);
        }
        Grid.SetColumn(left, 0); grid.Children.Add(left);

        // ฝั่งขวา: ล้อสี + ความสว่าง + ปุ่ม + โค้ด
        var right = new StackPanel();
        string partLabel = SkinParts.First(p => p.k == skinPart).label;
        right.Children.Add(T("2. เลือกสี" + partLabel, 15, FontWeights.Bold));

        // The picker is chosen in this order: a locked part gets a notice, a part with a game
        // palette gets the palette grid, and any other part gets the free colour wheel.
        if (locked.Contains(skinPart))
        {
            right.Children.Add(T("🔒 เกมล็อกสีส่วนนี้ไว้ เปลี่ยนไม่ได้", 13, FontWeights.SemiBold, Soft));
        }
        else if (palettes is JsonElement pal && pal.TryGetProperty(skinPart, out var entries))
        {
            right.Children.Add(GamePaletteGrid(entries));
        }
        else
        {
            // A part with no edit value starts from mid grey 808080.
            var startColor = Hex(skinEdit.GetValueOrDefault(skinPart, "808080"));
            var (h0, s0, v0) = ToHsv(startColor);
            // These locals are shared by the wheel, slider and hex box handlers below. Each
            // rebuild creates a fresh set starting from the stored colour.
            double hue = h0, sat = s0, val = v0;
            var wheelGrid = new Grid { Width = 210, Height = 210, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 6), Cursor = System.Windows.Input.Cursors.Cross };
            var wheelImg = new Image { Source = Wheel(210, 1), Width = 210, Height = 210 };
            var dot = new Ellipse { Width = 16, Height = 16, Stroke = Brushes.White, StrokeThickness = 3,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false, Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 0, Opacity = 0.8 } };
            wheelGrid.Children.Add(wheelImg);
            wheelGrid.Children.Add(dot);
            var swatch = new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(startColor), Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)), BorderThickness = new Thickness(1) };
            var hexBox = new TextBox
            {
                Text = "#" + skinEdit.GetValueOrDefault(skinPart, "808080"), Width = 96, Height = 30, FontSize = 14,
                MaxLength = 7, Margin = new Thickness(16, 8, 0, 0), ToolTip = "พิมพ์หรือวางรหัสสี เช่น #FF8800",
            };
            var bright = new Slider { Minimum = 0, Maximum = 1, Value = val, Width = 210, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 4) };
            var brightBar = new Border { Width = 210, Height = 12, CornerRadius = new CornerRadius(6), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            // Capturing the mouse keeps MouseMove events coming while the user drags outside the
            // wheel. The capture is released on button-up on the wheel or on the slider.
            wheelGrid.MouseLeftButtonDown += (_, e) => { wheelGrid.CaptureMouse(); Pick(e.GetPosition(wheelGrid)); };
            wheelGrid.MouseMove += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed) Pick(e.GetPosition(wheelGrid)); };
            wheelGrid.MouseLeftButtonUp += (_, _) => wheelGrid.ReleaseMouseCapture();
            bright.ValueChanged += (_, _) => { val = bright.Value; ApplyHsv(); PaintBrightBar(); };
            bright.PreviewMouseLeftButtonUp += (_, _) => wheelGrid.ReleaseMouseCapture();
            hexBox.TextChanged += (_, _) =>
            {
                // pickingBusy is set while this handler pushes a value into the slider. Any
                // TextChanged event raised during that window is ignored, which stops the handlers
                // from feeding each other.
                if (pickingBusy || skinPart is null) return;
                string h = hexBox.Text.Trim().TrimStart('#');
                // Only complete 6-digit entries are parsed, so partial typing is ignored. For
                // example, "#FF8800" trims to FF8800 and gives R=255, G=136, B=0.
                if (h.Length == 6 && int.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out int v))
                {
                    var (nh, ns, nv) = ToHsv(Color.FromRgb((byte)(v >> 16), (byte)((v >> 8) & 0xFF), (byte)(v & 0xFF)));
                    hue = nh; sat = ns; val = nv;
                    pickingBusy = true; bright.Value = val;
                    ApplyHsv(); PaintBrightBar();
                    pickingBusy = false;
                }
            };
            hexBox.LostKeyboardFocus += (_, _) =>
            {
                // On focus loss the raw text, without its # and in lowercase, is stored even if it
                // is not valid hex. The apply button checks it with HexRe before sending.
                if (skinPart is not null) skinEdit[skinPart] = hexBox.Text.Trim().TrimStart('#').ToLower();
                // While a preview is running, the edited colour is pushed again without a message.
                if (Previewing) SkinSetApply(silent: true);
            };
            PaintBrightBar();
            var wheelRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            wheelRow.Children.Add(wheelGrid);
            var side = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            side.Children.Add(swatch);
            side.Children.Add(hexBox);
            wheelRow.Children.Add(side);
            right.Children.Add(wheelRow);
            right.Children.Add(T("ความสว่าง", 12, FontWeights.SemiBold, Soft));
            right.Children.Add(brightBar);
            right.Children.Add(bright);
        }

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 8) };
        var prev = new Button { Content = Previewing ? "✖  เลิกลอง" : "👁  ลองในเกม 60 วิ",
            Style = (Style)FindResource("Pill"), Height = 40, Padding = new Thickness(18, 0, 18, 0),
            Margin = new Thickness(0, 0, 8, 0),
            IsEnabled = !SkinSetWaiting };
        prev.Click += delegate { if (Previewing) StopPreview(); else StartPreview(); };
        var apply = new Button { Content = SkinSetWaiting ? "⏳  รอเกมยืนยัน…" : "🎨  ใช้สีนี้ในเกม",
            Style = (Style)FindResource("PillPrimary"), Height = 40, Padding = new Thickness(20, 0, 20, 0),
            IsEnabled = cd <= 0 && !SkinSetWaiting };
        apply.Click += async delegate
        {
            // A null skinPart, as left by clearing the saved colours, makes apply send all parts
            // instead of one.
            if (skinPart is null)
            {
                if (!SkinSetWaiting) await SkinSetAll();
                return;
            }
            if (!HexRe.IsMatch(skinEdit[skinPart])) { skinMsg = "รหัสสีต้องเป็น 6 หลัก เช่น FF0050"; Rebuild(); return; }
            // While an earlier set is still pending, the new part is queued instead of starting a
            // second set.
            if (SkinSetWaiting) await QueueMore(skinPart, skinEdit[skinPart]);
            else await SkinSetOne();
        };
        actions.Children.Add(prev);
        actions.Children.Add(apply);
        right.Children.Add(actions);

        var more = new WrapPanel();
        var baseBtn = BasePillBtn("🎲 สุ่ม", "สุ่มสีทุกส่วน (ยังไม่เข้าเกม)");
        baseBtn.Click += delegate
        {
            // Any running preview is stopped before the edit values are overwritten.
            StopPreview();
            var rnd = new Random();
            if (palettes is JsonElement pal)
            {
                string cl = skinClass, tone = skinTone;
                // A partner set is drawn only when TryPartner succeeds and changes the class or
                // the tone. Otherwise the code falls through to fully random colours.
                if (TryPartner(ref cl) && (cl != skinClass || tone != skinTone))
                {
                    RandomPartner(pal, rnd);
                    skinMsg = $"สุ่มสีชุด{LabelName(cl)}แล้ว — ใส่ในเกม/เซฟ/แชร์โค้ดได้เลย (ยังไม่ส่งเซิร์ฟเวอร์)";
                    Rebuild(); return;
                }
            }
            // Every part listed in SkinParts gets a random colour, not only the parts with rows.
            // Each channel is formatted as two lowercase hex digits, so draws of 255, 8 and 0 give
            // ff0800.
            foreach (var (k, _) in SkinParts) skinEdit[k] = $"{rnd.Next(256):x2}{rnd.Next(256):x2}{rnd.Next(256):x2}";
            skinMsg = "สุ่มสีแล้ว — ใส่ในเกม/เซฟ/แชร์โค้ดได้เลย (ยังไม่ส่งเซิร์ฟเวอร์)"; Rebuild();
        };
        var vanBtn = BasePillBtn("↺ สีในเกม", "ทิ้งสีที่แก้ แล้วโหลดสีที่ไดโนใส่อยู่ในเกมตอนนี้");
        // Reloading the in-game colours is blocked during a preview or a pending set.
        vanBtn.IsEnabled = !Previewing && !SkinSetWaiting;
        vanBtn.Click += delegate { _ = SkinVanilla(); };
        var codeBtn = BasePillBtn(skinCodeOpen ? "🔗 โค้ดสี ▴" : "🔗 โค้ดสี ▾", "ส่งสีให้เพื่อน หรือใส่สีจากโค้ดของเพื่อน");
        codeBtn.Click += async delegate
        {
            skinCodeOpen = !skinCodeOpen;
            // The page is rebuilt first, so the panel opens or closes at once, and then the skin
            // data is reloaded.
            Rebuild(); await LoadSkin();
        };
        more.Children.Add(baseBtn);
        more.Children.Add(vanBtn);
        more.Children.Add(codeBtn);
        // The clear link is shown only when the payload reports saved as true.
        if (root.TryGetProperty("saved", out var svEl) && svEl.GetBoolean())
        {
            var clr = new TextBlock { Text = "ล้างสีที่บันทึก", FontSize = 12, Foreground = new SolidColorBrush(Soft),
                TextDecorations = TextDecorations.Underline, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
                ToolTip = $"เลิกใส่สีที่บันทึกไว้ให้ {cls} ทุกครั้งที่เกิดใหม่ — กลับไปใช้สีของเกมเอง" };
            clr.MouseLeftButtonUp += async delegate
            {
                if (SavePath() is { } p) File.Delete(p);
                _ = Proc.CheckSkinReset(false);
                // Setting skin to null sends the next rebuild back to the loading card until the
                // poll brings new data.
                skinEdit.Clear(); skinPart = null; skin = null; skinMsg = "ล้างสีที่บันทึกแล้ว — ออกหรือเปิดเมนูสี เพื่อดูสีในเกม";
                Rebuild();
            };
            more.Children.Add(clr);
        }
        right.Children.Add(more);
        if (skinCodeOpen)
        {
            // The code uses the chosen pattern, or BodyPattern when none is set.
            string myCode = SkinCode(skinEdit, skinPattern ?? BodyPattern);
            var pasteSection = new StackPanel();
            pasteSection.Children.Add(T("โค้ดสีของคุณ", 12, FontWeights.SemiBold, Soft));
            var myRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var copyBtn = BasePillBtn("📋 คัดลอก", "คัดลอกโค้ดสีที่เห็นตอนนี้ ส่งให้เพื่อน"); copyBtn.Margin = new Thickness(8, 0, 0, 0);
            // The copied text is the code captured when the page was built, which is the same text
            // shown in the box.
            copyBtn.Click += delegate { Clipboard.SetText(myCode); };
            DockPanel.SetDock(copyBtn, Dock.Right);
            myRow.Children.Add(copyBtn);
            myRow.Children.Add(new TextBox { Text = myCode, IsReadOnly = true, Height = 30, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(8, 0, 8, 0), Foreground = new SolidColorBrush(Soft) });
            pasteSection.Children.Add(myRow);
            pasteSection.Children.Add(T("ใส่โค้ดของเพื่อน", 12, FontWeights.SemiBold, Soft));
            var pasteRow = new DockPanel();
            var codeBox = new TextBox { Text = skinCodeInput, Height = 30, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(8, 0, 8, 0), ToolTip = "วางโค้ดสีที่ได้จากเพื่อน (ขึ้นต้นด้วย UNI-)" };
            // The pasted text is kept in a field so it survives the rebuilds triggered elsewhere
            // on the page.
            codeBox.TextChanged += delegate { skinCodeInput = codeBox!.Text; };
            var pasteBtn = BasePillBtn("ลองสี", "ใส่สีจากโค้ดบนโมเดล (ยังไม่เข้าเกม)"); pasteBtn.Style = (Style)FindResource("PillPrimary");
            pasteBtn.Margin = new Thickness(8, 0, 0, 0);
            pasteBtn.Click += delegate
            {
                var r = SkinCodeResult.Decode(codeBox.Text, BodyPattern);
                // Only a successful Preset sets the message and rebuilds the page. A failed decode
                // leaves the page as it is.
                if (Preset(r)) { skinMsg = "ใส่สีจากโค้ดแล้ว — ออกแล้วเข้าใหม่ เพื่อใส่สีเข้าเกม"; Rebuild(); }
            };
            DockPanel.SetDock(pasteBtn, Dock.Right);
            pasteRow.Children.Add(pasteBtn);
            pasteRow.Children.Add(codeBox);
            pasteSection.Children.Add(pasteRow);
            right.Children.Add(new Border { Child = pasteSection, Background = new SolidColorBrush(Color.FromRgb(244, 247, 252)), CornerRadius = new CornerRadius(14), Padding = new Thickness(12), Margin = new Thickness(0, 8, 0, 4) });
        }
        // This counts the parts that SkinEdited reports as changed. The reminder is hidden during
        // a preview.
        int edited = skinEdit.Keys.Count(k => SkinEdited(k));
        if (edited > 0 && !Previewing) right.Children.Add(T($"● แก้ไว้ {edited} ส่วน ยังไม่ได้ใช้ในเกม", 12, FontWeights.SemiBold, Soft));
        var previewText = T("", 14, FontWeights.Bold, Color.FromRgb(59, 130, 246));
        right.Children.Add(previewText);
        PaintPart();
        // The old snapshot timer is stopped before it is replaced, so rebuilds do not pile up
        // timers that all call SkinSnapshot every 250 ms.
        skinTick?.Stop();
        skinTick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        skinTick.Tick += async (_, _) => await SkinSnapshot(false);
        skinTick.Start();
        // The rainbow and duo panels are built only for admins.
        if (admin) right.Children.Add(RainbowPanel(root));
        if (admin) right.Children.Add(DuoPanel(root));
        // The wait is shown as whole minutes plus one. For example, cd=90000 gives 1+1=2 minutes,
        // and cd=60000 also gives 2.
        if (cd > 0) right.Children.Add(T($"⏱ เปลี่ยนสีได้อีกครั้งใน {cd / 60000 + 1} นาที", 12, FontWeights.SemiBold, Color.FromRgb(245, 158, 11)));
        if (skinMsg != "") right.Children.Add(T(skinMsg, 13, FontWeights.SemiBold, Pink));
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        card.Children.Add(grid);
        col.Children.Add(Card(card));
        return col;
    }
}
