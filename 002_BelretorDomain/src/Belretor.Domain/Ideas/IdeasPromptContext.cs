/*
 * Immutable record bundling series details, cards, books, chapter titles, optional book and
 * character filters, a question and recent thread lines.
 */
namespace Belretor.Domain;

public sealed record IdeasPromptContext(
    string SeriesTitle,
    string Synopsis,
    IReadOnlyList<TalkBibleEntry> Bible,
    IReadOnlyList<IdeaBoardCardContext> Cards,
    IReadOnlyList<IdeaBookContext> Books,
    IReadOnlyList<string> ChapterTitles,
    Guid? FilterBookId,
    string? FilterBookTitle,
    Guid? FilterCharacterId,
    string? FilterCharacterSheet,
    string Question,
    IReadOnlyList<TalkThreadLine> RecentThread,
    IReadOnlyList<IdeaBoardColumnContext>? Columns = null);
