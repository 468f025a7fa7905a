/*
 * Immutable records carrying desk activity, feature flags, export jobs, book assets and cover
 * results, plus a request naming one asset by id; they hold data only and compare by value.
 */
using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

public sealed record DeskActivityDto(IReadOnlyList<DeskAiRunDto> Runs);

public sealed record DeskFeaturesDto(bool Tasks);

public sealed record ExportJobDto(
    Guid Id,
    Guid BookId,
    string Status,
    string? PackNote,
    DateTimeOffset CreatedAt,
    IReadOnlyList<string> Checklist);

public sealed record BookAssetDto(
    Guid Id,
    Guid BookId,
    string Kind,
    string FileName,
    string ContentType,
    bool IsLikelyCover,
    string ImagePath,
    DateTimeOffset CreatedAt);

/// <summary>
/// The trailing parameters have defaults, so a result can be built from the first three arguments
/// alone, leaving Id null and Status, Progress and Summary empty.
/// </summary>
public sealed record ImagineCoverResultDto(
    bool GrokConfigured,
    string Message,
    IReadOnlyList<ImagineCoverCandidateDto> Candidates,
    Guid? Id = null,
    string Status = "",
    string Progress = "",
    string Summary = "");

public sealed record ApplyCoverAssetRequest(Guid AssetId);
