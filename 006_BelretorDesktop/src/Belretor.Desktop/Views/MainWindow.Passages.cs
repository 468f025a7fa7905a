/*
 * Moves the editor's selected text into the library's saved passages, then refreshes the passage
 * list and opens the archive once a passage has been saved.
 */
using Avalonia.Controls;
using Belretor.Core.Library;
using Belretor.Desktop.Editing;

namespace Belretor.Desktop;

public partial class MainWindow : Window
{
    private async Task MoveSelectionToSavedPassagesAsync(
        ILocalLibrary library,
        ManuscriptSession session,
        SavedPassageSelection selection
    )
    {
        var result = await SavedPassageMove.PreserveThenRemoveAsync(
            library,
            session,
            selection,
            () => !ReferenceEquals(session, desk.Session) || !ReferenceEquals(library, desk.Library) ? null : CaptureSelection(),
            (start, length) => SavedPassageMove.Remove(Editor.Document, start, length)
        );
        desk.SetNotice(result.Detail);
        // The notice is shown in every case, but the refresh and archive opening happen only when
        // a passage came back.
        if (result.SavedPassage is null)
            return;
        await desk.RefreshSavedPassagesAsync();
        await OpenArchiveAsync(false);
    }

    private static Func<DeskCommand, bool> ForAction(DeskAction action) => c => c.Action == action;
}
