using System;

namespace Belretor.Core.Library;

/// <summary>
/// A requested split of a local chapter at a break offset.
/// </summary>
public sealed record LocalChapterSplit(
    Guid ChapterId,
    long ExpectedRevision,
    string ExpectedContentHash,
    int BreakOffset,
    string BreakMarkdown,
    string? NewTitle);
