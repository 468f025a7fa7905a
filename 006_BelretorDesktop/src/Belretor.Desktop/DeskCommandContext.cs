namespace Belretor.Desktop.Editing;

/// <summary>
/// The state a desk declares each command against, kept as a pure value so the rule that
/// decides what may run can be read and tested without standing the desk's view model up.
/// </summary>
public sealed record DeskCommandContext(
    bool HasLibrary,
    bool HasBook,
    bool HasChapter,
    bool HasSelection,
    bool Busy,
    bool Conflict,
    bool CanUndo = false,
    bool CanRedo = false,
    bool ReadOnly = false,
    bool HasTextSelection = true);
