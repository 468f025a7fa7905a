/*
 * Lowercase string constants give one shared spelling for each kind of run stored in the run-type
 * column, for code that writes or filters those rows.
 */
namespace Belretor.Domain;

/// <summary>Grok run kinds stored in <c>ai_runs.run_type</c> (migration 017).</summary>
public static class AiRunKinds
{
    public const string Review = "review";
    public const string ImportExtract = "import_extract";
    public const string TimelineSuggest = "timeline_suggest";
    public const string IdeasSuggest = "ideas_suggest";
    public const string Imagine = "imagine";
    public const string Pulse = "pulse";
    public const string CharacterMerge = "character_merge";
    public const string Facts = "facts";
    public const string CharacterSweep = "character_sweep";
}
