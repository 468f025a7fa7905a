/*
 * Immutable request records for an idea board: renaming a column, reordering columns by id,
 * creating or updating a card with its links and tags, and a card draft.
 */
namespace Belretor.Domain.Contracts;

public sealed record UpdateIdeaBoardColumnRequest(string? Title);

public sealed record ReorderIdeaBoardColumnsRequest(IReadOnlyList<Guid> ColumnIds);

/// <summary>
/// Every parameter after Body defaults to null, so a caller can omit the column, links and tags
/// entirely.
/// </summary>
public sealed record CreateIdeaCardRequest(
    string Kind,
    string Title,
    string? Body,
    string? Column = null,
    Guid? BookId = null,
    Guid? CharacterId = null,
    IReadOnlyList<Guid>? BookIds = null,
    IReadOnlyList<Guid>? CharacterIds = null,
    IReadOnlyList<IdeaCardTagDto>? Tags = null);

public sealed record UpdateIdeaCardRequest(
    string Kind,
    string Title,
    string? Body,
    string? Column = null,
    Guid? BookId = null,
    Guid? CharacterId = null,
    IReadOnlyList<Guid>? BookIds = null,
    IReadOnlyList<Guid>? CharacterIds = null,
    IReadOnlyList<IdeaCardTagDto>? Tags = null);

/// <summary>
/// Unlike the requests, Tags here must be supplied and is not nullable.
/// </summary>
public sealed record IdeaCardDraft(string Title, string Kind, string? Body, IReadOnlyList<IdeaCardTagDto> Tags);
