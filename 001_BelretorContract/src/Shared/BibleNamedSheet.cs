namespace Belretor.Domain;

/// <summary>A sheet with a title and optional aliases.</summary>
public sealed record BibleNamedSheet(Guid Id, string EntryType, string Title, string Aliases = "");
