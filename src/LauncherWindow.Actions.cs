/*
 * Partial window class that holds the launcher's UI event handlers: friend trades, shortcut tiles,
 * news expand/collapse, voice settings, the live mic meter, storage actions and countdowns, bag
 * filtering, code redemption and friend-list lookups. Most voice handlers write one field of cfg
 * and then call SaveVoice, which saves and restarts voice in the background. The slider setters
 * only call cfg.Save. Page-dependent handlers check the shared current page name and IsVisible
 * before refreshing, and the timer ticks stop their own timer once that page is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SolriVan;

/// <summary>หน้าของ Launcher</summary>
public partial class LauncherWindow
{
    /// <summary>ยกเลิกของขวัญที่ส่งไป — ไดโนกลับเข้าคลัง</summary>
    Task CancelTrade(long id) =>
        FriendAct("cancel", "&id=" + id, "ยกเลิกแล้ว ไดโนกลับเข้าคลังคุณ", "trade");

    /// <summary>ส่งไดโนให้เพื่อน (ถามยืนยันก่อน)</summary>
    async Task SendTrade(string cls, string toName, int growth, long slotId, string to)
    {
        if (!Confirm.Ask(this, $"Trade {cls} ให้ {toName}?", $"โต {growth}%  ·  ฟรี\nไดโนจะถูกล็อกจนกว่า {toName} จะกดรับ (ยกเลิกได้ระหว่างรอ)", "Trade เลย", false, "🤝")) return;
        // Runs only after the user confirms; a declined dialog returns first and leaves
        // sendToSteam untouched.
        sendToSteam = null;
        await FriendAct("send", $"&slot={slotId}&to={to}", $"ส่ง {cls} แล้ว รอ {toName} กดรับ", "trade");
    }

    /// <summary>ปุ่มทางลัดไปหน้าอื่น</summary>
    void AddFeatTile(UniformGrid feats, string text, string page)
    {
        Border b = new()
        {
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromRgb(234, 244, 255)),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 8, 8),
            Cursor = Cursors.Hand,
            Child = T(text, 13),
        };
        // Each tile captures its own page name, so a click opens the page the tile was built with.
        b.MouseLeftButtonUp += (_, _) => ShowPage(page);
        feats.Children.Add(b);
    }

    void SetNewsOpen(StackPanel details, TextBlock link, bool open)
    {
        details.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        link.Text = open ? "ย่อรายละเอียด ▴" : "อ่านรายละเอียด ▾";
    }

    void ToggleNews(StackPanel details, TextBlock link, string key, MouseButtonEventArgs e)
    {
        // The new state is the opposite of what is on screen, and it is stored under key in
        // newsOpen before the panel and link text change.
        bool open = details.Visibility != Visibility.Visible;
        newsOpen[key] = open;
        SetNewsOpen(details, link, open);
        // Marks the click handled so parent elements do not also react to it.
        e.Handled = true;
    }

    /// <summary>บันทึกค่าเสียงแล้วเริ่มเสียงใหม่</summary>
    void SaveVoice()
    {
        cfg.Save();
        voice.StartInBackground();
    }

    CheckBox VoiceCheck(string text, bool on, Action<bool> set)
    {
        CheckBox c = new()
        {
            Content = text,
            IsChecked = on,
            Margin = new Thickness(0, 4, 0, 4),
            FontSize = 13,
        };
        c.Checked += (_, _) => { set(true); SaveVoice(); };
        c.Unchecked += (_, _) => { set(false); SaveVoice(); };
        return c;
    }

    void SetVoiceEnabled(bool on) => cfg.VoiceEnabled = on;

    void SetVoiceDenoise(bool on) => cfg.VoiceDenoise = on;

    void SetKillFeed(bool on) => cfg.KillFeed = on;

    void SetShowParty(bool on) => cfg.ShowParty = on;

    void SetAnnounceVoice(bool on) => cfg.AnnounceVoice = on;

    void PickMic(ComboBox mics)
    {
        // Index 0 is the default entry. SelectedIndex 0 gives device -1 and an empty name;
        // SelectedIndex 3 gives device 2 and that item's text, read as a string.
        cfg.VoiceInputDevice = mics.SelectedIndex - 1;
        cfg.VoiceInputName = mics.SelectedIndex > 0 ? (string)mics.SelectedItem : "";
        SaveVoice();
    }

    void PickSpeaker(ComboBox outs)
    {
        cfg.VoiceOutputDevice = outs.SelectedIndex - 1;
        cfg.VoiceOutputName = outs.SelectedIndex > 0 ? (string)outs.SelectedItem : "";
        SaveVoice();
    }

    void UsePushToTalk()
    {
        cfg.VoiceMode = "push";
        SaveVoice();
    }

    void UseAutoVoice()
    {
        cfg.VoiceMode = "auto";
        SaveVoice();
    }

    void BeginKeyCapture(TextBox keyBox)
    {
        keyBox.Text = "🎯 กดปุ่มที่ต้องการ… (Esc = ยกเลิก)";
        // The null-conditional call means nothing happens when no handler is attached;
        // EndKeyCapture sends false to close the same state.
        HotkeyCapture?.Invoke(true);
    }

    void EndKeyCapture(TextBox keyBox)
    {
        keyBox.Text = VoiceClient.KeyLabel(cfg.VoiceKey);
        HotkeyCapture?.Invoke(false);
    }

    /// <summary>ปุ่มเมาส์ข้าง/กลาง ใช้เป็นปุ่มพูดได้</summary>
    void CaptureMouseKey(TextBox keyBox, MouseButtonEventArgs e)
    {
        // Only the side and middle buttons map to a key. Left and right clicks give null and stay
        // unhandled, so normal clicks still work.
        string? key = e.ChangedButton switch
        {
            MouseButton.XButton1 => "Mouse4",
            MouseButton.XButton2 => "Mouse5",
            MouseButton.Middle => "MouseMiddle",
            _ => null,
        };
        if (key == null) return;
        e.Handled = true;
        cfg.VoiceKey = key;
        Keyboard.ClearFocus();
        keyBox.Text = VoiceClient.KeyLabel(key);
        SaveVoice();
    }

    /// <summary>รับปุ่มคีย์บอร์ด — ไม่ให้ซ้ำกับปุ่มลัดของ Launcher/HUD</summary>
    void CaptureKey(TextBox keyBox, KeyEventArgs e)
    {
        e.Handled = true;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            Keyboard.ClearFocus();
            return;
        }
        string hotkey = new Hotkey(ModifierKeys.None, key, 0).ToString();
        // A key equal to the launcher or HUD hotkey is rejected, and an unchanged key is not saved
        // again.
        if (!(hotkey == cfg.LauncherHotkey || hotkey == cfg.HudHotkey) && hotkey != cfg.VoiceKey)
        {
            cfg.VoiceKey = hotkey;
            SaveVoice();
        }
        Keyboard.ClearFocus();
        // The label always shows the stored key, so a rejected press visibly falls back to the old
        // one.
        keyBox.Text = VoiceClient.KeyLabel(cfg.VoiceKey);
    }

    void SetVoiceThreshold(double value)
    {
        // Rounds to two decimals, so 0.3456 becomes 0.35. This only saves and does not restart
        // voice.
        cfg.VoiceThreshold = Math.Round(value, 2);
        cfg.Save();
    }

    void SetVoiceVolume(double value)
    {
        cfg.VoiceVolume = Math.Round(value, 2);
        cfg.Save();
    }

    void SetAnnounceVolume(double value)
    {
        // The cast truncates, so a slider value of 42.9 is stored as 42.
        cfg.AnnounceVolume = (int)value;
        cfg.Save();
    }

    void TestAnnounce() => Announcer.Test(cfg.AnnounceVolume);

    /// <summary>มิเตอร์ไมค์ — หยุดเองเมื่อออกจากหน้าตั้งค่า</summary>
    void UpdateVoiceMeter(Grid meter, DispatcherTimer tick, Border talkDot, TextBlock talkText, Border level, Border mark)
    {
        if (!meter.IsVisible)
        {
            // A hidden meter stops the timer only when the window is hidden, the page is no longer
            // settings, or the meter is off screen. Otherwise this tick is skipped and the timer
            // keeps running.
            if (!IsVisible || current != "settings" || PresentationSource.FromVisual(meter) == null) tick.Stop();
            return;
        }
        // Auto mode counts as talking when the mic level reaches the threshold. Push mode checks
        // whether the voice key is held.
        bool talking = cfg.VoiceMode == "auto" ? voice.MicLevel >= cfg.VoiceThreshold : VoiceClient.KeyHeld(cfg.VoiceKey);
        talkDot.Background = new SolidColorBrush(talking ? Color.FromRgb(255, 111, 168) : Color.FromRgb(226, 232, 240));
        talkText.Text = talking
            ? (cfg.VoiceMode == "auto" ? "🎙 ไมค์เปิด" : "🎙 กำลังกด")
            : (cfg.VoiceMode == "auto" ? "○ ไมค์ปิด" : "○ ยังไม่ได้กด");
        talkText.Foreground = new SolidColorBrush(talking ? Colors.White : Soft);
        // The level and threshold are scaled by the meter width. With a width of 200, a level of
        // 0.4 and a threshold of 0.35, the bar is 80 wide and the mark sits at 70.
        level.Width = meter.ActualWidth * voice.MicLevel;
        mark.Margin = new Thickness(meter.ActualWidth * cfg.VoiceThreshold, 0, 0, 0);
        level.Background = new SolidColorBrush(voice.MicLevel >= cfg.VoiceThreshold ? Color.FromRgb(255, 111, 168) : Color.FromRgb(61, 191, 126));
    }

    async Task RefreshStorageIfShown()
    {
        if (current == "storage" && IsVisible) await LoadStorage(true);
    }

    void OpenStorageSetup()
    {
        openSetup();
        storagePoll = null;
        Show("storage");
    }

    static void FitStorageBar(Border usedFill, List<JsonElement> slots, int limit, double width)
        => usedFill.Width = width * Math.Min(1d, (double)slots.Count / Math.Max(1, limit));

    /// <summary>
    /// Deposit has no target slot, so -1 is passed as the id.
    /// </summary>
    Task DepositToStorage() => StorageAction("/deposit", -1);

    /// <summary>นับถอยหลังเปลี่ยนตัว + คูลดาวน์คลัง</summary>
    void UpdateStorageCountdown(TextBlock count, bool depositing, DateTime cdEnd, TextBlock cdText)
    {
        int left = state.Deposit;
        // The count shows while depositing or when Deposit is zero or more. A positive value shows
        // seconds left, zero shows swapping, and a negative value shows waiting for the game.
        count.Visibility = depositing || left >= 0 ? Visibility.Visible : Visibility.Collapsed;
        count.Text = left > 0 ? $"⏳ ยืนนิ่งอีก {left} วิ" : left == 0 ? "⏳ กำลังเปลี่ยนตัว…" : "⏳ รอเริ่มนับในเกม…";
        TimeSpan cd = cdEnd - DateTime.UtcNow;
        cdText.Visibility = cd > TimeSpan.Zero ? Visibility.Visible : Visibility.Collapsed;
        // 75 seconds left gives TotalMinutes 1 and Seconds 15, shown as 01:15.
        cdText.Text = $"⏱ คูลดาวน์อีก {(int)cd.TotalMinutes:00}:{cd.Seconds:00}";
    }

    void StorageCountdownTick(TextBlock count, bool depositing, DateTime cdEnd, TextBlock cdText)
    {
        if (current == "storage" && IsVisible)
        {
            UpdateStorageCountdown(count, depositing, cdEnd, cdText);
            return;
        }
        // Once the window leaves the storage page or is hidden, the shared storageCount timer is
        // stopped.
        storageCount?.Stop();
    }

    Task SwapFromStorage(long id) => StorageAction("/swap", id);

    async Task DiscardFromStorage(long id, string cls)
    {
        // Declining the dialog returns before any storage call.
        if (!Confirm.Ask(this, "ทิ้ง " + cls + " ออกจากคลังถาวร?", "กู้คืนไม่ได้", "ทิ้งถาวร", true, "")) return;
        await StorageAction("/discard", id);
    }

    void OpenLooks() => Show("looks");

    /// <summary>
    /// The "all" category matches every item; any other value needs an exact match.
    /// </summary>
    bool InBagCat(string cat) => bagCat == "ทั้งหมด" || bagCat == cat;

    void OpenRevive()
    {
        reviveOpen = true;
        Show("storage");
        LoadRevive();
    }

    async Task RedeemFromBox(TextBox codeBox, Button codeBtn)
    {
        // Blank or whitespace-only input is ignored, and the trimmed text is what gets redeemed.
        if (codeBox.Text.Trim() == "") return;
        codeBtn.IsEnabled = false;
        await RedeemCode(codeBox.Text.Trim());
        // The bag page is rebuilt only if it is still the current page after the await. The
        // rebuild replaces the disabled button.
        if (current == "bag") Page.Content = BagPage();
    }

    void PickBagCat(string cat)
    {
        bagCat = cat;
        Page.Content = BagPage();
    }

    void UseBagItem(string key, string done) => BagUse(key, done);

    static void OpenSteamProfile(string steam) => Launch("https://steamcommunity.com/profiles/" + steam);

    /// <summary>เพื่อน steam นี้อยู่ในรายการ (list) ของข้อมูลเพื่อนไหม</summary>
    bool InFriendList(string list, string steam) =>
        friendData is { } data
        && data.TryGetProperty(list, out JsonElement items)
        && items.EnumerateArray().Any(x => SStr(x, "steam") == steam);
}
