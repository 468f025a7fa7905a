namespace Belretor.Domain.Contracts;

/// <summary>Compact tag (label) projection for Idea Board cards.</summary>
public sealed record IdeaCardTagDto(string Kind, Guid Id, string Title);

/// <summary>Idea Board note/card projection. <c>Column</c> is the board lane slug.</summary>
public sealed record IdeaCardDto(
    Guid Id,
    Guid SeriesId,
    string Kind,
    string Title,
    string Body,
    string Column,
    IReadOnlyList<IdeaCardTagDto> Tags,
    Guid? PinnedEntryId,
    string? PinnedEntryTitle,
    int SortOrder,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>One configurable Idea Board lane.</summary>
public sealed record IdeaBoardColumnDto(Guid Id, string Title, string Slug, int SortOrder);

/// <summary>Everything the Idea Board view needs: the cards, the series' reference entries, the labels,
/// the column lanes, and whether the AI service is configured.</summary>
public sealed record IdeasBoardDto(
    Guid SeriesId,
    bool GrokConfigured,
    IReadOnlyList<IdeaCardDto> Cards,
    IReadOnlyList<BibleEntryDto> Bible,
    IReadOnlyList<IdeaCardTagDto>? Labels = null,
    IReadOnlyList<IdeaBoardColumnDto>? Columns = null);

public sealed record CreateIdeaBoardColumnRequest(string Title);
