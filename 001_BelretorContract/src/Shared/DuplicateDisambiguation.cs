namespace Belretor.Domain;

/// <summary>A group of entries that share a name.</summary>
public sealed record BibleDuplicateGroup(IReadOnlyList<Guid> EntryIds);

/// <summary>A name token that several entries share.</summary>
public sealed record BibleSharedNameHint(string Token, IReadOnlyList<Guid> EntryIds);
