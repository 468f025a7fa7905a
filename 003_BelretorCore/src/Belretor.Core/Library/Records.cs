/*
 * Immutable records hold chunks of chapter text with their pulse points and proposal ids, plus
 * histories of actions taken on pulse points.
 */
namespace Belretor.Core.Library;

public sealed record LocalContinuitySourceChunk(
    Guid Id,
    Guid RunId,
    Guid SeriesId,
    Guid BookId,
    Guid ChapterId,
    string ChapterTitle,
    string SourceHash,
    int Offset,
    int FirstWord,
    string Text,
    string Kind,
    bool Complete = false,
    string Summary = "",
    long Revision = 0)
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so offset 120 yields "&lt;hex&gt;:120";
    /// chunks with the same chapter and offset share a key.
    /// </summary>
    public string Key => ChapterId.ToString("N") + ":" + Offset;
    public IReadOnlyList<LocalPulsePoint> Points { get; init; } = [];
    public IReadOnlyList<Guid> ProposalIds { get; init; } = [];
}

public sealed record LocalPulseDecisionEntry(
    string Action,
    LocalPulsePoint Point,
    DateTimeOffset At);

public sealed record LocalPulseDecision(
    Guid Id,
    Guid SeriesId,
    Guid BookId,
    string Fingerprint,
    IReadOnlyList<LocalPulseDecisionEntry> History,
    long Revision = 0);
