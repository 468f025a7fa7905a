using System;
namespace Belretor.Domain.Contracts;
/// <summary>
/// A single snapshot of a chapter's content, as returned by the chapter revision endpoints (fe-v4 B4).
/// Mirrors the application-layer ChapterRevisionView so the service can return revision history to the site.
/// </summary>
public sealed record ChapterRevisionDto(
    Guid Id,
    Guid ChapterId,
    DateTimeOffset CreatedAt,
    string Title,
    string BodyMarkdown,
    int WordCount,
    string Source);
