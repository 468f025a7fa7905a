using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>
/// Chapter kind: how a chapter participates in the manuscript's structure. Stored on the chapter
/// row, and inferred from the title and number when no kind is given.
///
/// The kind, not the title, decides behaviour: a prologue keeps its place when the author renames
/// it; an epilogue stays last. Unnumbered chapters join the epilogue band, so a new numbered
/// chapter slots in ahead of them.
/// Numbers are optional and meaningful only for numbered chapters; other kinds carry none.
/// </summary>
public static class ChapterKinds
{
    public const string Numbered = "numbered";
    public const string Prologue = "prologue";
    public const string Epilogue = "epilogue";
    public const string Unnumbered = "unnumbered";

    /// <summary>
    /// The comparison is ordinal, so kinds must match exactly in case: "Prologue" is not valid and
    /// normalises to numbered.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        [Numbered, Prologue, Epilogue, Unnumbered],
        System.StringComparer.Ordinal);

    /// <summary>Picking order for manual creation: the common case first, specials after.</summary>
    public static readonly IReadOnlyList<string> Listed = [Numbered, Prologue, Epilogue, Unnumbered];

    /// <summary>True for a non-blank kind word spelled exactly as one of the known kinds.
    /// Blank is false: a missing field means "unset", not an error.</summary>
    public static bool IsValid(string? value) =>
        !string.IsNullOrWhiteSpace(value) && All.Contains(value!);

    /// <summary>Unknown or missing values read as a plain numbered chapter, matching the stored
    /// default.</summary>
    public static string Normalise(string? value) =>
        IsValid(value) ? value! : Numbered;

    /// <summary>Whether this chapter kind prints its structural number in generated contents and file order.</summary>
    public static bool PrintsNumber(string? value) => Normalise(value) == Numbered;

    /// <summary>
    /// Any unknown or missing value falls through to "Numbered", matching Normalise.
    /// </summary>
    public static string Label(string? value) => Normalise(value) switch
    {
        Prologue => "Prologue",
        Epilogue => "Epilogue",
        Unnumbered => "Unnumbered",
        _ => "Numbered",
    };

    /// <summary>No persisted kind: infer from the title's opening word, falling back to a
    /// number→numbered / no-number→unnumbered split.</summary>
    public static string Infer(string? title, int? number)
    {
        // Prologue is tested first, and the title outranks the number: "Epilogue" with number 7
        // infers epilogue, not numbered.
        if (LooksLike(title, Prologue)) return Prologue;
        if (LooksLike(title, Epilogue)) return Epilogue;
        return number is null ? Unnumbered : Numbered;
    }

    /// <summary>
    /// Same as <see cref="Infer"/>, under the name importer read sites use.
    /// </summary>
    public static string FromImport(string? title, int? number) => Infer(title, number);

    /// <summary>True when the title is the kind word on its own or followed by a separator, ignoring case.</summary>
    public static bool LooksLike(string? title, string kindWord)
    {
        var trimmed = (title ?? "").Trim();
        if (trimmed.Length == 0) return false;
        if (trimmed.Equals(kindWord, System.StringComparison.OrdinalIgnoreCase)) return true;
        if (!trimmed.StartsWith(kindWord, System.StringComparison.OrdinalIgnoreCase)) return false;
        if (trimmed.Length == kindWord.Length) return true;
        // The kind word must be followed by a separator, so "Prologues" and "Epilogue2" don't
        // match. "Prologue: Nightfall" and "Epilogue — End" do.
        char rest = trimmed[kindWord.Length];
        return rest is ' ' or '-' or ':' or '·' or '–' or '—';
    }
}
