/*
 * Uses table-driven cases to pin TextPolish's capitalizing and dash handling. Also checks how
 * Shortcut displays itself, names virtual keys, and decides whether a combination is usable or is
 * read as AltGr.
 */
namespace DraveRio.Core.Tests;

public class TextPolishTests
{
    [Theory]
    [InlineData("hello world.", "Hello world.")]
    [InlineData("ok", "Ok")]
    [InlineData("iPhone is here", "iPhone is here")]
    [InlineData("Already fine", "Already fine")]
    public void CapitalizeStart(string text, string expected) => Assert.Equal(expected, TextPolish.CapitalizeStart(text));

    [Theory]
    [InlineData("It works — mostly.", "It works, mostly.")]
    [InlineData("It works - mostly.", "It works, mostly.")]
    [InlineData("Wait—what?", "Wait, what?")]
    [InlineData("Pages 10–20 and 3 - 4", "Pages 10-20 and 3-4")]
    [InlineData("Well-known fact", "Well-known fact")]
    [InlineData("Done —.", "Done.")]
    public void RemoveDashes(string text, string expected) => Assert.Equal(expected, TextPolish.RemoveDashes(text));
}

public class ShortcutTests
{
    [Fact]
    public void DisplayNamesTheModifiersThenTheKey()
    {
        Assert.Equal("Win + Alt + E", Shortcut.DefaultCasual.Display);
        Assert.Equal("Win + Alt + Shift + E", Shortcut.DefaultFormal.Display);
        Assert.Equal("Ctrl + F5", new Shortcut(Mods.Ctrl, 0x74).Display);
    }

    [Theory]
    [InlineData(0x37u, "7")]
    [InlineData(0x87u, "F24")]
    [InlineData(0x63u, "Num 3")]
    [InlineData(0x20u, "Space")]
    [InlineData(0xDEu, "'")]
    [InlineData(0xFFu, "Key 255")]
    public void KeyName(uint vk, string name) => Assert.Equal(name, Shortcut.KeyName(vk));

    [Fact]
    public void UsableNeedsAltCtrlOrWinAndAKey()
    {
        Assert.True(new Shortcut(Mods.Alt, 0x45).IsUsable);
        Assert.False(new Shortcut(Mods.Shift, 0x45).IsUsable);
        // A modifier with key 0 is not usable.
        Assert.False(new Shortcut(Mods.Ctrl, 0).IsUsable);
    }

    [Fact]
    public void CtrlAltWithoutWinIsAltGr()
    {
        // Ctrl and Alt together without Win counts as AltGr.
        Assert.True(new Shortcut(Mods.Ctrl | Mods.Alt, 0x47).UsesAltGr);
        Assert.False(new Shortcut(Mods.Ctrl | Mods.Alt | Mods.Win, 0x47).UsesAltGr);
        Assert.False(new Shortcut(Mods.Alt, 0x47).UsesAltGr);
    }
}
