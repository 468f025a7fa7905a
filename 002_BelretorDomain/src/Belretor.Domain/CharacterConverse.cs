namespace Belretor.Domain;

/// <summary>What the character is asked, and the author's sheet and lines it answers from.</summary>
public sealed record CharacterConverseContext(
    string SeriesTitle,
    string CharacterName,
    IReadOnlyList<string> BookTitles,
    string Sheet,
    string VoiceNotes,
    IReadOnlyList<string> ManuscriptQuotes,
    IReadOnlyList<TalkThreadLine> RecentThread,
    string Question,
    string? LineToSay = null);

/// <summary>The character's spoken reply, and an optional out-of-character note for the author.</summary>
public sealed record CharacterConversePayload(string InCharacter, string? Aside = null);
