namespace Belretor.Domain.Contracts;

/// <summary>One recorded correction to a fact, for the revision history.</summary>
public sealed record FactRevisionDto(Guid Id, string Kind, string Before, string After, DateTimeOffset At);

/// <summary>The detected facts, coreferences, and continuity warnings for a series.</summary>
public sealed record SeriesFactsDto(
    Guid SeriesId,
    string SeriesTitle,
    IReadOnlyList<FactEntityDto> Entities,
    IReadOnlyList<FactDto> Facts,
    IReadOnlyList<FactWarningDto> Warnings,
    IReadOnlyList<FactThreadDto> Threads,
    IReadOnlyList<FactRevisionDto> History,
    FactReviewDto? Review = null);

/// <summary>
/// The stored result of the optional canon-consistency review pass, plus its lifecycle
/// status. Status is <c>none</c> (never run), <c>processing</c> (running now),
/// <c>complete</c> (a result is present), or <c>error</c> (the last run failed; the
/// previous result, if any, is still shown). <para>
/// Progress fields report the chunk-by-chunk progress the detailed pass streams while it
/// runs: <see cref="CompletedBatches"/> done out of <see cref="TotalBatches"/>. Both
/// default to 0 (no streaming detected).
/// </para>
/// <para>
/// A <see cref="Notice"/> lets the feature surface a transient, user-visible message a
/// status alone can't convey. It defaults to <c>null</c>.
/// </para>
/// </summary>
public sealed record FactReviewDto(
    string Status,
    IReadOnlyList<CanonReviewGroup> Groups,
    IReadOnlyList<CanonReviewNote> Uncertain,
    int CompletedBatches = 0,
    int TotalBatches = 0,
    string? Notice = null);

/// <summary>The canon escalation ladder: entities and their current facts plus the review
/// (no continuity warnings, relationship threads, or history).</summary>
public sealed record EntityFactsDto(
    Guid SeriesId,
    IReadOnlyList<FactEntityDto> Entities,
    IReadOnlyList<FactDto> Facts,
    FactReviewDto Review);

/// <summary>
/// Corrects a fact: edit its <paramref name="Statement"/> (validated back into the original
/// fact's shape, so it stays queryable), set its <paramref name="Scope"/>, or both.
/// </summary>
public sealed record UpdateFactRequest(string Statement, string Scope);
