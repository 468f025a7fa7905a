namespace Belretor.Core.Library;

public interface IVectorIndex
{
    double Score(ContinuityEmbedding query, ContinuityEmbedding document);
}

/// <summary>Exact cosine similarity over every stored vector; vectors from different spaces never compare.</summary>
public sealed class ExactCosineVectorIndex : IVectorIndex
{
    public double Score(ContinuityEmbedding query, ContinuityEmbedding document) => query.Identity == document.Identity
        ? Belretor.Domain.CanonEmbedding.Cosine(query.Values, document.Values)
        : throw new InvalidDataException("These vectors come from different local search models. Rebuild the index.");
}
