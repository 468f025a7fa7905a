/*
 * Holds one series' AI guidance text with a revision number. Validate requires a non-empty id
 * equal to the series id, a revision of zero or more, and text that passes ValidateText.
 */
using System.Text.Json.Serialization;

namespace Belretor.Core.Library;

public sealed record LocalSeriesGuidance(Guid Id, Guid SeriesId, string Text, long Revision = 0)
{
    public const int MaximumLength = 8000;

    /// <summary>
    /// This value is excluded from JSON, so it is lost when the record is serialized and read back.
    /// </summary>
    [JsonIgnore]
    public string ExpectedSnapshot { get; init; }

    public void Validate()
    {
        if (Id == Guid.Empty || Id != SeriesId || Revision < 0)
            throw new InvalidDataException("The series AI guidance has an invalid identity or revision.");
        ValidateText(Text);
    }

    public static void ValidateText(string text)
    {
        if (text == null || text.Length > MaximumLength)
            throw new InvalidDataException("Keep series AI guidance within 8,000 characters.");
        // A valid surrogate pair skips its low half, while a lone surrogate or a NUL character is
        // rejected. Length counts UTF-16 units, so one emoji uses two of the 8000.
        for (var i = 0; i < text.Length; i++)
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) i++;
            else if (char.IsSurrogate(text[i]) || text[i] == '\0')
                throw new InvalidDataException("The series AI guidance contains invalid text.");
    }
}
