namespace Belretor.Domain;

/// <summary>The model's merge drafts plus a one-line summary.</summary>
public sealed record CharacterMergePayload(string Summary, IReadOnlyList<CharacterMergeDraft> Merges);
