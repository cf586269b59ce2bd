namespace DraveRio.Core;

// Modifier keys, as flags.
[Flags]
public enum Mods : uint
{
    // Nothing pressed
    None = 0,
    // Alt pressed
    Alt = 1,
    // Ctrl Pressed
    Ctrl = 2,
    // Shift Pressed
    Shift = 4,
    // Windows Key pressed
    Win = 8
}
