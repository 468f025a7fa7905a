using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// What changes when a draft is restored to a snapshot — title, body, and word count.
/// </summary>
public sealed record RestorePlan(
    string SnapshotTitle,
    string SnapshotBody,
    int SnapshotWordCount,
    string NextTitle,
    string NextBody)
{
    public static RestorePlan From(Chapter current, ChapterRevision target)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(target);
        return new RestorePlan(
            current.Title,
            current.BodyMarkdown,
            current.WordCount,
            target.Title,
            target.BodyMarkdown);
    }
}
