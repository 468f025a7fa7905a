namespace Belretor.Domain;

/// <summary>
/// Everything we read about a character before asking the model to speak as them.
/// Sheets and manuscript are author-owned context; the model voices them.
/// </summary>
public sealed record CharacterDeskTalkPromptContext(
    string Name,
    string Sheet,
    string Role,
    string Aliases,
    string VoiceNotes,
    int ImageCount,
    IReadOnlyList<string> KeyEvents,
    IReadOnlyList<string> Quotes,
    IReadOnlyList<TalkBibleEntry> Bible,
    IReadOnlyList<string> ManuscriptQuotes,
    string Question,
    IReadOnlyList<TalkThreadLine> RecentThread,
    string SeriesTitle,
    CharacterProfile? Profile = null);
