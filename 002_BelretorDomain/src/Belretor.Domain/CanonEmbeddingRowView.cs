/*
 * Summarises a stored embedding row for Plan's reuse check, without vector data.
 */
namespace Belretor.Domain;

public sealed record CanonEmbeddingRowView(
    Guid Id,
    string Kind,
    string Model,
    string SourceHash,
    bool HasVector,
    int Dimensions = 0);
