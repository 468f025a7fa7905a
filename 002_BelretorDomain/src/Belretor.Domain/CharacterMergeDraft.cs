namespace Belretor.Domain;

/// <summary>
/// One drafted merge from the cast page: several near-duplicate character sheets that are the same
/// character under different names. Carries titles alongside the ids the draft model may have invented;
/// <see cref="CharacterMergeRules.Validate(Guid, System.Collections.Generic.IReadOnlyList{Guid})"/> decides
/// whether the ids may be applied.
/// </summary>
public sealed record CharacterMergeDraft(
    Guid KeeperId,
    string KeeperTitle,
    IReadOnlyList<Guid> SourceIds,
    IReadOnlyList<string> SourceTitles,
    string Reason);
