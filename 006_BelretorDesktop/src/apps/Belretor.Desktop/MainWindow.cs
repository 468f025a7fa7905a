/*
 * Helpers nested in MainWindow connect desk navigation, the selection chat, the selection context
 * menu and the series workspace to the window's state. When the desk's library or book changes,
 * navigation counters and the stored selection pointers are updated, and any series chat scope
 * that no longer matches is cleared. Passage validation flushes the open session, and chapter
 * replacement writes either into the editor or through the library with a revision check. Menu
 * items capture the passage that was current when the menu was built, so a later click acts on
 * that passage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Belretor.Core.Library;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Views;

namespace Belretor.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class lj
    {
        /// <summary>Observes library navigation without coupling shell and desk controllers.</summary>
        internal void OnDeskPropertyChanged(object a, PropertyChangedEventArgs b) {
            // Property changes that leave both the library instance and the book id unchanged
            // return here, so they neither bump the counter nor clear the chat scope.
            if (ReferenceEquals(cza.selectionLibrary, cza.desk.Library) && cza.selectionBook == cza.desk.Book?.Id) return;
            cza.reportNavigation++;
            // Stores the new pair so the next change is compared against it.
            cza.selectionLibrary = cza.desk.Library; cza.selectionBook = cza.desk.Book?.Id;
            var scope = cza.SelectionChat.Scope;
            // A scope survives only if its kind is "series" and its library id and series id match
            // the current book. A null scope, another kind, or a book in a different series clears
            // it.
            if (scope?.Kind != "series" || scope.LibraryId != cza.desk.Library?.Info.Id || scope.SeriesId != cza.desk.Book?.SeriesId) cza.SelectionChat.ClearScope();
            // The menu passage came from the previous book, so it is dropped.
            cza.menuPassage = null;
        }
        /// <summary>Cancels the running selection turn.</summary>
        internal void OnSelectionDismissed(object a, EventArgs b) => cza.SelectionChat.Cancel();
        internal async void OpenAgentWriting(object a, RoutedEventArgs b) => await cza.OpenAgentWritingAsync();
        internal async Task<bool> ValidatePassageAsync(LocalPassageContext source)
        {
            var flush = new PassageFlush { owner = this, source = source };
            // A busy desk, a conflict or a different library id returns false before any flush is
            // attempted.
            if (cza.desk.Busy || cza.desk.HasConflict || cza.desk.Library?.Info.Id != flush.source.LibraryId) return false;
            // Set to true before flushing because FlushAsync only overwrites it when the passage's
            // chapter is the open one. Any other chapter counts as valid.
            flush.valid = true;
            await cza.RunAsync(flush.FlushAsync, true);
            // Conflict is checked again because the flush itself can leave one.
            return flush.valid && !cza.desk.HasConflict;
        }
        internal async Task<bool> ReplaceChapterAsync(string replacement, string original, Guid chapterId)
        {
            if (cza.desk.Busy || cza.desk.HasConflict) return false;
            var library = cza.desk.Library;
            if (library == null) return false;
            var book = cza.desk.Book;
            if (book == null) return false;
            // Rejects an empty replacement, one equal to the original, or one longer than 120000
            // characters.
            if (string.IsNullOrEmpty(replacement) || replacement == original || replacement.Length > 120000) return false;
            // When the chapter is open, the text goes into the editor instead of the library. The
            // editor must be writable and still hold exactly the original text.
            if (cza.desk.Session?.Current?.Id == chapterId)
            {
                if (cza.Editor.IsReadOnly || cza.Editor.Text != original) return false;
                cza.Editor.Document.Replace(0, cza.Editor.Document.TextLength, replacement);
                // Puts the caret after the last character with an empty selection.
                cza.Editor.Select(replacement.Length, 0);
                return true;
            }
            var chapter = await library.ReadChapterAsync(chapterId, default);
            // Refuses if the stored chapter belongs to another book or series, or if its body
            // changed since the original was read.
            if (chapter.BookId != book.Id || chapter.SeriesId != book.SeriesId || chapter.BodyMarkdown != original) return false;
            // The draft carries the revision and content hash just read. Only a Saved status
            // counts as success.
            var result = await library.SaveChapterAsync(new LocalChapterDraft(chapter.Id, chapter.Revision, chapter.ContentHash, chapter.Title, replacement, "save"), default);
            return result.Status == LocalSaveStatus.Saved;
        }
    }
    private sealed class PassageFlush
    {
        public LocalPassageContext source;
        public bool valid;
        public lj owner;
        public PassageFlush() { }
        /// <summary>
        /// Valid becomes false if the session body differs from the passage. Because &amp;&amp;
        /// short-circuits, the session is only flushed when the bodies match.
        /// </summary>
        internal async Task FlushAsync() { if (owner.cza.desk.Session?.Current?.Id == source.ChapterId) valid = owner.cza.desk.Session.Body == source.Body && await owner.cza.desk.Session.FlushAsync(); }
    }
    private sealed class SelectionMenuBuilder
    {
        public MainWindow owner;
        public List<Control> items;
        public SelectionMenuBuilder() { }
        /// <summary>
        /// The handler captures menuPassage at build time, so a click still uses that passage even
        /// after navigation nulls it. The Tag holds the action's name.
        /// </summary>
        internal void AddAction(string label, DeskAction action, bool enabled) { var handler = new MenuActionHandler { menu = this, action = action }; var item = new MenuItem { Header = L10n.T(label), Tag = handler.action.ToString(), IsEnabled = enabled }; handler.captured = owner.menuPassage; item.Click += handler.OnClick; items.Add(item); }
        internal void AddCommand(string label, bool enabled, Action run) { var handler = new MenuCommandHandler { menu = this, run = run }; var item = new MenuItem { Header = L10n.T(label), IsEnabled = enabled }; item.Click += handler.OnClick; items.Add(item); }
        internal void Undo() => owner.Editor.Undo();
        internal void Redo() => owner.Editor.Redo();
    }
    private sealed class MenuActionHandler
    {
        public DeskAction action;
        public LocalPassageContext captured;
        public SelectionMenuBuilder menu;
        public MenuActionHandler() { }
        internal async void OnClick(object a, RoutedEventArgs b)
        {
            menu.owner.selectionMenu.Close();
            // The menu closes first. MoveSavedPassage runs directly, and every other action opens
            // the selection chat on the captured passage.
            if (action == DeskAction.MoveSavedPassage) await menu.owner.ExecuteAsync(action);
            else await menu.owner.OpenSelectionChatAsync(action, captured, false);
        }
    }
    private sealed class MenuCommandHandler
    {
        public Action run;
        public SelectionMenuBuilder menu;
        public MenuCommandHandler() { }
        /// <summary>
        /// After the command runs, focus goes back to the manuscript.
        /// </summary>
        internal void OnClick(object a, RoutedEventArgs b) { run(); menu.owner.FocusManuscript(); }
    }
    private sealed class SeriesGuidanceScope
    {
        public long version;
        public MainWindow owner;
        public Func<bool> Current;
        public ILocalLibrary library;
        public Guid seriesId;
        public SeriesGuidanceScope() { }
        /// <summary>
        /// Current only while no guidance navigation has happened since version was taken, the
        /// Current callback agrees, and the desk still holds the same library instance.
        /// </summary>
        internal bool IsCurrent() => version == owner.guidanceNavigation && Current() && ReferenceEquals(library, owner.desk.Library);
        internal bool IsSeries(LocalSeries s) => s.Id == seriesId;
        /// <summary>Abandons the pending series guidance.</summary>
        internal void OnNavigated(object a, EventArgs b) => owner.seriesGuidance.Abandon();
    }
    private sealed partial class lz
    {
        public MainWindow owner;
        public BookIndexView index;
        public EventHandler restoreDetails;
        public lz() { }
        internal async void OpenArea(string area)
        {
            // Does nothing when the workspace has no series.
            if (owner.SeriesWorkspace.SeriesId is Guid seriesId) await owner.OpenSeriesWorkspaceAsync(seriesId, area);
        }
        /// <summary>Toggles the series chat pane; opening carries no scope.</summary>
        internal async void ToggleChat()
        {
            if (owner.SeriesWorkspace.ChatVisible) owner.SeriesWorkspace.HideChat();
            else await owner.ShowSeriesChatAsync(null);
        }
        /// <summary>
        /// Stops without creating a book when leaving the book tools is refused.
        /// </summary>
        internal async void NewBook(Guid id) { if (!await owner.CanLeaveBookToolsAsync()) return; await owner.NewBookAsync(id); }
        /// <summary>
        /// Results are stale if the window is closing, if the desk or workspace library changed
        /// instance, or if the index shows another series.
        /// </summary>
        internal bool IsCurrent(ILocalLibrary library) => !owner.closing && ReferenceEquals(library, owner.desk.Library) && ReferenceEquals(library, owner.seriesWorkspaceLibrary) && index.SeriesId == owner.SeriesWorkspace.SeriesId;
        internal void OnDetailsClosed(object a, EventArgs b) => index.RestoreDetails();
        internal async void RefreshReferences() => await owner.desk.RefreshReferencesAsync();
        internal void ShowNotice(string text) => owner.desk.SetNotice((LocalizedText)text);
        internal async void ReloadIndex() => await owner.GuardIndexAsync(ReloadIndexAsync);
        internal async Task ReloadIndexAsync()
        {
            // Reloads only for a visible workspace on the desk's current library.
            if (ReferenceEquals(owner.desk.Library, owner.seriesWorkspaceLibrary) && owner.SeriesWorkspace.IsVisible) await index.ReloadAsync();
        }
        internal void OnSeriesNavigated(object a, EventArgs b) => owner.seriesNavigation++;
    }
}
