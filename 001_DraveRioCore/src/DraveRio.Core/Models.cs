/*
 * Holds the fixed catalog of providers, models and languages, plus the user's settings that refer
 * to it. AppSettings stores a provider and a free-form model id, and ModelId resolves that id
 * through Catalog so a stale or empty value yields the provider's first model. Normalize repairs
 * settings after deserialization: it ensures at least one language entry, caps the list, fills
 * blank or null fields and trims custom instructions. Main treats the first entry as the primary
 * language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraveRio.Core;

/// One selectable model: the id the API stores plus a badge.
public sealed record AIModel(string Id, string Note);

/// The providers and the AI models offered for each.
public static class Catalog
{
    public const int DailyWordLimit = 50000;
    public const int MaxCustomInstructions = 500;
    /// <summary>
    /// Counts languages beyond the main one, so Normalize keeps up to six entries in total.
    /// </summary>
    public const int MaxExtraLanguages = 5;

    public static readonly IReadOnlyList<Provider> Providers = new[] { Provider.OpenAI, Provider.Claude, Provider.Gemini, Provider.DeepSeek };

    /// <summary>
    /// The default arm returns the enum's own name for values outside the four known providers,
    /// such as a cast integer.
    /// </summary>
    public static string Name(Provider provider) => provider switch
    {
        Provider.OpenAI => "OpenAI",
        Provider.Claude => "Claude",
        Provider.Gemini => "Gemini",
        Provider.DeepSeek => "DeepSeek",
        _ => provider.ToString(),
    };

    /// <summary>
    /// Lowercases the display name, so OpenAI is sent as "openai" and DeepSeek as "deepseek".
    /// </summary>
    public static string ApiName(Provider provider) => Name(provider).ToLowerInvariant();

    /// The first model of each provider is its default.
    public static IReadOnlyList<AIModel> Models(Provider provider) => provider switch
    {
        Provider.OpenAI => new[] { new AIModel("gpt-5.6-luna", "Recommended"), new AIModel("gpt-5.4-mini", "Stronger") },
        Provider.Claude => new[] { new AIModel("claude-haiku-5-5", "Recommended") },
        Provider.Gemini => new[] { new AIModel("gemini-3.1-flash-lite", "Recommended"), new AIModel("gemini-3.5-flash-lite", "Newer") },
        Provider.DeepSeek => new[] { new AIModel("deepseek-flash", "Recommended") },
        _ => Array.Empty<AIModel>(),
    };

    /// <summary>
    /// A provider with no models gets an empty array from the default arm, so indexing it throws;
    /// ResolveModel reaches this on any miss.
    /// </summary>
    public static AIModel DefaultModel(Provider provider) => Models(provider)[0];

    /// Falls back to the default when a stored id doesn't belong to the provider.
    public static string ResolveModel(Provider provider, string id)
        => Models(provider).FirstOrDefault(m => m.Id == id)?.Id ?? DefaultModel(provider).Id;

    /// The languages the app offers.
    public static readonly IReadOnlyList<string> Languages = new[]
    {
        "English", "English (US)", "English (UK)", "Spanish", "French", "German", "Italian",
        "Portuguese (Brazilian)", "Portuguese (European)", "Dutch", "Russian", "Ukrainian",
        "Polish", "Czech", "Swedish", "Norwegian", "Danish", "Finnish", "Japanese", "Korean",
        "Chinese (Simplified)", "Chinese (Traditional)", "Arabic", "Turkish", "Hindi", "Greek",
        "Romanian", "Hungarian", "Croatian", "Thai", "Vietnamese", "Indonesian", "Hebrew",
        "Persian",
    };
}

/// <summary>
/// Normalize replaces a blank Language with English and null shortcuts with the defaults.
/// </summary>
public sealed class LanguageEntry
{
    public string Language { get; set; } = "English";
    public Shortcut Casual { get; set; } = Shortcut.DefaultCasual;
    public Shortcut Formal { get; set; } = Shortcut.DefaultFormal;
}

public sealed class AppSettings
{
    public Provider Provider { get; set; } = Provider.OpenAI;
    /// <summary>
    /// Empty by default, so ModelId yields the provider's default model until a matching id is
    /// stored.
    /// </summary>
    public string Model { get; set; } = "";
    public RewriteStyle Style { get; set; } = RewriteStyle.Neutral;
    public string CustomInstructions { get; set; } = "";
    public bool NoDashes { get; set; }

    public List<LanguageEntry> Languages { get; set; } = new();

    public bool LaunchAtLogin { get; set; } = true;
    public bool LaunchAtLoginOffered { get; set; }

    public bool OnboardingDone { get; set; }
    public bool CheckForUpdates { get; set; } = true;

    public string? FallbackDeviceId { get; set; }

    /// <summary>
    /// Computed members stay out of the JSON; on an empty list Main returns a new entry that isn't
    /// added, so changes to it are not kept.
    /// </summary>
    [JsonIgnore]
    public LanguageEntry Main => Languages.Count > 0 ? Languages[0] : new LanguageEntry();
    [JsonIgnore]
    public string ModelId => Catalog.ResolveModel(Provider, Model);

    public void Normalize()
    {
        // JSON can set Languages or the shortcuts to null despite the initializers, hence these
        // null repairs.
        Languages ??= new();
        if (Languages.Count == 0) Languages.Add(new LanguageEntry());
        // Keeps the first six entries, e.g. eight stored languages shrink to the main one plus
        // five extras.
        if (Languages.Count > Catalog.MaxExtraLanguages + 1) Languages = Languages.Take(Catalog.MaxExtraLanguages + 1).ToList();
        foreach (var lang in Languages)
        {
            lang.Language = string.IsNullOrWhiteSpace(lang.Language) ? "English" : lang.Language;
            lang.Casual ??= Shortcut.DefaultCasual;
            lang.Formal ??= Shortcut.DefaultFormal;
        }
        CustomInstructions ??= "";
        // Keeps the first 500 characters, so a 650-character text loses its last 150.
        if (CustomInstructions.Length > Catalog.MaxCustomInstructions) CustomInstructions = CustomInstructions.Substring(0, Catalog.MaxCustomInstructions);
    }
}
