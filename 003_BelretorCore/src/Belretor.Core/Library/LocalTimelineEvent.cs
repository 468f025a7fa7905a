namespace Belretor.Core.Library;

public sealed record LocalTimelineEvent(
    Guid Id,
    Guid SeriesId,
    string Title,
    string When,
    string Notes,
    int SortOrder,
    Guid? BookId,
    Guid? ChapterId,
    IReadOnlyList<Guid> CharacterIds,
    IReadOnlyList<Guid> LoreIds,
    long Revision = 0);
