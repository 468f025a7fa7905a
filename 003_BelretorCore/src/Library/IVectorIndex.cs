namespace Belretor.Core.Library;

public interface IVectorIndex
{
    double Score(ContinuityEmbedding query, ContinuityEmbedding document);
}
