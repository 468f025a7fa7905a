namespace Belretor.Domain;

/// <summary>Which side of the asymmetric search an embedding uses — the query side carries
/// the instruction, passages are embedded without it.</summary>
public enum CanonEmbedRole
{
    /// <summary>A search request.</summary>
    Query,
    /// <summary>A document chunk.</summary>
    Passage,
}
