/*
 * Immutable record grouping a list of character entries, an instruction string and a series title
 * that may be null.
 */
namespace Belretor.Domain;

public sealed record CharacterSweepPromptContext(
    IReadOnlyList<TalkBibleEntry> Characters,
    string Instruction,
    string? SeriesTitle);
