/*
 * Immutable records carry pulse analysis output: a run, the points it yields per chapter, and a
 * book-level view that bundles the latest run with chapters, points and timeline ticks.
 */
using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

public sealed record PulseRunDto(
    Guid Id,
    Guid BookId,
    string Status,
    string Summary,
    string Progress,
    int ChunkIndex,
    int ChunkTotal,
    string DraftFingerprint,
    DateTimeOffset CreatedAt);

/// <summary>
/// RunId is nullable, so a point need not belong to a run.
/// </summary>
public sealed record PulsePointDto(
    Guid Id,
    Guid BookId,
    Guid? RunId,
    Guid ChapterId,
    string Track,
    int Value,
    int OffsetWords,
    string? Quote,
    string Note,
    string Source);

/// <summary>
/// Runs defaults to null, so callers may leave it out.
/// </summary>
public sealed record BookPulseDto(
    PulseRunDto? LatestRun,
    bool Stale,
    IReadOnlyList<PulseChapterStructureDto> Chapters,
    IReadOnlyList<PulsePointDto> Points,
    IReadOnlyList<PulseTimelineTickDto> TimelineTicks,
    int WordCount,
    string Fingerprint,
    IReadOnlyList<PulseRunDto>? Runs = null);
