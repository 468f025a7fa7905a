namespace Belretor.Domain;

/// <summary>
/// Shared CSS string helpers for book styling and inlined snapshot packs.
/// </summary>
public static class BookStyleCss
{
    /// <summary>
    /// Quote a value for use as a CSS string or url() token. Escapes quotes and
    /// backslashes, and defuses "&lt;" so the result is safe to inline inside a
    /// &lt;style&gt; element without a stray tag or a premature &lt;/style&gt;.
    /// </summary>
    public static string Quote(string? value)
    {
        var safe = value ?? "";
        safe = safe.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("<", "\\3c ", StringComparison.Ordinal);
        return "\"" + safe + "\"";
    }

    /// <summary>Escape text for inclusion inside an inlined &lt;style&gt; element.</summary>
    public static string EscapeStyleText(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        return value.Replace("<", "\\3c ", StringComparison.Ordinal);
    }
}
