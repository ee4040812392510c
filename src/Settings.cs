/*
 * Holds user preferences as public properties that System.Text.Json reads from and writes to
 * settings.json under the application-data folder. Load starts from defaults, overlays the file,
 * then runs numbered migration steps in order until the version reaches 5. Save writes the object
 * back indented. Reporter reads Server and Key through the function passed to Reporter.Start.
 */
using System.IO;
using System.Text.Json;

namespace SolriVan;

/// <summary>การตั้งค่า — %APPDATA%/SolriVan/settings.json</summary>
public class Settings
{
    // ขนาดหน้าต่าง launcher
    public double LauncherW { get; set; } = 0;
    public double LauncherH { get; set; } = 0;

    /// <summary>
    /// Reporter trims a trailing slash before appending the report path, so the value works with or
    /// without one.
    /// </summary>
    public string Server { get; set; } = "http://203.0.113.10:8080";
    /// <summary>
    /// While this is blank, Reporter sends nothing and queued reports stay in the file.
    /// </summary>
    public string Key { get; set; } = "";
    public string SteamId { get; set; } = "";

    // ตำแหน่ง HUD (-1 = ยังไม่ได้ตั้ง)
    public double Left { get; set; } = -1;
    public double Top { get; set; } = -1;
    public double Opacity { get; set; } = 0.95;
    public bool FastHud { get; set; } = true;
    public bool GpuHud { get; set; } = false;
    public bool D2DHud { get; set; } = false;

    // การแสดงผล HUD
    public bool ShowKeyHints { get; set; } = true; public List<string> Visited { get; set; } = new();
    public string VisitedDino { get; set; } = "";          // ไดโนที่ Visited เป็นของ
    public double HintLeft { get; set; } = -1; public double HintTop { get; set; } = -1;       // ตำแหน่งช่อง key hints
    public bool ShowParty { get; set; } = true;
    public double PartyLeft { get; set; } = -1; public double PartyTop { get; set; } = -1;     // ตำแหน่ง party strip
    public double Scale { get; set; } = 1.0;
    // มุม HUD / รูปแบบแผนที่และแถบ
    public string HudCorner { get; set; } = "";
    public string MapStyle { get; set; } = "square";
    public string BarsStyle { get; set; } = "full";
    public string MapSide { get; set; } = "left";    // ซ้าย/ขวา
    public string GaugePlace { get; set; } = "side";
    public double MapZoom { get; set; } = 0.52;
    /// <summary>
    /// Hotkey strings use the '+'-joined form Hotkey.Parse reads, such as Alt+M or a bare F4.
    /// </summary>
    public string MapHotkey { get; set; } = "Alt+M";
    public string LauncherHotkey { get; set; } = "F4";
    public string HudHotkey { get; set; } = "F8";
    public string MapKeyMode { get; set; } = "toggle";

    public Dictionary<string, bool> Layers { get; set; } = new();

    // ---- voice chat ----
    public bool VoiceEnabled { get; set; } = true;
    public string VoiceMode { get; set; } = "push";
    public string VoiceKey { get; set; } = "LeftAlt";
    public double VoiceThreshold { get; set; } = 0.1;
    public double VoiceMicGain { get; set; } = 1.2;
    public bool VoiceDenoise { get; set; } = true;
    public double VoiceVolume { get; set; } = 1.0;
    public int VoicePort { get; set; } = 7790;
    /// <summary>
    /// The version 4 step copies device names from in-range indices into the two name fields.
    /// </summary>
    public int VoiceInputDevice { get; set; } = -1; public int VoiceOutputDevice { get; set; } = -1;
    public string VoiceInputName { get; set; } = ""; public string VoiceOutputName { get; set; } = "";

    // ---- kill feed / ประกาศ ----
    public bool KillFeed { get; set; } = true;
    public bool KillFeedSound { get; set; } = true;
    public bool AnnounceVoice { get; set; } = true;
    public int AnnounceVolume { get; set; } = 50;
    public bool DiscordStatus { get; set; } = true;
    public bool ShortcutDone { get; set; } = false;
    public bool ShortcutIconFixed { get; set; } = false;
    public bool DarkTheme { get; set; } = false;
    public double[]? Mark { get; set; }
    /// <summary>
    /// A new object starts at 0, so Load also runs every migration on pure defaults. These leave
    /// the defaults unchanged and end at 5.
    /// </summary>
    public int SettingsVersion { get; set; } = 0;     // เวอร์ชันของไฟล์ settings สำหรับย้ายค่าเดิม

    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolriVan");
    private static string FilePath => Path.Combine(Dir, "settings.json");

    public static Settings Load()
    {
        Settings s = new();
        // A missing, unreadable or malformed file, or a JSON null, leaves the defaults in place.
        // Properties absent from the file keep their initializer values.
        try { if (File.Exists(FilePath)) s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new(); } catch { }
        // ย้ายค่าเดิมตามเวอร์ชัน
        if (s.SettingsVersion < 1)
        {
            // These steps replace only values equal to an old default, so other values stay. A
            // version 0 file with MapZoom 1.0 becomes 0.6 here and 0.52 in the next step.
            if (Math.Abs(s.MapZoom - 1.0) < 0.001) s.MapZoom = 0.6;
            s.SettingsVersion = 1;
        }
        if (s.SettingsVersion < 2)
        {
            if (Math.Abs(s.MapZoom - 0.6) < 0.001) s.MapZoom = 0.52;
            s.SettingsVersion = 2;
        }
        if (s.SettingsVersion < 3) { if (Math.Abs(s.VoiceThreshold - 0.12) < 0.001) s.VoiceThreshold = 0.10; s.SettingsVersion = 3; }
        if (s.SettingsVersion < 4)
        {
            try
            {
                // Indices outside the current device counts are skipped, and any audio error is
                // swallowed so the version still advances.
                if (s.VoiceInputDevice >= 0 && s.VoiceInputDevice < NAudio.Wave.WaveInEvent.DeviceCount)
                    s.VoiceInputName = NAudio.Wave.WaveInEvent.GetCapabilities(s.VoiceInputDevice).ProductName;
                if (s.VoiceOutputDevice >= 0 && s.VoiceOutputDevice < NAudio.Wave.WaveOut.DeviceCount)
                    s.VoiceOutputName = NAudio.Wave.WaveOut.GetCapabilities(s.VoiceOutputDevice).ProductName;
            }
            catch { }
            s.SettingsVersion = 4;
        }
        // Unlike the earlier steps, this turns denoise on regardless of the stored value.
        if (s.SettingsVersion < 5) { s.VoiceDenoise = true; s.SettingsVersion = 5; }
        // Migrated values exist only in memory until Save is called.
        return s;
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        // โหมดทดสอบไม่บันทึก
        if (App.TestMapKey != null || App.ThemeShots != null) return;
        // Write failures are not caught here and reach the caller, unlike read failures in Load.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
