namespace Belretor.Domain;

/// <summary>Helpers for the crash-reporting DSN.</summary>
public static class SentryDsn
{
    /// <summary>The configured DSN, or empty when none is set.</summary>
    public static string OrEmpty(string? configured)
    {
        return configured ?? "";
    }
}

/// <summary>Shared text truncation.</summary>
public static class TextLimit
{
    /// <summary>Truncates to <paramref name="maxChars"/> with a trailing ellipsis.</summary>
    public static string Truncate(string text, int maxChars)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        return text.Length <= maxChars ? text : text[..maxChars].TrimEnd() + "…";
    }
}
