namespace Belretor.Domain;

/// <summary>
/// Shared validation/normalisation for a title. Keeping the character limit
/// and its rule in one place keeps every caller in agreement about what's a
/// valid title.
/// </summary>
public static class TitleRules
{
    /// <summary>Maximum accepted length, in characters.</summary>
    public const int MaxLength = 200;

    /// <summary>Null when <paramref name="title"/> is usable, otherwise a human-readable reason.</summary>
    public static string? Validate(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return "Title is required.";
        }

        if (title!.Trim().Length > MaxLength)
        {
            return $"Title must be {MaxLength} characters or fewer.";
        }

        return null;
    }

    /// <summary>The canonical stored form (trimmed).</summary>
    public static string Normalise(string title)
    {
        return title.Trim();
    }
}
