using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>
/// Why a chapter revision was recorded. Stored on the revision row, so this is the contract a
/// write resolves in and a history reader maps back from.
/// </summary>
public static class RevisionSources
{
    public const string Save = "save";
    public const string Autosave = "autosave";
    public const string Restore = "restore";
    public const string Conflict = "conflict";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        [Save, Autosave, Restore, Conflict],
        System.StringComparer.Ordinal);

    /// <summary>
    /// Blank values are invalid. Matching is ordinal, so "Save" or " save" is rejected where "save"
    /// is accepted.
    /// </summary>
    public static bool IsValid(string? value) =>
        !string.IsNullOrWhiteSpace(value) && All.Contains(value!);
}
