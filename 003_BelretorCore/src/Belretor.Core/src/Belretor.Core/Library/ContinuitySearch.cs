/*
 * Immutable records carrying continuity search data: a document to be indexed, with text, aliases,
 * projection and input fingerprint; a scored hit tagged with a generation; and a result grouping
 * hits with mode, status and generation.
 */
using System.Text.Json;

namespace Belretor.Core.Library;

public sealed record ContinuitySearchDocument(
    string Id,
    string Kind,
    Guid? ReferenceId,
    Guid? ClaimId,
    string Text,
    string Aliases,
    LocalKnowledgeProjection Projection,
    string InputFingerprint);

public sealed record ContinuitySearchHit(
    string Id,
    string Kind,
    Guid? ReferenceId,
    Guid? ClaimId,
    LocalKnowledgeProjection Projection,
    double Score,
    string Generation);

public sealed record ContinuitySearchResult(
    string Mode,
    string Status,
    string Generation,
    IReadOnlyList<ContinuitySearchHit> Hits);
