/*
 * Immutable record for one vector row scoped to a user and series, with optional links to an
 * assertion, chapter or scene index.
 */
namespace Belretor.Domain.Entities;

public sealed record CanonEmbeddingRow
{
    public required Guid Id { get; init; }
    public required Guid UserId { get; init; }
    public required Guid SeriesId { get; init; }
    public string Kind { get; init; } = "";
    public Guid? AssertionId { get; init; }
    public Guid? ChapterId { get; init; }
    public int? SceneIndex { get; init; }
    public string SourceHash { get; init; } = "";
    public string TextPreview { get; init; } = "";
    public string VectorText { get; init; } = "";
    /// <summary>
    /// Nullable, unlike VectorText, which defaults to an empty string, so a row may hold no byte
    /// form.
    /// </summary>
    public byte[]? VectorBytes { get; init; }
    public string Model { get; init; } = "lex-3";
    public int TokenCount { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
