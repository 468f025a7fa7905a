namespace Belretor.Domain;

/// <summary>Idea Board lanes, named by slug.</summary>
public static class IdeaBoardColumns
{
    /// <summary>Letters, numbers, dashes and underscores only.</summary>
    public static bool IsSlug(string? value) =>
        !string.IsNullOrEmpty(value) && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>A lane's slug as words: "to-do" → "To do".</summary>
    public static string Label(string? slug)
    {
        var words = (slug ?? "").Replace('-', ' ').Replace('_', ' ').Trim();
        return words.Length == 0 ? "another column" : char.ToUpperInvariant(words[0]) + words[1..];
    }
}
