using System;

namespace Belretor.Core.Library;

/// <summary>
/// A Markdown fragment copied from a local chapter at a known revision and hash.
/// </summary>
public sealed record LocalSavedPassage(
    Guid Id,
    Guid BookId,
    Guid SourceChapterId,
    string SourceChapterTitle,
    long SourceRevision,
    string SourceContentHash,
    int StartOffset,
    string BodyMarkdown,
    DateTimeOffset CreatedAt);
