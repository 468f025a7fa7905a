using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>
/// The app's spelling locales. Any value other than the listed ones
/// normalises to British English.
/// </summary>
public static class SpellingLocales
{
    public const string British = "en-GB";
    public const string American = "en-US";

    /// <summary>All supported locales.</summary>
    public static IReadOnlyList<string> All { get; } = [British, American];

    public static bool IsValid(string? value)
    {
        return value == British || value == American;
    }

    /// <summary>Valid value, or the default (British English) for anything else.</summary>
    public static string Normalise(string? value)
    {
        return IsValid(value) ? value! : British;
    }

    /// <summary>Display label for a valid or invalid value (normalised first).</summary>
    public static string Label(string? value)
    {
        return Normalise(value) == American ? "American English" : "British English";
    }

    /// <summary>Short tag for compact controls ("UK" / "US").</summary>
    public static string ShortLabel(string? value)
    {
        return Normalise(value) == American ? "US" : "UK";
    }
}
