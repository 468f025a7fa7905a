namespace Belretor.Domain.Entities;

public sealed record CanonRevision
{
    /// <summary>The book; nullable.</summary>
    public Guid? BookId { get; init; }
    /// <summary>Revision Id (v1.7.0).</summary>
    public Guid Id { get; init; }
    /// <summary>Owning account.</summary>
    public Guid UserId { get; init; }
    /// <summary>The series the revision belongs to.</summary>
    public Guid SeriesId { get; init; }
    /// <summary>The assertion revised.</summary>
    public Guid? AssertionId { get; init; }
    /// <summary>The change kind.</summary>
    public string ChangeKind { get; init; } = "";
    /// <summary>The statement before the revision.</summary>
    public string BeforeStatement { get; init; } = "";
    /// <summary>The statement after the revision.</summary>
    public string AfterStatement { get; init; } = "";
    /// <summary>The UTC creation time.</summary>
    public DateTimeOffset CreatedAt { get; init; }
}
