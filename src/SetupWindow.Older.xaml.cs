/*
 * Code-behind for a settings dialog that edits a Settings instance. It loads the current values
 * into the controls, captures a map hotkey and a push-to-talk key, signs in through Steam, and on
 * OK confirms the sign-in with the server before writing everything back and saving. Pending
 * choices live in fields (steamId, token, mapKey, voiceKeyName) and reach the Settings object only
 * in Ok_Click, so closing the dialog any other way leaves the settings untouched.
 */
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace SolriVan;

public partial class SetupWindow : Window
{
    readonly Settings cfg;
    Hotkey mapKey;
    public SetupWindow(Settings cfg)
    {
        InitializeComponent();
        this.cfg = cfg;
        steamId = cfg.SteamId;
        token = cfg.Key;
        // Must come after steamId and token are assigned, because ShowAccount decides what to show
        // from them. It is not awaited, so the profile fetch finishes after the constructor
        // returns.
        ShowAccount();
        mapKey = Hotkey.Parse(cfg.MapHotkey, new Hotkey(ModifierKeys.Alt, Key.M));
        MapKey.Text = mapKey.ToString();
        (cfg.MapKeyMode == "hold" ? ModeHold : ModeToggle).IsChecked = true;
        ScaleSlider.Value = cfg.Scale;
        ScaleText.Text = $"{cfg.Scale:P0}";
        VoiceOn.IsChecked = cfg.VoiceEnabled;
        (cfg.VoiceMode == "auto" ? VoiceAuto : VoicePush).IsChecked = true;
        voiceKey = Hotkey.Parse(cfg.VoiceKey, new Hotkey(ModifierKeys.None, Key.LeftAlt));
        VoiceKeyBox.Text = VoiceClient.KeyLabel(cfg.VoiceKey);
        // voiceKeyName, not voiceKey, is what gets saved, so it can hold mouse-button names that
        // are not keyboard keys.
        voiceKeyName = cfg.VoiceKey;
        // ปุ่มเมาส์ข้าง/กลางก็ตั้งเป็นปุ่มพูดได้
        VoiceKeyBox.PreviewMouseDown += (_, e) =>
        {
            // Only the two side buttons and the middle button are captured; any other button falls
            // through to normal handling.
            var n = e.ChangedButton switch
            {
                MouseButton.XButton1 => "Mouse4",
                MouseButton.XButton2 => "Mouse5",
                MouseButton.Middle => "MouseMiddle",
                _ => null,
            };
            if (n == null) return;
            e.Handled = true;
            voiceKeyName = n;
            VoiceKeyBox.Text = VoiceClient.KeyLabel(n);
        };
        ThresholdSlider.Value = cfg.VoiceThreshold;
        VolumeSlider.Value = cfg.VoiceVolume;
        ZoomSlider.Value = cfg.MapZoom;
        ZoomText.Text = RadiusText(cfg.MapZoom);
    }
    Hotkey voiceKey;
    string voiceKeyName = "LeftAlt";

    void VoiceKey_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so this
        // picks the key actually pressed.
        var k = e.Key == Key.System ? e.SystemKey : e.Key;
        if (k == Key.F8 || k == Key.Escape) { Msg.Text = "F8 กับ Esc ใช้กับปุ่มอื่นอยู่แล้ว เลือกปุ่มอื่น"; return; }
        voiceKey = new Hotkey(ModifierKeys.None, k);
        voiceKeyName = voiceKey.ToString();
        VoiceKeyBox.Text = voiceKeyName;
        Msg.Text = "";
    }

    /// <summary>
    /// Approximate view radius in metres, 260 divided by the zoom and rounded to the nearest 10.
    /// For example, zoom 0.52 gives 500, shown as "~500 ม.".
    /// </summary>
    static string RadiusText(double zoom) =>
        $"~{System.Math.Round(260 / zoom / 10) * 10:N0} ม.";

    void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // อาจถูกเรียกระหว่าง InitializeComponent ก่อน ZoomText ถูกสร้าง
        if (ZoomText != null) ZoomText.Text = RadiusText(e.NewValue);
    }

    void MapKey_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        var k = e.Key == Key.System ? e.SystemKey : e.Key; // Alt+…
        // A lone modifier press is ignored so the user can keep holding it and then press the real
        // key. At that point, Keyboard.Modifiers supplies whatever modifiers are held.
        if (k is Key.LeftAlt or Key.RightAlt or Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return; // ยังเป็นแค่ modifier อย่างเดียว
        if (k == Key.F8 || k == Key.Escape) { Msg.Text = "F8 กับ Esc ใช้กับปุ่มอื่นอยู่แล้ว เลือกปุ่มอื่น"; return; }
        mapKey = new Hotkey(Keyboard.Modifiers, k);
        MapKey.Text = mapKey.ToString();
        Msg.Text = "";
    }

    async void SteamBtn_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while sign-in runs so that a second click can't start another
        // attempt; finally re-enables it in every outcome.
        SteamBtn.IsEnabled = false;
        Msg.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105));
        Msg.Text = "เปิดหน้า Steam ในเบราว์เซอร์แล้ว เข้าสู่ระบบและกด Sign In จากนั้นกลับมาที่นี่";
        try
        {
            var s = await SteamLogin.SignInToServer(cfg.Server, System.Threading.CancellationToken.None);
            // A null result means the sign-in failed or timed out. The new id and token stay in
            // fields until OK saves them.
            if (s != null)
            {
                steamId = s.SteamId;
                token = s.Token;
                ShowAccount();
                Msg.Text = "เข้าสู่ระบบแล้ว ✓ กดบันทึกเพื่อเริ่มใช้";
            }
            else
            {
                Msg.Foreground = System.Windows.Media.Brushes.Crimson;
                Msg.Text = "เข้าสู่ระบบ Steam ไม่สำเร็จหรือหมดเวลา ลองใหม่";
            }
        }
        catch (Exception ex)
        {
            Msg.Foreground = System.Windows.Media.Brushes.Crimson;
            Msg.Text = "เปิดระบบล็อกอินไม่ได้: " + ex.Message;
        }
        finally
        {
            SteamBtn.IsEnabled = true;
        }
    }

    void ResetKey_Click(object sender, RoutedEventArgs e)
    {
        mapKey = new Hotkey(ModifierKeys.Alt, Key.M);
        MapKey.Text = mapKey.ToString();
    }

    string steamId, token;
    /// <summary>
    /// Requires exactly 48 lowercase hex characters; null is treated as an empty string and fails.
    /// </summary>
    static bool IsToken(string k) => System.Text.RegularExpressions.Regex.IsMatch(k ?? "", "^[0-9a-f]{48}$");

    async void ShowAccount()
    {
        var valid = IsToken(token) && !string.IsNullOrWhiteSpace(steamId);
        AccountCard.Visibility = valid ? Visibility.Visible : Visibility.Collapsed;
        NotSignedIn.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
        SteamBtn.Content = valid ? "🎮  เปลี่ยนบัญชี Steam" : "🎮  เข้าสู่ระบบด้วย Steam";
        if (!valid) return;
        Steam.Text = "Steam ID " + steamId;
        AccountName.Text = "…";
        // ดึงชื่อและรูปโปรไฟล์จาก Steam
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // Fetches the public profile as XML and pulls the display name and medium avatar URL
            // out of their CDATA sections. Any network or parsing failure just shows a generic
            // name.
            var xml = await http.GetStringAsync($"https://steamcommunity.com/profiles/{steamId}/?xml=1");
            var name = Regex.Match(xml, @"<steamID><!\[CDATA\[(.*?)\]\]></steamID>");
            var avatar = Regex.Match(xml, @"<avatarMedium><!\[CDATA\[(.*?)\]\]></avatarMedium>");
            AccountName.Text = name.Success ? name.Groups[1].Value : "Steam";
            if (avatar.Success) Avatar.ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri(avatar.Groups[1].Value));
        }
        catch { AccountName.Text = "Steam"; }
    }

    async void Ok_Click(object sender, RoutedEventArgs e)
    {
        Msg.Text = "";
        Ok.IsEnabled = false;
        try
        {
            // Checks only that both values are present; IsToken's format check affects display,
            // not saving.
            if (string.IsNullOrWhiteSpace(steamId) || string.IsNullOrWhiteSpace(token))
            {
                Msg.Text = "กด \"เข้าสู่ระบบด้วย Steam\" ก่อน";
                return;
            }
            // ตรวจ token กับเซิร์ฟก่อนบันทึก
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            var me = $"{cfg.Server.TrimEnd('/')}/api/me?id={steamId}&key={Uri.EscapeDataString(token)}";
            var res = await http.GetAsync(me);
            // Only a 403 reply stops the save; other status codes continue to saving. A network
            // failure or timeout goes to the catch.
            if (res.StatusCode == HttpStatusCode.Forbidden)
            {
                Msg.Text = "การเข้าสู่ระบบหมดอายุ กดเข้าสู่ระบบด้วย Steam ใหม่";
                return;
            }

            cfg.SteamId = steamId;
            cfg.Key = token;
            cfg.MapHotkey = mapKey.ToString();
            cfg.MapKeyMode = ModeHold.IsChecked == true ? "hold" : "toggle";
            // Slider values are rounded to two decimals before they are stored, so 0.5234 becomes
            // 0.52.
            cfg.Scale = System.Math.Round(ScaleSlider.Value, 2);
            cfg.MapZoom = System.Math.Round(ZoomSlider.Value, 2);
            cfg.VoiceEnabled = VoiceOn.IsChecked == true;
            cfg.VoiceMode = VoiceAuto.IsChecked == true ? "auto" : "push";
            cfg.VoiceKey = voiceKeyName;
            cfg.VoiceThreshold = System.Math.Round(ThresholdSlider.Value, 2);
            cfg.VoiceVolume = System.Math.Round(VolumeSlider.Value, 2);
            cfg.Save();
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Msg.Text = "เชื่อมต่อเซิร์ฟไม่ได้: " + ex.Message;
        }
        finally
        {
            Ok.IsEnabled = true;
        }
    }

    void ScaleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The null check covers a ValueChanged event that can fire during InitializeComponent,
        // before ScaleText exists.
        if (ScaleText != null) ScaleText.Text = $"{e.NewValue:P0}";
    }
}
