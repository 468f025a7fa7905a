using System;
namespace Belretor.Domain.Contracts;

/// <summary>Persisted chapter note (desk / consultant anchor).</summary>
public sealed record ChapterNoteDto(
    Guid Id,
    Guid ChapterId,
    string Body,
    string? Quote,
    int? SpanStart,
    int? SpanEnd,
    DateTimeOffset CreatedAt);

/// <summary>Create a chapter note (migration 018 anchor columns).</summary>
public sealed record CreateChapterNoteRequest(
    string Body,
    string? Quote = null,
    int? SpanStart = null,
    int? SpanEnd = null);
