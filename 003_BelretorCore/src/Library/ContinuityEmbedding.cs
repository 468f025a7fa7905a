namespace Belretor.Core.Library;

/// <summary>The vector space of one exact local model and adapter; vectors from different spaces never compare.</summary>
public sealed record ContinuityEmbeddingIdentity(string Space, int Dimensions);

public sealed record ContinuityEmbedding(ContinuityEmbeddingIdentity Identity, float[] Values);
