namespace Belretor.Domain;

/// <summary>
/// How proposed CSS is combined with the book's existing style sheet.
/// </summary>
public static class StyleCssModes
{
    /// <summary>Overwrite the book's custom style sheet with the proposed CSS.</summary>
    public const string Replace = "replace";
    /// <summary>Append the proposed CSS after any existing custom style sheet.</summary>
    public const string Append = "append";
}
