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

/// <summary>A book a timeline event belongs to, beyond its own source book.</summary>
public sealed record LocalTimelineBookLink(Guid Id, Guid SeriesId, Guid TimelineEventId, Guid BookId, long Revision = 0);
