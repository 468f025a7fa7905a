namespace Belretor.Domain;

/// <summary>
/// Chapter Chat keeps separate, named conversations per chapter. It is an aid
/// while writing a scene and never writes to the chapter or story-world rows.
/// </summary>
public static class ChapterChat
{
    /// <summary>Shown until the author's first message, when we can name it properly.</summary>
    public const string NewTitle = "New chat";

    /// <summary>How much of the first question is kept as the chat's name.</summary>
    public const int TitleLimit = 42;

    /// <summary>
    /// Derive a short title from the opening question.
    /// </summary>
    public static string TitleFromQuestion(string? question)
    {
        var text = (question ?? "").Trim();
        if (text.Length == 0) return NewTitle;
        if (text.Length <= TitleLimit) return text;
        return text[..TitleLimit].TrimEnd() + "…";
    }
}
