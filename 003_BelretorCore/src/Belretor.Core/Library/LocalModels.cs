/*
 * Immutable records holding per-chunk results of a book analysis run (text, state, summary,
 * findings, extracted evidence) and the decisions recorded against individual findings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belretor.Core.Library;

/// <summary>
/// Error and Revision are optional constructor parameters, so callers may leave them out.
/// </summary>
public sealed record LocalBookAnalysisChunk(
    Guid Id,
    Guid RunId,
    Guid SeriesId,
    Guid BookId,
    LocalBookAnalysisPlanChunk Plan,
    string Text,
    string State,
    string Summary,
    IReadOnlyList<LocalReviewFinding> Findings,
    IReadOnlyList<LocalExtractedEvidence> Extracted,
    string Error = "",
    long Revision = 0)
{
    /// <summary>
    /// Not a positional parameter, so it is set only through an object initializer or a with
    /// expression.
    /// </summary>
    public string SupportingContextJson { get; init; } = "";
}

public sealed record LocalExtractedEvidence(
    Guid Id,
    string Kind,
    string Name,
    string Aliases,
    string Claim,
    string EpistemicStatus,
    IReadOnlyList<LocalAnalysisEvidence> Evidence);

/// <summary>
/// Ties a decision to one finding through FindingId; Revision defaults to 0.
/// </summary>
public sealed record LocalReviewDecision(
    Guid Id,
    Guid SeriesId,
    Guid BookId,
    Guid RunId,
    Guid FindingId,
    string Fingerprint,
    string Decision,
    string Note,
    DateTimeOffset DecidedAt,
    long Revision = 0);
