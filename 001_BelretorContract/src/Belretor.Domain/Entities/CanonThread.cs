namespace Belretor.Domain.Entities;

public sealed record CanonThread
{
    /// <summary>Canon-thread Id (v1.7.0).</summary>
    public Guid Id { get; init; }
    /// <summary>Owning account.</summary>
    public Guid UserId { get; init; }
    /// <summary>The series the thread belongs to.</summary>
    public Guid SeriesId { get; init; }
    /// <summary>The book the thread was opened in; nullable.</summary>
    public Guid? BookId { get; init; }
    /// <summary>The kind of thread.</summary>
    public string Kind { get; init; } = "";
    /// <summary>The title.</summary>
    public string Title { get; init; } = "";
    /// <summary>The detail text.</summary>
    public string Detail { get; init; } = "";
    /// <summary>The thread's status.</summary>
    public string Status { get; init; } = "";
    /// <summary>The assertion the thread was opened at, when known; nullable.</summary>
    public Guid? OpenedAssertionId { get; init; }
    /// <summary>The chapter the thread was opened at, when known; nullable.</summary>
    public Guid? OpenedChapterId { get; init; }
    /// <summary>The scene the thread was opened at, when known; nullable.</summary>
    public int? OpenedSceneIndex { get; init; }
    /// <summary>The UTC creation time.</summary>
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>The UTC last-update time.</summary>
    public DateTimeOffset UpdatedAt { get; init; }
    /// <summary>The evidence.</summary>
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
}
