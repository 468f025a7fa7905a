using System;

namespace Belretor.Core.Library;

/// <summary>
/// One saved version of a local chapter.
/// </summary>
public sealed record LocalChapterRevision(
    Guid Id,
    Guid ChapterId,
    long Revision,
    string Title,
    string BodyMarkdown,
    string Source,
    DateTimeOffset CreatedAt);
