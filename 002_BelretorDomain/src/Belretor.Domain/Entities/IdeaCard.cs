namespace Belretor.Domain.Entities;

public sealed class IdeaCard
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid SeriesId { get; init; }

    /// <summary>note | prompt | entry | chapter | beat — visual treatment on the wall.</summary>
    public required string Kind { get; init; }

    public required string Title { get; init; }
    public string Body { get; init; } = "";

    /// <summary>inbox | sketching | ready | done | dropped — workflow column on the board.</summary>
    public string BoardColumn { get; init; } = "inbox";

    public Guid? PinnedEntryId { get; init; }
    public string? PinnedEntryTitle { get; init; }
    public int SortOrder { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    public List<IdeaCardTag> Tags { get; set; } = [];
}

public sealed class IdeaCardTag
{
    public Guid CardId { get; init; }
    public required string Kind { get; init; }
    public Guid TargetId { get; init; }
    public string Title { get; init; } = "";
}
