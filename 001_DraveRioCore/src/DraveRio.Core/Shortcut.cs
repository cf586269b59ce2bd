using System.Text.Json.Serialization;

namespace DraveRio.Core;

// A global hotkey: modifier flags plus a virtual-key code.
public sealed record Shortcut(Mods Modifiers, uint Key)
{
    // Virtual-key code for "E".
    public const uint KeyE = 0x45; // E

    // Main Shortcut Defined for App.
    public static readonly Shortcut DefaultCasual = new(Mods.Alt | Mods.Win, KeyE);

    // Shortcut Defined for App with Shift included.
    public static readonly Shortcut DefaultFormal = new(Mods.Alt | Mods.Shift | Mods.Win, KeyE);

    // Readable form, parts joined by " + ".
    [JsonIgnore]
    public string Display => string.Join(" + ", Parts);

    // Modifier names in display order, then the key name.
    [JsonIgnore]
    public IEnumerable<string> Parts
    {
        // An iterator, so the flags are read again on every enumeration.
        get
        {
            // Display order is fixed as Win, Ctrl, Alt, Shift, whatever the flag values (Alt is 1,
            // Ctrl 2). DefaultFormal shows as "Win + Alt + Shift + E".
            if (Modifiers.HasFlag(Mods.Win)) yield return "Win";
            if (Modifiers.HasFlag(Mods.Ctrl)) yield return "Ctrl";
            if (Modifiers.HasFlag(Mods.Alt)) yield return "Alt";
            if (Modifiers.HasFlag(Mods.Shift)) yield return "Shift";
            // Always yields the key, so Parts is never empty. With no modifiers the display is
            // just the key name, and a zero key shows as "Key 0".
            yield return KeyName(Key);
        }
    }

    // Ctrl + Alt without Win, the combination AltGr produces.
    [JsonIgnore]
    public bool UsesAltGr =>
        Modifiers.HasFlag(Mods.Ctrl) && Modifiers.HasFlag(Mods.Alt) && !Modifiers.HasFlag(Mods.Win);

    // Needs Alt, Ctrl or Win and a key.
    [JsonIgnore]
    public bool IsUsable => (Modifiers & (Mods.Alt | Mods.Ctrl | Mods.Win)) != 0 && Key != 0;

    // Display name for a Windows virtual-key code.
    // "https://learn.microsoft.com/en-us/windows/win32/inputdev/virtual-key-codes"
    public static string KeyName(uint vk) => vk switch
    {
        >= 0x41 and <= 0x5A => ((char)vk).ToString(),       // A-Z (Upper Case)
        >= 0x30 and <= 0x39 => ((char)vk).ToString(),       // 0-9
        >= 0x70 and <= 0x87 => $"F{vk - 0x6F}",             // F1-F24
        >= 0x60 and <= 0x69 => $"Num {vk - 0x60}",          // Number Pad 0 - 9

        0x20 => "Space",
        0x09 => "Tab",
        0x0D => "Enter",
        0x1B => "Esc",
        0x21 => "Page Up",
        0x22 => "Page Down",
        0x23 => "End",
        0x24 => "Home",
        0x25 => "Left",
        0x26 => "Up",
        0x27 => "Right",
        0x28 => "Down",
        0x2D => "Insert",
        0x2E => "Delete",
        0xBA => ";",
        0xBB => "=",
        0xBC => ",",
        0xBD => "-",
        0xBE => ".",
        0xBF => "/",
        0xC0 => "`",
        0xDB => "[",
        0xDC => "\\",
        0xDD => "]",
        0xDE => "'",

        _ => $"Key {vk}"
    };
}
