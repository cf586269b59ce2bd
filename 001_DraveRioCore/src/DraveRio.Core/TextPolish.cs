using System.Text.RegularExpressions;

namespace DraveRio.Core;

// Cleanup applied to rewritten text.
public static partial class TextPolish
{
    // Capitalizes a lowercase word at the very start of the text.
    public static string CapitalizeStart(string text)
    {
        // Only a run of lowercase letters at index 0 followed by whitespace, listed punctuation or
        // the end matches. "iPhone" does not match and stays as it is; empty text returns
        // unchanged.
        var word = FirstLowercaseWord().Match(text);

        // Nothing to capitalize: return the text unchanged.
        if (!word.Success) return text;

        var value = word.Value;
        // The match is anchored at 0, so word.Length is also where the rest of the text starts:
        // "hello, world" gives "Hello, world".
        return char.ToUpperInvariant(value[0]) + value[1..] + text[word.Length..];
    }

    // Turns en/em dashes and spaced hyphens into commas; number ranges keep a plain hyphen.
    public static string RemoveDashes(string text) =>
        Regex.Replace(
            Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(
                            Regex.Replace(text,
                                @"(\d)[ \t]*[–—][ \t]*(\d)", "$1-$2"),      // digit ranges keep a hyphen
                            @"(\d)[ \t]+-[ \t]+(\d)", "$1-$2"),             // spaced hyphens between digits too
                        @"(\S)[ \t]*[–—][ \t]*", "$1, "),                   // clause-breaking dash -> comma
                    @"(\S)[ \t]+-[ \t]+", "$1, "),                          // Same Clause-breaking dash -> comma
                @",[ \t]*([,.!?;:])", "$1"),                                // no ", ," / ", ;" from the joins above
            @",[ \t]+$", ",", RegexOptions.Multiline); // no trailing ","

    // Lowercase word at the very start of the string, not a full sentence.
    [GeneratedRegex(@"^\p{Ll}+(?=[\s,.!?;:'’]|$)")]
    private static partial Regex FirstLowercaseWord();
}
