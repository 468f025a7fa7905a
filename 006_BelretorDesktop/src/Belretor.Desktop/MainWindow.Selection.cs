/*
 * Connects the selection chat to the manuscript editor and builds the book menu's command buttons.
 * Chat questions are routed through the open library, and the current chapter is captured as a
 * whole-chapter passage. Agent results are written back only while the desk is idle and
 * conflict-free, and the editor or stored chapter still holds exactly the text the agent was
 * given. Selection changes and the chat tab feed the panel through background dispatcher posts.
 * The right-click and keyboard paths both set the spelling-menu fields before opening the
 * selection menu.
 */
using System.ComponentModel;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using AvaloniaEdit;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop;

// The selection chat's hooks into the manuscript, and the book menu's buttons.
// Their bodies survive only in the decompiled closures of
// apps/…/MainWindow.cs (lj) and Belretor/src/…/MainWindow.cs
// (SelectionChatBridge, BookToolList), which stay out of the build.
public partial class MainWindow
{
    /// <summary>
    /// Set while a refresh is posted, so a burst of selection changes yields one refresh.
    /// </summary>
    bool selectionRefreshQueued;

    async Task<ChatRequestRoute?> ResolveChatRouteAsync(string question, LocalBook book, AgentHarness harness,
        string path, CancellationToken ct)
    {
        // Routing needs a library that also implements ILocalContinuityLibrary; anything else
        // throws.
        var continuity = desk.Library as ILocalContinuityLibrary;
        var library = continuity != null ? desk.Library : null;
        if (library == null) throw new InvalidDataException("This library is unavailable.");
        var router = new ChatRequestRouter(library, continuity!)
        {
            Lens = SelectionChat.SupportingLens,
            ModelId = agentPreferences.ModelFor(harness.Id)
        };
        return await router.ClassifyAsync(question, book, harness, path, ct);
    }

    /// <summary>
    /// The passage spans the whole editor text, from 0 to its length. Returns null when the desk is
    /// hidden or no chapter is open.
    /// </summary>
    LocalPassageContext? CaptureChatPassage() =>
        DeskGrid.IsVisible && desk.Library is { } library && desk.Book is { } book && desk.Session?.Current is { } current
            ? new LocalPassageContext(library.Info.Id, book.SeriesId, book.Id, current.Id, desk.Session.Title,
                Editor.Text, 0, Editor.Text.Length) { WholeChapter = true }
            : null;

    void SelectionChanged(object? sender, EventArgs e)
    {
        if (selectionRefreshQueued || !SelectionChat.IsEffectivelyVisible || SelectionChat.IsRunning) return;
        selectionRefreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared first so later changes can queue again. Visibility is checked again because
            // the panel may have closed meanwhile.
            selectionRefreshQueued = false;
            if (SelectionChat.IsEffectivelyVisible) SelectionChat.RefreshSelectedPassage();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Shared guard for writing agent text into the open chapter: idle desk, no conflict, an
    /// editable editor, and the same library and chapter as the captured passage.
    /// </summary>
    bool CanApplyAgentText(LocalPassageContext source) =>
        !desk.Busy && !desk.HasConflict && !Editor.IsReadOnly && desk.Library?.Info.Id == source.LibraryId
        && desk.Session?.Current?.Id == source.ChapterId;

    bool ApplyAgentContinuation(LocalPassageContext source, string addition)
    {
        // Appends only if the editor text still equals the captured body exactly, then moves the
        // caret to the end.
        if (!CanApplyAgentText(source) || desk.Book?.Id != source.BookId || Editor.Text != source.Body) return false;
        Editor.Document.Insert(Editor.Document.TextLength, addition);
        Editor.Select(Editor.Document.TextLength, 0);
        return true;
    }

    bool ApplyManuscript(LocalPassageContext source, string replacement)
    {
        // Replaces a span only for partial passages whose span still fits the document and reads
        // the same as in the captured body. For example, Start 10 and Length 5 compare characters
        // 10 to 14 of each. The replacement is then selected.
        if (!CanApplyAgentText(source) || source.WholeChapter
            || source.Start + source.Length > Editor.Document.TextLength
            || Editor.Document.GetText(source.Start, source.Length) != source.Body.Substring(source.Start, source.Length))
            return false;
        Editor.Document.Replace(source.Start, source.Length, replacement);
        Editor.Select(source.Start, replacement.Length);
        return true;
    }

    async Task<bool> PrepareChatAcceptanceAsync(LocalPassageContext source)
    {
        // If the captured chapter is open, it must still hold the captured body and flush
        // successfully; if another chapter is open, nothing is flushed. Conflict is checked again
        // after the flush.
        if (desk.Busy || desk.HasConflict || desk.Library?.Info.Id != source.LibraryId) return false;
        var valid = true;
        await RunAsync(async () =>
        {
            if (desk.Session?.Current?.Id == source.ChapterId)
                valid = desk.Session.Body == source.Body && await desk.Session.FlushAsync();
        }, true);
        return valid && !desk.HasConflict;
    }

    async Task<bool> ApplyAgentChapterBodyAsync(Guid chapterId, string original, string replacement)
    {
        if (desk.Busy || desk.HasConflict || desk.Library is not { } library || desk.Book is not { } book) return false;
        // Rejects empty or unchanged text and bodies over 120,000 characters.
        if (string.IsNullOrEmpty(replacement) || replacement == original || replacement.Length > 120000) return false;
        // The open chapter changes through the editor. Any other chapter is saved through the
        // library with the revision and hash it was read with, after checking it belongs to the
        // open book and still has the original body.
        if (desk.Session?.Current?.Id == chapterId)
        {
            if (Editor.IsReadOnly || Editor.Text != original) return false;
            Editor.Document.Replace(0, Editor.Document.TextLength, replacement);
            Editor.Select(replacement.Length, 0);
            return true;
        }
        var chapter = await library.ReadChapterAsync(chapterId);
        if (chapter.BookId != book.Id || chapter.SeriesId != book.SeriesId || chapter.BodyMarkdown != original) return false;
        var result = await library.SaveChapterAsync(new LocalChapterDraft(chapter.Id, chapter.Revision,
            chapter.ContentHash, chapter.Title, replacement, "save"));
        return result.Status == LocalSaveStatus.Saved;
    }

    void SelectionTabChanged(object? sender, SelectionChangedEventArgs e)
    {
        // On switching to the chat tab, a background post attaches the current chapter as the
        // chat's scope, unless the chat already has one or is running.
        if (ToolsTabs.SelectedItem != ChatTab) return;
        Dispatcher.UIThread.Post(async () =>
        {
            if (ToolsTabs.SelectedItem == ChatTab && !SelectionChat.HasScope && !SelectionChat.IsRunning
                && DeskGrid.IsVisible && desk.Library is { } library
                && SelectionChat.CaptureCurrentChapter?.Invoke() is { } current)
                await SelectionChat.AttachScopeAsync(library, LocalAgentScope.From(current), current, true, false);
        }, DispatcherPriority.Background);
    }

    void SelectionMenuOpening(object? sender, CancelEventArgs e) => RefreshSelectionMenu();

    void SelectionPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(Editor).Properties.IsRightButtonPressed) return;
        var position = Editor.GetPositionFromPoint(e.GetPosition(Editor));
        spellingMenuFromPointer = true;
        int? offset = null;
        // Turns the pointer's line and column into an offset clamped to the line's end. For
        // example, column 9 of a line starting at 40 gives 48, unless the line ends sooner.
        if (position is { } at && at.Line >= 1 && at.Line <= Editor.Document.LineCount)
            offset = Math.Min(Editor.Document.GetLineByNumber(at.Line).EndOffset,
                Editor.Document.GetOffset(at.Line, 1) + at.Column - 1);
        spellingMenuOffset = offset;
        e.Handled = true;
        RefreshSelectionMenu();
        selectionMenu!.Open(Editor);
    }

    void SelectionKeyDown(object? sender, KeyEventArgs e)
    {
        // The Apps key or Shift+F10 opens the same menu at the caret.
        if (e.Key != Key.Apps && !(e.Key == Key.F10 && e.KeyModifiers == KeyModifiers.Shift)) return;
        e.Handled = true;
        spellingMenuFromPointer = false;
        spellingMenuOffset = Editor.CaretOffset;
        RefreshSelectionMenu();
        selectionMenu!.Open(Editor);
    }

    Button ActionButton(string label, DeskAction action, LocalBook? target = null)
    {
        // Single throws unless exactly one command has this action.
        var command = DeskCommands.All.Single(c => c.Action == action);
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 24,
            Children = { new TextBlock { Text = L10n.T(label) } }
        };
        var hint = new TextBlock { Text = command.Hint(mac), Classes = { "muted" }, FontSize = 11 };
        Grid.SetColumn(hint, 1);
        content.Children.Add(hint);
        // For a book other than the open one, the book counts as present but no chapter does.
        var context = target is null ? CommandContext : CommandContext with
        {
            HasBook = true,
            HasChapter = target.Id == desk.Book?.Id && CommandContext.HasChapter
        };
        var button = new Button
        {
            Content = content,
            Classes = { "quiet" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsEnabled = DeskCommands.CanExecute(action, context),
            Tag = action.ToString()
        };
        AutomationProperties.SetName(button, L10n.T(label));
        button.Click += async (_, _) =>
        {
            BookToolsButton.Flyout?.Hide();
            // Actions aimed at a given book open their views for it; everything else runs as a
            // normal desk command.
            if (target is not null && action == DeskAction.Review) await OpenBookReviewAsync(target);
            else if (target is not null && action == DeskAction.Pulse) await OpenPulseAsync(target, true);
            else if (target is not null && action == DeskAction.Export) await OpenExportAsync(target);
            else if (target is not null && action == DeskAction.Timeline) await OpenContinuityAsync(target.SeriesId, "timeline", null, true, null);
            else await ExecuteAsync(action);
        };
        return button;
    }
}
