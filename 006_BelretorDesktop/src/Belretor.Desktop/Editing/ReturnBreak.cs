using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Editing;

/// <summary>The chapter text and selection captured when a passage move was requested.</summary>
public sealed record SavedPassageSelection(Guid ChapterId, string Body, int StartOffset, int Length);

/// <summary>Result of one preserve-then-remove request. The user-facing sentence is localized data.</summary>
public sealed record SavedPassageMoveResult(Core.Library.LocalSavedPassage? SavedPassage, bool Removed, LocalizedText Detail)
{
    public string Message => Detail.ToString();
}

/// <summary>Saves a selected passage outside the chapter, then removes it only while the source is unchanged.</summary>
public static class SavedPassageMove
{
    public static async Task<SavedPassageMoveResult> PreserveThenRemoveAsync(
        Core.Library.ILocalLibrary library, ManuscriptSession session, SavedPassageSelection selection,
        Func<SavedPassageSelection?> currentSelection, Action<int, int> remove)
    {
        if (selection.Length <= 0 || selection.StartOffset < 0 || selection.StartOffset > selection.Body.Length - selection.Length)
            return new(null, false, L10n.M("Select text in the chapter first."));

        // Commit the current editor text first; a conflict or a failed save keeps the passage in place.
        // The source is checked again after every await in the move method.
        if (session.State == ManuscriptState.Conflict || !await session.FlushAsync())
            return new(null, false, L10n.M("The passage remains in your draft. Resolve the save problem before moving it."));

        var chapter = session.Current;
        if (chapter is null || chapter.Id != selection.ChapterId
            || session.Body != selection.Body || chapter.BodyMarkdown != selection.Body
            || currentSelection() != selection)
            return new(null, false, L10n.M("The source changed. Select the passage again; your draft is unchanged."));

        Core.Library.LocalSavedPassage saved;
        try
        {
            saved = await library.KeepSavedPassageAsync(chapter.Id, chapter.Revision, chapter.ContentHash,
                selection.StartOffset, selection.Length);
        }
        catch (Exception ex)
        {
            return new(null, false, L10n.M("Could not preserve the passage: {0}. Your draft is unchanged.", L10n.Error(ex)));
        }

        if (session.Current?.Id != chapter.Id || session.Body != selection.Body || currentSelection() != selection)
            return new(saved, false, L10n.M("Passage saved. The draft changed during the move, so the text remains there too."));

        try { remove(selection.StartOffset, selection.Length); }
        catch (Exception ex)
        {
            // The package insert committed first and the saved copy still exists; do not imply lost text.
            return new(saved, false, L10n.M("Passage preserved in Bench. The editor could not complete the move: {0}", L10n.Error(ex)));
        }

        return new(saved, true, L10n.M("Moved to Bench. Undo restores the text here and keeps the saved copy."));
    }

    /// <summary>Runs the edit as one document update so undo treats it as a single step.</summary>
    public static void Remove(AvaloniaEdit.Document.TextDocument document, int start, int length)
    {
        using (document.RunUpdate()) document.Remove(start, length);
    }

    public static void Insert(AvaloniaEdit.Document.TextDocument document, int cursor, string text)
    {
        using (document.RunUpdate()) document.Insert(cursor, text);
    }
}
