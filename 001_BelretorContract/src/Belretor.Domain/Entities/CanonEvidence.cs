namespace Belretor.Domain.Entities;

public sealed record CanonEvidence
{
    /// <summary>Evidence Id (v1.7.0).</summary>
    public Guid Id { get; init; }
    /// <summary>Owning account.</summary>
    public Guid UserId { get; init; }
    /// <summary>The assertion the evidence grounds.</summary>
    public Guid AssertionId { get; init; }
    /// <summary>The chapter containing the evidence; nullable.</summary>
    public Guid? ChapterId { get; init; }
    /// <summary>The scene index; nullable.</summary>
    public int? SceneIndex { get; init; }
    /// <summary>The start offset; nullable.</summary>
    public int? StartOffset { get; init; }
    /// <summary>The end offset; nullable.</summary>
    public int? EndOffset { get; init; }
    /// <summary>The evidence text.</summary>
    public string EvidenceText { get; init; } = "";
    /// <summary>The evidence type.</summary>
    public string EvidenceType { get; init; } = "";
    /// <summary>The source hash.</summary>
    public string SourceHash { get; init; } = "";
    /// <summary>The UTC creation time.</summary>
    public DateTimeOffset CreatedAt { get; init; }
}
