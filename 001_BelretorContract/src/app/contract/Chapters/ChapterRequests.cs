/*
 * Defines the JSON shapes exchanged for chapter operations as immutable records, with each
 * property bound to a camelCase JSON name through JsonPropertyName. Create and update requests
 * carry title, Markdown body and status, while the conflict record pairs a server ChapterDto with
 * a local revision identifier.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belretor.Domain.Contracts;

/// <summary>
/// Title, BodyMarkdown and Status are required positional parameters, while Number and Kind default
/// to null when a caller omits them.
/// </summary>
public sealed record CreateChapterRequest(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("bodyMarkdown")] string BodyMarkdown,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("number")] int? Number = null,
    [property: JsonPropertyName("kind")] string? Kind = null);

/// <summary>
/// Etag is a nullable Guid, so an update can be sent without any version token; RevisionSource also
/// defaults to null.
/// </summary>
public sealed record UpdateChapterRequest(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("bodyMarkdown")] string BodyMarkdown,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("revisionSource")] string? RevisionSource = null,
    [property: JsonPropertyName("etag")] System.Guid? Etag = null);

public sealed record UpdateChapterHeadingRequest(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("number")] int? Number = null,
    [property: JsonPropertyName("etag")] System.Guid? Etag = null);

/// <summary>
/// Server is a full ChapterDto and LocalSnapshotRevisionId is a non-nullable Guid, so every
/// conflict carries both.
/// </summary>
public sealed record ChapterConflictDto(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("server")] ChapterDto Server,
    [property: JsonPropertyName("localSnapshotRevisionId")] System.Guid LocalSnapshotRevisionId);

/// <summary>
/// ChapterIds is exposed read-only, and its element order is what the request conveys.
/// </summary>
public sealed record ReorderChaptersRequest(
    [property: JsonPropertyName("chapterIds")] IReadOnlyList<System.Guid> ChapterIds);

public sealed record ChapterRevisionSummaryDto(
    [property: JsonPropertyName("id")] System.Guid Id,
    [property: JsonPropertyName("chapterId")] System.Guid ChapterId,
    [property: JsonPropertyName("createdAt")] System.DateTimeOffset CreatedAt,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("wordCount")] int WordCount,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("excerpt")] string Excerpt);
