/*
 * Holds every user preference and stores it as indented JSON in a SolriVan folder under the
 * roaming application-data directory. Load builds the object from that file, falls back to the
 * property defaults when the file is missing or unreadable, and then runs version-stepped
 * migrations on the map zoom. Save writes the whole object back. Callers such as the setup window
 * change the instance in place before calling Save.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Input;

namespace SolriVan;

/// <summary>ตั้งค่า — เก็บไว้ใน %AppData%\SolriVan\settings.json</summary>
public class Settings
{
    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolriVan");
    static string FilePath => Path.Combine(Dir, "settings.json");

    public string Server { get; set; } = "http://203.0.113.10:8080";
    public string Key { get; set; } = "";
    public string SteamId { get; set; } = "";
    public double Left { get; set; } = -1;
    public double Top { get; set; } = -1;
    public double Opacity { get; set; } = 0.95;
    public bool FastHud { get; set; } = true;
    public bool ShowKeyHints { get; set; } = true;  // แผง Sanctuary โชว์คำแนะนำคีย์ลัด
    public List<string> Visited { get; set; } = new(); // ✓ ของที่ไปเก็บแล้ว
    public string VisitedDino { get; set; } = "";
    public double HintLeft { get; set; } = -1;
    public double HintTop { get; set; } = -1;
    public bool ShowParty { get; set; } = true;
    public double PartyLeft { get; set; } = -1;
    public double PartyTop { get; set; } = -1;
    public double Scale { get; set; } = 1.0; // ขนาด HUD ทุกอัน
    // เวอร์ชันค่าตั้ง ใช้ย้ายค่าซูมเก่า: 1.0 → 0.6 → 0.52
    public int SettingsVersion { get; set; }
    public double MapZoom { get; set; } = 0.52;
    public string MapHotkey { get; set; } = "Alt+M";    // เปิดแผนที่ (แบบสลับ = กดอีกทีปิด)
    public string LauncherHotkey { get; set; } = "F4";  // เปิด/ปิด เมนูลัด
    public string HudHotkey { get; set; } = "F8";       // เปิด/ปิด HUD (ข้อมูล DeepSanctuary)
    public string MapKeyMode { get; set; } = "toggle";  // "toggle" กดติด-กดปิด | "hold" กดค้างถึงดู
    public Dictionary<string, bool> Layers { get; set; } = new();       // เปิดปิดทีละชั้น (จำไว้ข้ามการเปิดใหม่)
    // 🎤 คุยเสียง
    public bool VoiceEnabled { get; set; } = true;
    public string VoiceMode { get; set; } = "push";         // "push" กดค้าง | "auto" ส่งเมื่อเสียงดังพอ
    public string VoiceKey { get; set; } = "LeftAlt";       // ปุ่มกดค้างพูด (ชื่อปุ่ม หรือ Mouse4/Mouse5/MouseMiddle)
    public double VoiceThreshold { get; set; } = 0.12;      // auto mode: ดังเท่าไหร่ถึงส่ง
    public double VoiceVolume { get; set; } = 1.0;
    public int VoicePort { get; set; } = 7790;
    // อุปกรณ์เสียงเข้า/ออก (-1 = ไม่ได้เลือก)
    public int VoiceInputDevice { get; set; } = -1;
    public int VoiceOutputDevice { get; set; } = -1;
    // 🩸 ประกาศการตาย
    public bool KillFeed { get; set; } = true;
    public bool KillFeedSound { get; set; } = true;
    public bool AnnounceVoice { get; set; } = true;   // ประกาศด้วยเสียง
    public int AnnounceVolume { get; set; } = 50;    // ความดังเสียงประกาศ

    public bool ShortcutDone { get; set; }
    public bool ShortcutIconFixed { get; set; }
    /// <summary>
    /// Stays null unless the file supplies a value, because it has no initializer.
    /// </summary>
    public double[] Mark { get; set; } // จุดที่มาร์กไว้บนแผนที่

    /// <summary>อ่านไฟล์ — ไม่มีหรืออ่านไม่ได้ = ค่าเริ่มต้น</summary>
    public static Settings Load()
    {
        var s = new Settings();
        // If the file's JSON is the literal null, a fresh default object is used. Malformed JSON
        // or a read error is swallowed and s keeps its defaults. Properties absent from the file
        // keep their initializer values, because deserialization starts from a new instance.
        try { if (File.Exists(FilePath)) s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings(); }
        catch { }
        // ไฟล์เก่าที่ยังเป็นซูม 1.0 → 0.6
        if (s.SettingsVersion < 1)
        {
            // Only a zoom still at the old default is changed, so a user's choice such as 0.8 is
            // kept. The version is raised either way, so this step runs only once.
            if (Math.Abs(s.MapZoom - 1.0) < 0.001) s.MapZoom = 0.6;
            s.SettingsVersion = 1;
        }
        // ซูม 0.6 → 0.52
        if (s.SettingsVersion < 2)
        {
            // The steps run in order, so a version-0 file at 1.0 moves to 0.6 in the first step
            // and on to 0.52 here.
            if (Math.Abs(s.MapZoom - 0.6) < 0.001) s.MapZoom = 0.52;
            s.SettingsVersion = 2;
        }
        // Load never writes the migrated values; they reach disk only on the next Save.
        return s;
    }

    public void Save()
    {
        // Creates the folder first so that WriteAllText has a directory to write into. Exceptions
        // from either call propagate to the caller.
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
