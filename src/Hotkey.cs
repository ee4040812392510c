/*
 * Describes a global hotkey as modifiers plus either a keyboard key or a mouse-button virtual-key
 * code. It yields the Win32 modifier mask and virtual-key pair. ToString writes modifiers in the
 * fixed order Ctrl, Alt, Shift, Win before the key, and Parse reads that text back, so a saved
 * string round-trips.
 */
using System.Windows.Input;

namespace SolriVan;

/// <summary>
/// Windows global hotkey (ไม่ต้องมี focus) — ปุ่มคีย์บอร์ดหรือปุ่มเมาส์ + modifier
/// </summary>
public readonly record struct Hotkey(ModifierKeys Mods, Key Key, int Mouse = 0) // Mouse: VK ปุ่มเมาส์ (4 = กลาง, 5/6 = ปุ่มข้าง), 0 = ใช้ Key
{
    /// <summary>
    /// Key is passed as 0, which is Key.None, so Vk and ToString use the mouse code instead.
    /// </summary>
    public static Hotkey MouseButton(ModifierKeys mods, int vk) => new(mods, 0, vk);
    /// <summary>
    /// Any code other than 4 or 5 is named Mouse5, which Parse maps back to 6.
    /// </summary>
    private static string MouseName(int vk) => vk switch { 4 => "MouseMiddle", 5 => "Mouse4", _ => "Mouse5" };

    /// <summary>
    /// Bits follow the Win32 hotkey modifier flags: Alt 1, Control 2, Shift 4, Windows 8, so
    /// Ctrl+Shift gives 6.
    /// </summary>
    public uint Win32Mods =>
        (Mods.HasFlag(ModifierKeys.Alt) ? 1u : 0) | (Mods.HasFlag(ModifierKeys.Control) ? 2u : 0) |
        (Mods.HasFlag(ModifierKeys.Shift) ? 4u : 0) | (Mods.HasFlag(ModifierKeys.Windows) ? 8u : 0);
    public uint Vk => Mouse != 0 ? (uint)Mouse : (uint)KeyInterop.VirtualKeyFromKey(Key);

    public override string ToString()
    {
        var p = new List<string>();
        if (Mods.HasFlag(ModifierKeys.Control)) p.Add("Ctrl");
        if (Mods.HasFlag(ModifierKeys.Alt)) p.Add("Alt");
        if (Mods.HasFlag(ModifierKeys.Shift)) p.Add("Shift");
        if (Mods.HasFlag(ModifierKeys.Windows)) p.Add("Win");
        p.Add(Mouse != 0 ? MouseName(Mouse) : Key.ToString());
        return string.Join("+", p);
    }

    public static Hotkey Parse(string s, Hotkey fallback)
    {
        try
        {
            ModifierKeys m = 0; Key k = Key.None; int mouse = 0;
            foreach (var raw in s.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                switch (raw.ToLowerInvariant())
                {
                    case "ctrl": case "control": m |= ModifierKeys.Control; break;
                    case "alt": m |= ModifierKeys.Alt; break;
                    case "shift": m |= ModifierKeys.Shift; break;
                    case "win": m |= ModifierKeys.Windows; break;
                    case "mousemiddle": mouse = 4; break;
                    case "mouse4": mouse = 5; break;
                    case "mouse5": mouse = 6; break;
                    // Tokens are case-insensitive. An unknown name makes Enum.Parse throw, and the
                    // catch returns fallback.
                    default: k = Enum.Parse<Key>(raw, true); break;
                }
            }
            // A mouse token wins over any key token. Modifiers alone, or an empty string, yield
            // fallback.
            return mouse != 0 ? MouseButton(m, mouse) : (k == Key.None ? fallback : new Hotkey(m, k));
        }
        catch { return fallback; }
    }
}
