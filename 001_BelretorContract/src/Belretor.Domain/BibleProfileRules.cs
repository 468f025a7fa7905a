/*
 * Sets length limits and normalising helpers for bible profile input; the validators return a
 * user-facing message when a value fails, or null when it passes.
 */
namespace Belretor.Domain;

public static class BibleProfileRules
{
    public const int FieldMaxChars = 200;
    public const int AliasesMaxChars = 400;
    public const int QuoteMaxChars = 2000;
    public const int MaxImages = 24;

    public static string? ValidateField(string? value, string label, int max = FieldMaxChars)
    {
        // Blank fields are valid, and length is measured after trimming.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var trimmed = value.Trim();
        if (trimmed.Length <= max)
            return null;
        return $"{label} is longer than {max} characters.";
    }

    public static string? ValidateQuote(string? quote)
    {
        // Unlike a field, a blank quote is an error.
        if (string.IsNullOrWhiteSpace(quote))
            return "Pick a manuscript snippet first.";
        if (quote.Trim().Length <= QuoteMaxChars)
            return null;
        return $"That quote is longer than {QuoteMaxChars} characters.";
    }

    public static string Normalise(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";
        return value.Trim();
    }

    public static IReadOnlyList<string> SplitAliases(string? aliases)
    {
        if (string.IsNullOrWhiteSpace(aliases))
            return Array.Empty<string>();

        // For example, "Ann; 'Annie', A, ann" gives ["Ann", "Annie", "ann"]: surrounding quote
        // marks are trimmed, pieces shorter than two characters are dropped, and deduplication is
        // case-sensitive, keeping the first spelling.
        return aliases
            .Split(new[] { ',', ';', '/', '\n' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(piece => piece.Trim().Trim('"', '\''))
            .Where(piece => piece.Length >= 2)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }
}
