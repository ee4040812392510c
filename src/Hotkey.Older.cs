/*
 * Represents a key combination as WPF modifier flags plus one key, converts it to the Win32
 * modifier mask and virtual-key code, and converts it to and from text such as "Ctrl+Shift+N".
 * ToString and Parse use the same modifier words, so a saved string round-trips.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace SolriVan;

/// <summary>คีย์ลัด เช่น "Alt+M", "Ctrl+Shift+N", "F12" — แปลงเป็น Win32 mods+vk ได้</summary>
public readonly record struct Hotkey(ModifierKeys Mods, Key Key)
{
    /// <summary>
    /// Packs the modifier flags into the Win32 bit mask (Alt 1, Control 2, Shift 4, Windows 8), so
    /// Ctrl+Shift gives 6.
    /// </summary>
    public uint Win32Mods =>
        (Mods.HasFlag(ModifierKeys.Alt) ? 0x1u : 0) | (Mods.HasFlag(ModifierKeys.Control) ? 0x2u : 0) |
        (Mods.HasFlag(ModifierKeys.Shift) ? 0x4u : 0) | (Mods.HasFlag(ModifierKeys.Windows) ? 0x8u : 0);
    public uint Vk => (uint)KeyInterop.VirtualKeyFromKey(Key);

    public override string ToString()
    {
        var parts = new List<string>();
        if (Mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (Mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (Mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (Mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(Key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>แปลง "Alt+M" กลับเป็น Hotkey — ผิดรูปแบบคืน fallback เสมอ ไม่พัง</summary>
    public static Hotkey Parse(string s, Hotkey fallback)
    {
        try
        {
            var mods = ModifierKeys.None;
            var key = Key.None;
            // Each trimmed, non-empty token is either a modifier word or a key name; if several
            // key names appear, the last one wins.
            foreach (var part in s.Split('+', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
            {
                switch (part.ToLowerInvariant())
                {
                    case "ctrl" or "control": mods |= ModifierKeys.Control; break;
                    case "alt": mods |= ModifierKeys.Alt; break;
                    case "shift": mods |= ModifierKeys.Shift; break;
                    case "win": mods |= ModifierKeys.Windows; break;
                    default: key = System.Enum.Parse<Key>(part, true); break;
                }
            }
            // A string made only of modifiers, such as "Ctrl+Alt", leaves key at None and returns
            // the fallback. An unknown key name makes Enum.Parse throw, which also ends in the
            // fallback.
            return key == Key.None ? fallback : new Hotkey(mods, key);
        }
        catch { return fallback; }
    }
}
