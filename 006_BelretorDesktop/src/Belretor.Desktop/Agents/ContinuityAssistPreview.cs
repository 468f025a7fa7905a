/*
 * Declares an immutable positional record holding one finding with its evidence, entity ids and
 * optional decision id.
 */
using Belretor.Contract;
using Belretor.Core.Library;

namespace Belretor.Desktop.Agents;

/// <summary>
/// Record equality compares the two list fields by reference, not by their contents.
/// </summary>
public sealed record ContinuityFindingProjection(
    Guid Id,
    string Category,
    string Title,
    string Explanation,
    IReadOnlyList<LocalAnalysisEvidence> Evidence,
    IReadOnlyList<Guid> EntityIds,
    string Decision,
    string DecisionNote,
    Guid? DecisionId,
    string Fingerprint);
