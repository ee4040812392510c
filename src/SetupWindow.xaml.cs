/*
 * Runs a four-step setup dialog that signs the user in through Steam, then collects minimap
 * hotkey, HUD layout and voice settings into the Settings object passed in. The constructor copies
 * the saved values into the controls and opens on step 2 when a well-formed token and Steam ID are
 * already stored, otherwise on step 1. GoStep is the only place that switches pages, and it
 * refuses any step past 1 until sign-in succeeds unless App.SetupPreview is set. Sign-in saves the
 * account at once, but every other setting is written back only by Ok_Click, after the server has
 * checked the token.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfMedia = System.Windows.Media;
using WpfKey = System.Windows.Input.Key;

namespace SolriVan;

public partial class SetupWindow : Window {
    /// <summary>
    /// Ok_Click and the sign-in handler write the chosen values into this object and call Save on
    /// it.
    /// </summary>
    private readonly Settings cfg;
    /// <summary>
    /// Working copy of the map hotkey; it reaches cfg only in Ok_Click.
    /// </summary>
    private Hotkey mapKey;
    private Hotkey voiceKey;
    /// <summary>
    /// Text form of the push-to-talk input, which can also be a mouse button name set by the
    /// PreviewMouseDown handler; this string, not voiceKey, is what Ok_Click stores.
    /// </summary>
    private string voiceKeyName = "LeftAlt";
    /// <summary>
    /// Loaded from cfg and replaced after a Steam sign-in; steps 2 to 4 open only when this is
    /// non-blank and token passes IsToken.
    /// </summary>
    private string? steamId;
    private string? token;
    /// <summary>
    /// Current page, kept within 1 to 4 by GoStep.
    /// </summary>
    private int step = 1;
    /// <summary>
    /// When non-null, OnContentRendered writes one screenshot per step into this folder and then
    /// closes the window.
    /// </summary>
    public static string? ShotDir;

    public SetupWindow(Settings cfg) {
        InitializeComponent();
        this.cfg = cfg;
        steamId = cfg.SteamId;
        token = cfg.Key;
        // Runs after steamId and token are set because it reads them to choose which account panel
        // to show.
        ShowAccount();
        mapKey = Hotkey.Parse(cfg.MapHotkey, new Hotkey(ModifierKeys.Alt, WpfKey.M));
        MapKey.Text = mapKey.ToString();
        (cfg.MapKeyMode == "hold" ? ModeHold : ModeToggle).IsChecked = true;
        ScaleSlider.Value = cfg.Scale;
        ScaleText.Text = $"{cfg.Scale:P0}";
        VoiceOn.IsChecked = cfg.VoiceEnabled;
        (cfg.VoiceMode == "auto" ? VoiceAuto : VoicePush).IsChecked = true;
        voiceKey = Hotkey.Parse(cfg.VoiceKey, new Hotkey(ModifierKeys.None, WpfKey.LeftAlt));
        VoiceKeyBox.Text = VoiceClient.KeyLabel(cfg.VoiceKey);
        voiceKeyName = cfg.VoiceKey;
        // Lets the push-to-talk box capture the side and middle mouse buttons; left and right
        // clicks return unhandled.
        VoiceKeyBox.PreviewMouseDown += (_, e) => {
            var name = e.ChangedButton switch {
                System.Windows.Input.MouseButton.XButton1 => "Mouse4",
                System.Windows.Input.MouseButton.XButton2 => "Mouse5",
                System.Windows.Input.MouseButton.Middle => "MouseMiddle",
                _ => null
            };
            if (name == null) return;
            e.Handled = true;
            voiceKeyName = name;
            VoiceKeyBox.Text = VoiceClient.KeyLabel(name);
        };
        ThresholdSlider.Value = cfg.VoiceThreshold;
        VolumeSlider.Value = cfg.VoiceVolume;

        ZoomSlider.Value = cfg.MapZoom;
        // An empty HudCorner is inferred from cfg.Left: Left = 120 selects custom, Left = -1
        // selects bl.
        var corner = string.IsNullOrEmpty(cfg.HudCorner) ? (cfg.Left >= 0 ? "custom" : "bl") : cfg.HudCorner;
        (corner switch { "br" => CornerBR, "tl" => CornerTL, "tr" => CornerTR, "custom" => CornerCustom, _ => CornerBL }).IsChecked = true;
        (cfg.MapStyle == "round" ? MapRound : cfg.MapStyle == "hidden" ? MapHidden : MapSquare).IsChecked = true;
        (cfg.BarsStyle == "compact" ? BarsCompact : cfg.BarsStyle == "segments" ? BarsSegments : cfg.BarsStyle == "rings"
            ? BarsRings : cfg.BarsStyle == "blocks" ? BarsBlocks : cfg.BarsStyle == "hidden" ? BarsHidden : BarsFull).IsChecked = true;
        (cfg.MapSide == "right" ? SideRight : SideLeft).IsChecked = true;
        ZoomText.Text = RadiusText(cfg.MapZoom);
        GoStep(IsToken(token) && !string.IsNullOrWhiteSpace(steamId) ? 2 : 1);
    }

    /// <summary>
    /// A token is valid only when it is exactly 48 lowercase hex characters; null is treated as the
    /// empty string and fails.
    /// </summary>
    private static bool IsToken(string? k) => Regex.IsMatch(k ?? "", @"^[0-9a-f]{48}$");

    /// <summary>
    /// Switches between the signed-in and signed-out panels, then, when signed in, fetches the
    /// public Steam profile XML to fill in the display name and avatar. The name and avatar URL
    /// come from CDATA regex matches. A missing name shows "Steam", and any network or parse
    /// failure also leaves "Steam" with no avatar; the 8-second timeout limits how long the
    /// ellipsis placeholder stays.
    /// </summary>
    private async void ShowAccount() {
        var logged = IsToken(token) && !string.IsNullOrWhiteSpace(steamId);
        AccountCard.Visibility = logged ? Visibility.Visible : Visibility.Collapsed;
        NotSignedIn.Visibility = logged ? Visibility.Collapsed : Visibility.Visible;
        SteamBtn.Content = logged ? "🎮  เปลี่ยนบัญชี Steam" : "🎮  เข้าสู่ระบบด้วย Steam";
        if (!logged) return;
        Steam.Text = "Steam ID " + steamId;
        AccountName.Text = "…";
        try {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var xml = await http.GetStringAsync($"https://steamcommunity.com/profiles/{steamId}/?xml=1");
            var name = Regex.Match(xml, @"<steamID><!\[CDATA\[(.*?)\]\]></steamID>");
            var ava = Regex.Match(xml, @"<avatarMedium><!\[CDATA\[(.*?)\]\]></avatarMedium>");
            AccountName.Text = name.Success ? name.Groups[1].Value : "Steam";
            if (ava.Success) Avatar.ImageSource = new BitmapImage(new Uri(ava.Groups[1].Value));
        }
        catch { AccountName.Text = "Steam"; }
    }

    /// <summary>
    /// A request for a later step before sign-in falls back to step 1 with a prompt, except in
    /// preview. The result is then clamped, so a tab tagged 7 would land on step 4.
    /// </summary>
    private void GoStep(int n) {
        if (n > 1 && !App.SetupPreview && (!IsToken(token) || string.IsNullOrWhiteSpace(steamId))) {
            n = 1;
            Msg.Text = "เข้าสู่ระบบด้วย Steam ก่อน";
        } else Msg.Text = "";
        step = Math.Clamp(n, 1, 4);
        var pages = new[] { Step1, Step2, Step3, Step4 };
        var tabs = new[] { Tab1, Tab2, Tab3, Tab4 };
        // Shows only the current page and colors each tab as current, already passed or still
        // ahead; text in the current tab turns white.
        for (int i = 0; i < 4; i++) {
            pages[i].Visibility = i + 1 == step ? Visibility.Visible : Visibility.Collapsed;
            bool active = i + 1 == step, done = i + 1 < step;
            tabs[i].Background = new SolidColorBrush(active ? WpfMedia.Color.FromRgb(255, 123, 181) : done ? WpfMedia.Color.FromRgb(224, 247, 236) : WpfMedia.Color.FromArgb(204, 255, 255, 255));
            if (tabs[i].Child is System.Windows.Controls.StackPanel sp)
                foreach (var t in sp.Children.OfType<System.Windows.Controls.TextBlock>())
                    t.Foreground = active ? WpfMedia.Brushes.White : new SolidColorBrush(WpfMedia.Color.FromRgb(51, 65, 85));
        }
        // Back is Hidden rather than Collapsed, so it keeps its layout space; on the last step Ok
        // replaces Next and becomes the Enter default.
        Back.Visibility = step > 1 ? Visibility.Visible : Visibility.Hidden;
        Next.Visibility = step < 4 ? Visibility.Visible : Visibility.Collapsed;
        Ok.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
        Ok.IsDefault = step == 4; Next.IsDefault = step < 4;
    }
    private void Next_Click(object sender, RoutedEventArgs e) => GoStep(step + 1);
    /// <summary>
    /// In screenshot mode this visits all four pages and saves each one as setup-stepN.png at 96
    /// DPI, sized to the content's actual size truncated to whole pixels. UpdateLayout after each
    /// GoStep makes the newly visible page measured and arranged before it is rendered; without it
    /// the bitmap would show the previous page. GoStep still applies the sign-in gate.
    /// </summary>
    protected override void OnContentRendered(EventArgs e) {
        base.OnContentRendered(e);
        if (ShotDir == null) return;
        for (int i = 1; i <= 4; i++) {
            GoStep(i);
            UpdateLayout();
            var el = (FrameworkElement)Content;
            var bmp = new RenderTargetBitmap((int)el.ActualWidth, (int)el.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(el);
            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(Path.Combine(ShotDir, $"setup-step{i}.png"));
            enc.Save(fs);
        }
        Close();
    }
    private void Back_Click(object sender, RoutedEventArgs e) => GoStep(step - 1);
    /// <summary>
    /// The tab's Tag holds its step number as text; a missing or non-numeric Tag is ignored.
    /// </summary>
    private void Tab_Click(object sender, MouseButtonEventArgs e) { if (sender is FrameworkElement f && int.TryParse(f.Tag?.ToString(), out var n)) GoStep(n); }

    /// <summary>
    /// Starts a window drag while the button is pressed; any exception from DragMove is swallowed.
    /// </summary>
    private void Drag(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch { } }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // ความรัศมีจริง (หน่วยเกม) ของวงมินิแมปที่ระดับซูมนี้
    private static string RadiusText(double zoom) => $"~{Math.Round(260 / zoom / 10.0) * 10.0:N0} ม.";
    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
        // ZoomText can be null while the XAML is still loading, hence the check. RadiusText
        // divides 260 by the zoom and rounds to tens: zoom 1.5 gives 173.3, then 17, then "~170".
        if (ZoomText != null) ZoomText.Text = RadiusText(e.NewValue);
    }

    private void MapKey_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
        e.Handled = true;
        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == WpfKey.System ? e.SystemKey : e.Key;
        // A bare modifier press is ignored so the user can hold Ctrl, Shift, Alt or Win and then
        // press the main key; Keyboard.Modifiers supplies whatever is held at that moment.
        if (key is WpfKey.LeftShift or WpfKey.RightShift or WpfKey.LeftCtrl or WpfKey.RightCtrl or WpfKey.LeftAlt or WpfKey.RightAlt or WpfKey.LWin or WpfKey.RWin)
            return;
        // F8 and Escape are rejected and the previous hotkey is kept.
        if (key == WpfKey.F8 || key == WpfKey.Escape) { Msg.Text = "F8 กับ Esc ใช้กับปุ่มอื่นอยู่แล้ว เลือกปุ่มอื่น"; return; }
        mapKey = new Hotkey(Keyboard.Modifiers, key);
        MapKey.Text = mapKey.ToString();
        Msg.Text = "";
    }

    /// <summary>
    /// The button stays disabled for the whole attempt so a second click can't start another
    /// sign-in, and finally re-enables it on every path. A null session means failure or timeout.
    /// On success the account is saved right away, except in preview, and the wizard moves to step
    /// 2.
    /// </summary>
    private async void SteamBtn_Click(object sender, RoutedEventArgs e) {
        SteamBtn.IsEnabled = false;
        Msg.Foreground = new SolidColorBrush(WpfMedia.Color.FromRgb(71, 85, 105));
        Msg.Text = "เปิดหน้า Steam ในเบราว์เซอร์แล้ว เข้าสู่ระบบและกด Sign In จากนั้นกลับมาที่นี่";
        try {
            var session = await SteamLogin.SignInToServer(cfg.Server);
            if (session != null) {
                steamId = session.SteamId;
                token = session.Token;
                ShowAccount();
                cfg.SteamId = steamId;
                cfg.Key = token;
                if (!App.SetupPreview) cfg.Save(); // the layout preview never touches the live config
                Msg.Text = "";
                GoStep(2);
            }
            else {
                Msg.Foreground = WpfMedia.Brushes.Crimson;
                Msg.Text = "เข้าสู่ระบบ Steam ไม่สำเร็จหรือหมดเวลา ลองใหม่";
            }
        }
        catch (Exception ex) {
            Msg.Foreground = WpfMedia.Brushes.Crimson;
            Msg.Text = "เปิดระบบล็อกอินไม่ได้: " + ex.Message;
        }
        finally { SteamBtn.IsEnabled = true; }
    }

    private void ResetKey_Click(object sender, RoutedEventArgs e) {
        mapKey = new Hotkey(ModifierKeys.Alt, WpfKey.M);
        MapKey.Text = mapKey.ToString();
    }

    private void ScaleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
        // Shows the scale as a whole percent, so 1.25 appears as 125 percent, spaced according to
        // the current culture.
        if (ScaleText != null) ScaleText.Text = $"{e.NewValue:P0}";
    }

    /// <summary>
    /// In preview mode the window closes without changing cfg. Otherwise the server's /api/me
    /// endpoint is asked whether the id and key are still accepted. Only a 403 stops the save; any
    /// other status goes on to save. A thrown exception, such as the 6-second timeout, is shown in
    /// Msg and nothing is saved.
    /// </summary>
    private async void Ok_Click(object sender, RoutedEventArgs e) {
        Msg.Text = "";
        Ok.IsEnabled = false;
        try {
            if (App.SetupPreview) { Close(); return; }
            if (string.IsNullOrWhiteSpace(steamId) || string.IsNullOrWhiteSpace(token)) {
                Msg.Text = "กด \"เข้าสู่ระบบด้วย Steam\" ก่อน";
                return;
            }
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            // The token is URL-escaped, and a trailing slash is trimmed from the server address so
            // the path has exactly one.
            var check = await http.GetAsync($"{cfg.Server.TrimEnd('/')}/api/me?id={steamId}&key={Uri.EscapeDataString(token)}");
            if (check.StatusCode == HttpStatusCode.Forbidden) {
                Msg.Text = "การเข้าสู่ระบบหมดอายุ กดเข้าสู่ระบบด้วย Steam ใหม่";
                return;
            }
            cfg.SteamId = steamId;
            cfg.Key = token;
            cfg.MapHotkey = mapKey.ToString();
            cfg.MapKeyMode = ModeHold.IsChecked == true ? "hold" : "toggle";
            // Slider values are rounded to two decimals before saving, so 1.234 becomes 1.23.
            cfg.Scale = Math.Round(ScaleSlider.Value, 2);
            cfg.MapZoom = Math.Round(ZoomSlider.Value, 2);
            // Radio buttons are read in a fixed order with bl as the fallback, the inverse of the
            // constructor's mapping.
            cfg.HudCorner = CornerBR.IsChecked == true ? "br" : CornerTL.IsChecked == true ? "tl" : CornerTR.IsChecked == true ? "tr" : CornerCustom.IsChecked == true ? "custom" : "bl";
            cfg.MapStyle = MapRound.IsChecked == true ? "round" : MapHidden.IsChecked == true ? "hidden" : "square";
            cfg.BarsStyle = BarsCompact.IsChecked == true ? "compact" : BarsSegments.IsChecked == true ? "segments" : BarsRings.IsChecked == true
                ? "rings" : BarsBlocks.IsChecked == true ? "blocks" : BarsHidden.IsChecked == true ? "hidden" : "full";
            cfg.MapSide = SideRight.IsChecked == true ? "right" : "left";
            cfg.VoiceEnabled = VoiceOn.IsChecked == true;
            cfg.VoiceMode = VoiceAuto.IsChecked == true ? "auto" : "push";
            // The captured name is stored rather than voiceKey, so a mouse-button choice is kept.
            cfg.VoiceKey = voiceKeyName;
            cfg.VoiceThreshold = Math.Round(ThresholdSlider.Value, 2);
            cfg.VoiceVolume = Math.Round(VolumeSlider.Value, 2);
            cfg.Save();
            // Setting DialogResult closes the window and reports success to the ShowDialog caller.
            DialogResult = true;
        }
        catch (Exception ex) {
            Msg.Text = "เชื่อมต่อเซิร์ฟไม่ได้: " + ex.Message;
        }
        finally { Ok.IsEnabled = true; }
    }

    /// <summary>
    /// Unlike the map hotkey, modifier keys are not filtered here and modifiers are dropped from
    /// the result. A lone Alt is therefore a valid push-to-talk key, and holding Ctrl then pressing
    /// V ends up storing just V.
    /// </summary>
    private void VoiceKey_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
        e.Handled = true;
        var key = e.Key == WpfKey.System ? e.SystemKey : e.Key;
        if (key == WpfKey.F8 || key == WpfKey.Escape) { Msg.Text = "F8 กับ Esc ใช้กับปุ่มอื่นอยู่แล้ว เลือกปุ่มอื่น"; return; }
        voiceKey = new Hotkey(ModifierKeys.None, key);
        // The Hotkey's text becomes the stored name and replaces any mouse button chosen earlier.
        voiceKeyName = voiceKey.ToString();
        VoiceKeyBox.Text = voiceKeyName;
        Msg.Text = "";
    }
}
