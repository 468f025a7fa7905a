/*
 * Groups embedding vectors with their model name and a UsedFallback flag.
 */
namespace Belretor.Domain;

public sealed record CanonEmbedBatch(IReadOnlyList<float[]> Vectors, string Model, bool UsedFallback);
