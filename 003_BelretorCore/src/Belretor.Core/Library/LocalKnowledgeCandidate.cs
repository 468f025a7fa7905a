/*
 * Immutable value pairing a kind and text with evidence and claim ids.
 */
namespace Belretor.Core.Library;

/// <summary>
/// Record equality compares both lists by reference, not by contents.
/// </summary>
public sealed record LocalKnowledgeCandidate(string Kind, string Text, IReadOnlyList<LocalAnalysisEvidence> Evidence, IReadOnlyList<Guid> ClaimIds);
