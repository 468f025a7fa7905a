/*
 * Holds the desk's command table, where each entry pairs an action with a label and an optional
 * key chord. The static helpers find commands from pressed keys (Match) or typed text (Search),
 * render a chord as a platform-specific hint, and decide from a context snapshot whether an action
 * may run. Match and Hint read the same Key, Shift and Mod fields, so the chord Hint shows is the
 * one Match accepts. The exception is entries flagged NativeShortcut, which Match skips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Editing;

/// <summary>
/// Mod defaults to true, so a keyed entry needs Ctrl, or ⌘ on mac, unless it passes false, as the
/// F11 focus entry does. NativeShortcut keeps the chord in Hint but out of Match.
/// </summary>
public sealed record DeskCommand(
    DeskAction Action,
    string SourceLabel,
    Key Key = Key.None,
    bool Shift = false,
    bool Mod = true,
    bool NativeShortcut = false)
{
    /// <summary>
    /// Recomputed from SourceLabel through L10n.T on every read.
    /// </summary>
    public string Label => L10n.T(SourceLabel);
    /// <summary>
    /// Builds the display text for the chord, with modifiers first. For example, Save gives
    /// "Ctrl+S" or "⌘S", and Check spelling gives "Ctrl+Shift+;" or "⌘⇧;".
    /// </summary>
    public string Hint(bool mac)
    {
        // Entries without a key get an empty hint rather than a bare modifier.
        if (Key == Key.None) return "";
        // Digit and punctuation keys are mapped to their characters because Key.ToString would
        // give names like D1 or OemComma.
        var key = Key switch { Key.D1 => "1", Key.D2 => "2", Key.D3 => "3", Key.OemComma => ",", Key.OemSemicolon => ";", _ => Key.ToString() };
        return (Mod ? mac ? "⌘" : "Ctrl+" : "") + (Shift ? mac ? "⇧" : "Shift+" : "") + key;
    }
}
public static class DeskCommands
{
    /// <summary>
    /// Several keys are reused only with a different Shift setting: N is New chapter while Shift+N
    /// is New library, and I, U and B pair up the same way. Match takes the first entry in this
    /// order that fits.
    /// </summary>
    public static IReadOnlyList<DeskCommand> All { get; } =
    [
        new(DeskAction.NewChapter, "New chapter", Key.N),
        new(DeskAction.NewBook, "New book", Key.B, true),
        new(DeskAction.ImportBook, "Import book"),
        new(DeskAction.ExportBook, "Export book…"),
        new(DeskAction.NewLibrary, "New library", Key.N, true),
        new(DeskAction.OpenLibrary, "Open library", Key.O),
        new(DeskAction.Save, "Save a revision", Key.S),
        new(DeskAction.Find, "Find in chapter", Key.F),
        new(DeskAction.CheckSpelling, "Check spelling…", Key.OemSemicolon, true),
        new(DeskAction.AskAgent, "Ask agent…"),
        new(DeskAction.AskBelretor, "Ask Belretor"),
        new(DeskAction.ExtractCharacter, "Extract Character…"),
        new(DeskAction.UpdateCharacter, "Update Character…"),
        new(DeskAction.ExtractLore, "Extract Lore…"),
        new(DeskAction.UpdateLore, "Update Lore…"),
        new(DeskAction.Undo, "Undo", Key.Z, false, true, true),
        new(DeskAction.Redo, "Redo", Key.Y, false, true, true),
        new(DeskAction.MoveSavedPassage, "Move selection to Bench", Key.D, true),
        new(DeskAction.Backup, "Save library backup"),
        new(DeskAction.Chapters, "Show / hide Index", Key.D1),
        new(DeskAction.WritingTools, "Show / hide Chat", Key.D2),
        new(DeskAction.Formatting, "Show / hide formatting", Key.D3),
        new(DeskAction.SourceMode, "Show / hide markdown source", Key.M, true),
        new(DeskAction.Bold, "Bold", Key.B),
        new(DeskAction.Italic, "Italic", Key.I),
        new(DeskAction.Underline, "Underline", Key.U),
        new(DeskAction.Heading1, "Heading 1"), new(DeskAction.Heading2, "Heading 2"), new(DeskAction.Heading3, "Heading 3"),
        new(DeskAction.BlockQuote, "Block quote"), new(DeskAction.BulletList, "Bullet list"), new(DeskAction.SceneBreak, "Scene break"),
        new(DeskAction.InlineCode, "Inline code"), new(DeskAction.Link, "Link"),
        new(DeskAction.Focus, "Enter / leave focus", Key.F11, false, false),
        new(DeskAction.Commands, "Commands", Key.P, true),
        new(DeskAction.ThemeSystem, "Appearance: follow system"), new(DeskAction.ThemeLight, "Appearance: light"), new(DeskAction.ThemeDark, "Appearance: dark"),
        new(DeskAction.Settings, "Settings", Key.OemComma),
        new(DeskAction.Bookshelf, "Bookshelf", Key.L),
        new(DeskAction.NewSeries, "New series"),
        new(DeskAction.SeriesReference, "Characters & lore"),
        new(DeskAction.Characters, "Characters"), new(DeskAction.Lore, "Lore"), new(DeskAction.Timeline, "Timeline"),
        new(DeskAction.BookTools, "Book menu"),
        new(DeskAction.Review, "Review", Key.R, true),
        new(DeskAction.Pulse, "Pulse", Key.U, true),
        new(DeskAction.Bench, "Bench"),
        new(DeskAction.Revisions, "Revisions"),
        new(DeskAction.SearchContinuity, "Search continuity"),
        new(DeskAction.Export, "Export"),
        new(DeskAction.InlineContext, "Show context at cursor", Key.I, true)
    ];
    /// <summary>
    /// Modifiers must equal the entry's set exactly, so Ctrl+Shift+N on Windows matches New library
    /// and not New chapter. F11 matches only with no modifiers held. Keyless and NativeShortcut
    /// entries never match, and null is returned when nothing fits.
    /// </summary>
    public static DeskCommand? Match(Key key, KeyModifiers modifiers, bool mac) => All.FirstOrDefault(c => !c.NativeShortcut && c.Key != Key.None && c.Key == key && modifiers == ((c.Mod ? mac ? KeyModifiers.Meta : KeyModifiers.Control : 0) | (c.Shift ? KeyModifiers.Shift : 0)));
    /// <summary>
    /// The trimmed query is matched case-insensitively against both Label and SourceLabel. Extra
    /// terms work the other way round: the fixed phrase must contain the query, so "pass" finds the
    /// Bench move, but a longer query does not. An empty query matches every command, and a null
    /// query throws at Trim.
    /// </summary>
    public static IEnumerable<DeskCommand> Search(string query) => All.Where(c => c.Label.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) || c.SourceLabel.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) || c.Action == DeskAction.MoveSavedPassage && "saved passages".Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) || c.Action == DeskAction.SeriesReference && (L10n.T("Places").Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) || "places series reference bible".Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The answer depends on the arm order in the switch below.
    /// </summary>
    public static bool CanExecute(DeskAction action, DeskCommandContext c)
    {
        // Busy blocks every action before any other check.
        if (c.Busy) return false;
        // Arms above the Conflict guard ignore Conflict. Every arm after it, including New and
        // Open library, is refused while Conflict is set. Actions not listed return false.
        return action switch
        {
            DeskAction.Chapters or DeskAction.WritingTools or DeskAction.Focus or DeskAction.Commands or DeskAction.ThemeSystem or DeskAction.ThemeLight or DeskAction.ThemeDark or DeskAction.Settings or DeskAction.Formatting => true,
            DeskAction.Find or DeskAction.InlineContext or DeskAction.AskAgent or DeskAction.CheckSpelling or DeskAction.SourceMode => c.HasChapter,
            DeskAction.SeriesReference or DeskAction.Characters or DeskAction.Lore or DeskAction.Timeline => c.HasLibrary,
            DeskAction.Pulse or DeskAction.Review or DeskAction.Export or DeskAction.ExportBook => c.HasBook,
            DeskAction.BookTools => true,
            DeskAction.SearchContinuity => c.HasLibrary,
            DeskAction.Bench => c.HasBook,
            DeskAction.Revisions => c.HasChapter,
            DeskAction.Bookshelf => c.HasLibrary,
            _ when c.Conflict => false,
            DeskAction.AskBelretor or DeskAction.ExtractCharacter or DeskAction.UpdateCharacter or DeskAction.ExtractLore or DeskAction.UpdateLore => c.HasChapter && c.HasSelection && c.HasTextSelection && !c.ReadOnly,
            DeskAction.NewLibrary or DeskAction.OpenLibrary => true,
            DeskAction.NewBook or DeskAction.Backup or DeskAction.NewSeries or DeskAction.ImportBook => c.HasLibrary,
            DeskAction.NewChapter => c.HasBook,
            DeskAction.Save => c.HasChapter,
            DeskAction.Undo => c.HasChapter && c.CanUndo && !c.ReadOnly,
            DeskAction.Redo => c.HasChapter && c.CanRedo && !c.ReadOnly,
            DeskAction.MoveSavedPassage => c.HasChapter && c.HasSelection,
            DeskAction.Bold or DeskAction.Italic or DeskAction.Underline or DeskAction.Heading1 or DeskAction.Heading2 or DeskAction.Heading3 or DeskAction.BlockQuote or DeskAction.BulletList or DeskAction.SceneBreak or DeskAction.InlineCode or DeskAction.Link => c.HasChapter && !c.ReadOnly,
            _ => false
        };
    }

    /// <summary>
    /// Casting to uint makes anything below Bold wrap to a large number, so one comparison admits
    /// only the eleven values from Bold upward. These are the formatting actions of CanExecute's
    /// last arm only if the enum declares them consecutively.
    /// </summary>
    public static bool IsManuscriptMark(DeskAction action) => (uint)(action - DeskAction.Bold) <= 10;
}
