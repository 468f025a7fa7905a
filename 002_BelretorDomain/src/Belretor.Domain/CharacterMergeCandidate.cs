namespace Belretor.Domain;

/// <summary>One character sheet for Talk-mode AI fold suggestions.</summary>
public sealed record CharacterMergeCandidate(
    Guid Id,
    string Title,
    string Role = "",
    string Aliases = "",
    string Body = "");
