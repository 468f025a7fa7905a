namespace Belretor.Domain.Contracts;

/// <summary>A chapter's structural breakdown, as contract data.</summary>
public sealed record PulseChapterStructureDto(
    Guid Id,
    int SortOrder,
    string Title,
    string Label,
    string Kind,
    int? Number,
    int WordCount,
    double DialogueShare,
    double MeanSentenceWords,
    IReadOnlyList<PulseSceneDto> Scenes);

/// <summary>One scene break inside a chapter's structure.</summary>
public sealed record PulseSceneDto(int OffsetWords, int WordCount);

/// <summary>A labelled mark on the project's timeline rail.</summary>
public sealed record PulseTimelineTickDto(
    Guid EventId,
    Guid ChapterId,
    string Title,
    string WhenLabel);

/// <summary>Body shape for a Pulse point create call.</summary>
public sealed record UpsertPulsePointRequest(
    Guid ChapterId,
    string Track,
    int Value,
    int OffsetWords = 0,
    string? Note = null,
    string? Quote = null);

/// <summary>Body shape for a Pulse point move or edit.</summary>
public sealed record UpdatePulsePointRequest(
    int? Value = null,
    int? OffsetWords = null,
    string? Note = null,
    string? Quote = null);
