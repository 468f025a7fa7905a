namespace Belretor.Domain;

/// <summary>Loaded Helian media pack — allowed books only.</summary>
public sealed record HelianMediaPackCatalog(string Root, IReadOnlyList<HelianMediaPackBook> Books);
