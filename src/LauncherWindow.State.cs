/*
 * Holds the launcher window's per-window state and the fixed tables its pages read. Readonly
 * fields come from the constructor. The JSON payloads stay null until a load succeeds. Flags,
 * timers and partial selections are kept per page. The caches and lookup tables are static, so
 * every window in the process shares them. Several tables must agree on string keys: tier keys
 * across TierLook, ReviveFree and ReviveAgain, and skin part keys across SkinParts and the two Gz
 * field lists.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SolriVan;

/// <summary>สถานะของ Launcher: ค่าที่ส่งมาตอนสร้าง ข้อมูลที่โหลดจากเซิร์ฟ ตัวจับเวลา และตารางคงที่.</summary>
public partial class LauncherWindow
{
    // ===================== ค่าที่ส่งมาตอนสร้าง =====================

    private readonly Settings cfg;
    private readonly VoiceClient voice;
    private readonly LiveState state;
    private readonly Action openSetup;

    /// <summary>แผนที่ใหญ่ที่ฝังในหน้าแผนที่ (MainWindow ให้มา).</summary>
    public Func<MapWindow>? MapProvider { get; set; }

    /// <summary>ปุ่มลัดเปลี่ยนแล้ว — MainWindow ลงทะเบียนปุ่มลัดใหม่.</summary>
    public event Action? HotkeysChanged;

    /// <summary>true = กำลังรอกดปุ่มใหม่ (ปุ่มลัดเดิมต้องหยุดทำงาน), false = เสร็จแล้ว.</summary>
    public event Action<bool>? HotkeyCapture;

    // ===================== ข้อมูลจากเซิร์ฟ (null = ยังไม่โหลด/โหลดไม่ได้) =====================

    private JsonElement? info, looks, revive, shop, skin, storage, roleList, onlineList, statsData, myDc, memberTiers;
    private string? memberMine;
    private Dictionary<string, long>? memberEnds;

    // ===================== สถานะหน้า =====================

    private bool myDiscord, roleLoaded, reviveOpen, mapHooked, compact, dark, gzClassic, pillInPlace;
    private WrapPanel? reviveList;
    private Image? hudPreviewImg;
    private DinoModelView? modelView;
    /// <summary>
    /// DispatcherTimer raises Tick on the dispatcher thread that owns it, so tick handlers can
    /// touch the window's controls directly without marshalling.
    /// </summary>
    private DispatcherTimer? skinPoll, skinTick, previewDebounce, topupWatch, storagePoll, storageCount, flowTimer;
    private string? skinJobId;
    private DateTime skinJobAt;
    private int? skinPattern;
    private Dictionary<string, string>? gzMix;
    private string? gzStyleSeenState;
    /// <summary>
    /// Pairs each palette swatch Border with the hex string it shows, so a click or a redraw can
    /// map the control back to its colour.
    /// </summary>
    private List<(Border box, string hex)>? palCells;
    /// <summary>--gzshot: ตัวอย่างสีวิ่งตั้งแต่สร้าง ไม่รอ Loaded.</summary>
    private static bool GzShotMode;

    // ใช้ร่วมกันทุกหน้าต่าง (static NewsRow / WebPic / Wheel อ่านตรงนี้)
    private static readonly Dictionary<string, bool> newsOpen = [];
    /// <summary>
    /// These caches are static: entries added by one window stay available to later windows for the
    /// life of the process. They are plain Dictionary objects without locking, so concurrent writes
    /// from several threads are not supported.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> webPics = [];
    private static readonly Dictionary<(int, double), BitmapSource> wheels = [];

    /// <summary>
    /// Each window owns its own client. A request that takes longer than 8 seconds is cancelled and
    /// surfaces as a TaskCanceledException, not as an HTTP error status.
    /// </summary>
    private readonly HttpClient roleHttp = new() { Timeout = TimeSpan.FromSeconds(8) };

    // ===================== สี =====================

    private static readonly Color Pink = Color.FromRgb(0xFF, 0x5F, 0xA3);
    private static readonly Color Soft = Color.FromRgb(0x64, 0x74, 0x8B);
    private static readonly Color Ink = Color.FromRgb(0x24, 0x34, 0x5A);
    private static readonly Color CardNavy = Color.FromRgb(20, 26, 46);
    /// <summary>ป้ายอันดับ 1-3: ทอง เงิน ทองแดง.</summary>
    private static readonly Color[] Medals = [Color.FromRgb(255, 210, 90), Color.FromRgb(203, 213, 225), Color.FromRgb(232, 168, 124)];

    // ===================== สกิน =====================

    /// <summary>ส่วนของสกินตามลำดับในเกม (ลำดับนี้ใช้ในโค้ดแชร์สีด้วย ห้ามสลับ).</summary>
    private static readonly (string key, string label)[] SkinParts =
    [
        ("BodyColor", "ลำตัว"),
        ("FlankColor", "สีข้าง"),
        ("UnderbellyColor", "ใต้ท้อง"),
        ("MarkingsColor", "ลาย"),
        ("Detail1Color", "รายละเอียด"),
        ("MaleDisplayColor", "สีโชว์ (ตัวผู้)"),
        ("EyesColor", "ตา"),
        ("MouthColor", "ปาก"),
        ("TeethColor", "ฟัน"),
        ("ClawsColor", "เล็บ"),
    ];

    /// <summary>ชุดสีเรืองแสง Godzilla: รหัส · ชื่อบนการ์ด · สีเรือง.</summary>
    private static readonly (string k, string bg, Color hx)[] GzSets =
    [
        ("gzred", "แดง", Color.FromRgb(255, 64, 48)),
        ("gzblue", "ฟ้า", Color.FromRgb(64, 168, 255)),
        ("gzpurple", "ม่วง", Color.FromRgb(176, 96, 255)),
        ("gzgold", "ทอง", Color.FromRgb(255, 196, 48)),
    ];

    // สีเก่า = ตา + หงอน · สีปัจจุบัน = ตา หงอน รายละเอียด ปาก ฟัน เล็บ
    private static readonly string[] GzClassicFields = ["EyesColor", "MaleDisplayColor"];
    /// <summary>
    /// Both lists use key names from SkinParts. The newer list keeps the two older parts first and
    /// adds four more: Detail1Color, MouthColor, TeethColor and ClawsColor.
    /// </summary>
    private static readonly string[] GzNewFields = ["EyesColor", "MaleDisplayColor", "Detail1Color", "MouthColor", "TeethColor", "ClawsColor"];

    // ===================== ร้านค้า / กระเป๋า / สมาชิก =====================

    /// <summary>ร้านค้าที่มีรูปอยู่บนเว็บ (WebPic ต่อ path เข้าไป).</summary>
    private const string Site = "https://dino-shop.example";

    /// <summary>แท็บหมวดร้านค้า: id (ตรงกับ cat หรือชนิดใน grant) · รูป · ชื่อ.</summary>
    private static readonly (string id, string img, string name)[] ShopCats =
    [
        ("all", "/shop/cats/all.png", "ทั้งหมด"),
        ("carcass", "/shop/cats/carcass.png", "ซากอาหาร"),
        ("deco", "/shop/cats/deco.png", "ของแต่งตัว"),
        ("slot", "/shop/cats/slot.png", "ช่องคลัง"),
        ("revive", "/shop/cats/revive.png", "ใบชุบ"),
        ("other", "/shop/cats/other.png", "อื่น ๆ"),
    ];

    /// <summary>ชนิดของแต่ง (grant) — รวมอยู่หมวด "deco" และเรียงตามลำดับนี้.</summary>
    private static readonly string[] Deco = ["frame", "color", "kill"];

    /// <summary>ของในกระเป๋าที่เป็น Dino Boost: ชื่อที่โชว์ · ข้อความหลังใช้ · รหัสรูป (/shop/items/…).</summary>
    private static readonly Dictionary<string, (string Name, string Done, string Pic)> BoostItems = new()
    {
        ["Nutrients"] = ("อาหาร + สารอาหารเต็ม", "✓ อาหารและสารอาหารเต็มแล้ว (ไดโนที่เล่นอยู่)", "nutrients"),
    };

    /// <summary>ของในกระเป๋าที่เป็นต้นผลไม้ (ปลูกในเกม).</summary>
    private static readonly HashSet<string> PlantKinds = ["Seed"];

    /// <summary>หมวดในกระเป๋า — ตรงกับชนิดที่ BagPage ตั้งให้ของแต่ละชิ้น.</summary>
    private static readonly string[] BagCats = ["ทั้งหมด", "ซาก", "Dino Boost", "ต้นผลไม้", "ใบชุบ"];

    /// <summary>หน้าตาการ์ดสมาชิกแต่ละระดับ.</summary>
    private sealed record TierStyle(Color ring, string? badge, string desc)
    {
        /// <summary>สีตัวอักษรบนพื้นกรมท่า: สีขอบที่อ่อนลงครึ่งทางไปขาว.</summary>
        public Brush AccentBrush() => new SolidColorBrush(Color.FromRgb((byte)((ring.R + 255) / 2), (byte)((ring.G + 255) / 2), (byte)((ring.B + 255) / 2)));
    }

    /// <summary>
    /// Keys here must match those in ReviveFree and ReviveAgain. AccentBrush halves the distance of
    /// each channel to 255 with integer division. For crystal, the ring (96, 190, 240) gives
    /// (351/2, 445/2, 495/2) = (175, 222, 247).
    /// </summary>
    private static readonly Dictionary<string, TierStyle> TierLook = new()
    {
        ["crystal"] = new(Color.FromRgb(96, 190, 240), null, "เริ่มต้นสบาย ๆ · ช่องคลังเพิ่ม คูลดาวน์สั้นลง"),
        ["aurora"] = new(Color.FromRgb(64, 200, 160), "ยอดนิยม", "เล่นทุกวัน · ใบชุบฟรีมากขึ้น คูลดาวน์สั้นกว่าเดิม"),
        ["eternal"] = new(Color.FromRgb(168, 112, 255), null, "สายสะสม · ช่องคลังเยอะ รอชุบซ้ำสั้น"),
        ["radiant"] = new(Color.FromRgb(255, 184, 64), "คุ้มสุด", "สิทธิ์ครบที่สุด · คลังใหญ่สุด คูลดาวน์สั้นสุด"),
    };

    /// <summary>ระดับที่ได้คอลัมน์กว้างกว่าและการ์ดใหญ่กว่า.</summary>
    private static readonly HashSet<string> TierBig = ["radiant"];

    /// <summary>ใบชุบฟรีต่อเดือน และเวลารอชุบซ้ำ ของแต่ละระดับ (คีย์ต้องตรงกันทั้งสองตาราง).</summary>
    private static readonly Dictionary<string, int> ReviveFree = new() { ["crystal"] = 1, ["aurora"] = 2, ["eternal"] = 3, ["radiant"] = 4 };
    /// <summary>
    /// Values are display text in h:mm form followed by a unit label; nothing here parses them into
    /// a TimeSpan.
    /// </summary>
    private static readonly Dictionary<string, string> ReviveAgain = new() { ["crystal"] = "1:30 ชม.", ["aurora"] = "1:00 ชม.", ["eternal"] = "0:30 ชม.", ["radiant"] = "0:15 ชม." };

    /// <summary>โบนัสเติม Coupon (%) ของแต่ละระดับ — ยังไม่มีระดับไหนได้.</summary>
    private static readonly Dictionary<string, int> TopupBonus = [];

    // ===================== อื่น ๆ =====================

    /// <summary>บอร์ดเสียงประกาศ: คลิป (voice.&lt;clip&gt;.m4a) · ไอคอน · ชื่อ · ข้อความแบนเนอร์เริ่มต้น.</summary>
    private static readonly (string clip, string label, string feel, string text)[] SoundClips =
    [
        ("announce", "📢", "ประกาศทั่วไป", "ประกาศจากทีมงาน"),
        ("restart10", "⏰", "รีสตาร์ท 10 นาที", "เซิร์ฟจะรีสตาร์ทใน 10 นาที หาที่ปลอดภัยแล้วออกจากเกมก่อนนะ"),
        ("restart5", "⏰", "รีสตาร์ท 5 นาที", "เซิร์ฟจะรีสตาร์ทใน 5 นาที หาที่ปลอดภัยแล้วออกจากเกมก่อนนะ"),
        ("restart1", "🚨", "รีสตาร์ท 1 นาที", "เซิร์ฟจะรีสตาร์ทใน 1 นาที ออกจากเกมตอนนี้เลย"),
    ];

    /// <summary>สายพันธุ์ที่เล่นได้ (การ์ดโควตา).</summary>
    private static readonly string[] Species =
    [
        "Allosaurus", "Beipiaosaurus", "Camarasaurus", "Compsognathus", "Deinosuchus", "Dryosaurus", "Hypsilophodon",
        "Kentrosaurus", "Puertasaurus", "Stegosaurus", "Triceratops", "Troodon", "Tyrannosaurus",
    ];

    // ไอคอนเส้น 24×24
    private static readonly Geometry? CopyIcon = ParseOrNull("M9,9 H19 V19 H9 Z M5,15 V5 H15");
    /// <summary>
    /// Each icon is parsed once, during static initialisation. ParseOrNull yields a nullable
    /// Geometry, so code that draws these icons must allow for null.
    /// </summary>
    private static readonly Geometry? TickIcon = ParseOrNull("M5,12.5 L10,17.5 L19,7");
    /// <summary>
    /// In the WPF path mini-language, the leading F0 selects the even-odd fill rule. As a result,
    /// the inner circles drawn inside the outer circle render as holes, not as filled areas.
    /// </summary>
    private static readonly Geometry? SteamLogo = ParseOrNull(
        "F0 M1,12 A11,11 0 1 0 23,12 A11,11 0 1 0 1,12 Z " +
        "M12.4,8 A3.6,3.6 0 1 0 19.6,8 A3.6,3.6 0 1 0 12.4,8 Z M14,8 A2,2 0 1 0 18,8 A2,2 0 1 0 14,8 Z " +
        "M5.9,15.5 A2.6,2.6 0 1 0 11.1,15.5 A2.6,2.6 0 1 0 5.9,15.5 Z");
}
