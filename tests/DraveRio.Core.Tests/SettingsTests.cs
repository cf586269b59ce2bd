/*
 * Checks that AppSettings fills and trims itself, that each provider falls back to its default
 * model, and that JsonFile saves and reloads settings. Each test runs against its own temporary
 * folder. xUnit builds a fresh instance for each test, so the folder is made here and removed in
 * Dispose.
 */
namespace DraveRio.Core.Tests;

public class SettingsTests : IDisposable
{
    /// <summary>
    /// The prefix only names the folder. CreateTempSubdirectory makes it unique, so parallel test
    /// classes never share files.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("draverio-settings-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void NormalizeFillsAndTrims()
    {
        var empty = new AppSettings();
        empty.Normalize();
        Assert.Equal("English", Assert.Single(empty.Languages).Language);

        var full = new AppSettings { CustomInstructions = new string('x', 600) };
        // Blank names and null shortcuts go into Normalize together with instructions that are too
        // long. This lets one call show the filling and the trimming at once.
        for (var i = 0; i < 8; i++) full.Languages.Add(new LanguageEntry { Language = " ", Casual = null!, Formal = null! });
        full.Normalize();
        // Eight entries come back as six, so Normalize caps the list. The entry at index 5 shows a
        // blank name becoming English and a null Formal becoming DefaultFormal.
        Assert.Equal(6, full.Languages.Count);
        Assert.Equal("English", full.Languages[5].Language);
        Assert.Equal(Shortcut.DefaultFormal, full.Languages[5].Formal);
        Assert.Equal(500, full.CustomInstructions.Length);
    }

    [Fact]
    public void ModelIdFallsBackToTheProvidersDefault()
    {
        Assert.Equal("gpt-5.6-luna", new AppSettings().ModelId);
        Assert.Equal("gemini-3.5-flash-lite", new AppSettings { Provider = Provider.Gemini, Model = "gemini-3.5-flash-lite" }.ModelId);
        // A GPT model name set under Claude is rejected, so ModelId returns Claude's default
        // instead.
        Assert.Equal("claude-haiku-5-5", new AppSettings { Provider = Provider.Claude, Model = "gpt-5.4-mini" }.ModelId);
    }

    [Fact]
    public void SettingsRoundTripWithTheirShortcuts()
    {
        // The "sub" folder does not exist yet, so Save has to create missing directories.
        var file = new JsonFile<AppSettings>(Path.Combine(folder, "sub", "settings.json"));
        var settings = new AppSettings { Provider = Provider.DeepSeek, Style = RewriteStyle.Concise, NoDashes = true };
        settings.Languages.Add(new LanguageEntry { Language = "German", Casual = new Shortcut(Mods.Ctrl | Mods.Alt, 0x47), Formal = Shortcut.DefaultFormal });

        file.Save(settings);
        var loaded = file.Load();

        Assert.Equal(Provider.DeepSeek, loaded.Provider);
        Assert.Equal(RewriteStyle.Concise, loaded.Style);
        Assert.True(loaded.NoDashes);
        Assert.Equal("German", loaded.Main.Language);
        Assert.Equal(new Shortcut(Mods.Ctrl | Mods.Alt, 0x47), loaded.Main.Casual);
        Assert.Equal(Shortcut.DefaultFormal, loaded.Main.Formal);
    }

    [Fact]
    public void ABrokenFileGivesDefaults()
    {
        var path = Path.Combine(folder, "settings.json");
        // Invalid JSON must not throw from Load.
        File.WriteAllText(path, "{ not json");

        var loaded = new JsonFile<AppSettings>(path).Load();

        // Languages stays empty here, which shows that Load returns plain defaults without calling
        // Normalize.
        Assert.Empty(loaded.Languages);
        Assert.Equal(RewriteStyle.Neutral, loaded.Style);
    }
}
