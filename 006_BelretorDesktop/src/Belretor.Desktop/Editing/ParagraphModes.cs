namespace Belretor.Desktop.Editing;

/// <summary>
/// How paragraphs open: "novel" or "block". Anything else reads as "novel".
/// </summary>
public static class ParagraphModes
{
    public const string Novel = "novel";

    public const string Block = "block";

    public static string Canonical(string? value) => string.Equals(value, Block, StringComparison.OrdinalIgnoreCase) ? Block : Novel;

    public static bool IsBlock(string? value) => Canonical(value) is Block;
}
