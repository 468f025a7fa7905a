/*
 * Immutable records describe knowledge claims extracted from a book, the assertion each claim
 * makes with its evidence, and the author's decisions on them; a decision entry derives its
 * approval state from its decision string.
 */
namespace Belretor.Core.Library;

using System.Text.Json.Serialization;

public sealed record LocalKnowledgeAssertion(
    string Truth,
    string Text,
    Guid? BelieverId,
    IReadOnlyList<Guid>? KnowerIds,
    Guid? ObjectId,
    string Relation,
    string? StoryWhen)
{
    /// <summary>
    /// Declared outside the positional parameters, so it is set only through an object initializer
    /// or a with-expression.
    /// </summary>
    public Guid? SupersedesClaimId { get; init; }
}

public sealed record LocalKnowledgeClaim(
    Guid Id,
    Guid SeriesId,
    Guid BookId,
    Guid RunId,
    Guid ExtractedId,
    Guid EntityId,
    string Fingerprint,
    LocalKnowledgeAssertion Assertion,
    IReadOnlyList<LocalAnalysisEvidence> Evidence,
    long Revision = 0);

public sealed record LocalAuthorRecordReconciliation(
    string Kind,
    Guid RecordId,
    string RecordHash,
    bool Allowed,
    DateTimeOffset At);

public sealed record LocalKnowledgeDecisionEntry(
    string Decision,
    LocalKnowledgeAssertion Correction,
    string Note,
    DateTimeOffset At)
{
    /// <summary>
    /// Null lists are left out of the written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<LocalAuthorRecordReconciliation>? Reconciliations { get; init; }

    /// <summary>A rejection or correction is the author's approved override of the extraction.</summary>
    [JsonIgnore]
    public string State => Decision is "rejected" or "corrected" ? LocalKnowledgeApprovalState.Approved : Decision;
}

public static class LocalKnowledgeApprovalState
{
    public const string Approved = "approved";
}
