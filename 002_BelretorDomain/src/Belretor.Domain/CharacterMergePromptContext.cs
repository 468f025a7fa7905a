namespace Belretor.Domain;

/// <summary>
/// Input for the character-merge prompt: the cast, suspected duplicate groups and shared-name hints.
/// </summary>
public sealed record CharacterMergePromptContext(
    IReadOnlyList<TalkBibleEntry> Characters,
    IReadOnlyList<string> DuplicateGroups,
    IReadOnlyList<string> SharedNameHints,
    string SeriesTitle);
