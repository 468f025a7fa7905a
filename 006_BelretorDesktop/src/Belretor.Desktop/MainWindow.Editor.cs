/*
 * Connects the book index panel, language switching, pane sizing, the book menu, the chat and
 * archive entry points, and the editor's reference highlighting and typography to the desk. Index
 * callbacks run through GuardIndexAsync, which ignores disposal, cancellation and shutdown errors
 * and reports the rest as a notice. Several async handlers capture a navigation check before
 * awaiting and return early if it fails afterwards; some also check that desk.Library is still the
 * same object. Pane widths start from saved preferences, are clamped in ResizePanes, and are
 * written back when the user drags a splitter. Editor option changes redo typography, spelling and
 * sound setup only for the fields that actually changed.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Belretor.AgentTools;
using Belretor.Contract;
using Belretor.Core.Library;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Diagnostics;
using Belretor.Desktop.Localization;
using Belretor.Persistence.Sqlite;
using Belretor.Desktop.Setup;
using Belretor.Desktop.Views;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Belretor.Desktop;

/// <summary>The local-first writing client. Calls only contracts and the local kernel.</summary>
public sealed partial class MainWindow : Window
{
    private void InitialiseIndex()
    {
        // Returns false, leaving the index as it is, when the open report refuses to close or the
        // navigation captured before the await no longer holds; otherwise the reference is shown
        // with the index's own leave check.
        bookIndex.PresentReference = async (body, title) =>
        {
            var supporting = CaptureSupportingNavigation();
            if (!await CloseReportAsync() || !supporting()) return false;
            ShowReportSurface(body, title, null, bookIndex.CanLeaveAsync);
            // Relies on ShowReportSurface having just set reportWindow; when that window closes
            // the index gets its details view back.
            reportWindow!.Closed += (_, _) => bookIndex.RestoreDetails();
            return true;
        };
        // Reference equality means a library object loaded earlier no longer counts once the desk
        // holds a different instance, even for the same book, and nothing counts while closing.
        bookIndex.OwnsLibrary = owner => !closing && ReferenceEquals(owner, desk.Library);
        bookIndex.CloseRequested += () =>
        {
            reportNavigation++;
            chaptersVisible = false;
            ApplyPanes();
        };
        bookIndex.NewChapterRequested += async () => await NewChapterAsync();
        bookIndex.ChapterRequested += async chapter => await RunAsync(() => desk.SelectChapterAsync(chapter));
        bookIndex.Saved += async () => await GuardIndexAsync(desk.RefreshReferencesAsync);
        bookIndex.Error += text => desk.SetNotice(text);
        // Entries of type "character" open the characters section of continuity; every other type
        // opens lore.
        bookIndex.EvidenceRequested += async entry => await GuardIndexAsync(() => OpenContinuity(entry.SeriesId,
            entry.EntryType == "character" ? "characters" : "lore", entry.Id));
        bookIndex.DiscussRequested += async entry => await GuardIndexAsync(() => DiscussReferenceAsync(entry));
        desk.ReferencesChanged += async () => await GuardIndexAsync(bookIndex.ReloadAsync);
        bookIndex.PendingReviewRequested += async kind => await GuardIndexAsync(async () =>
        {
            // The library is captured before any await so the check after OpenAsync can detect a
            // desk that switched libraries meanwhile.
            var owner = desk.Library;
            if (owner is null || bookIndex.SeriesId is not { } series || !await bookIndex.CanLeaveAsync()) return;
            proposalQueue.ShowState("pending");
            await proposalQueue.OpenAsync(owner, series, kind);
            // Drops the review if the desk library or the index's series changed while the queue
            // was loading.
            if (!ReferenceEquals(owner, desk.Library) || bookIndex.SeriesId != series) return;
            await ShowProposalReviewAsync(proposalQueue);
        });
        bookIndex.ChooseBookRequested += async () => await ExecuteAsync(DeskAction.Bookshelf);
    }

    private async Task GuardIndexAsync(Func<Task> action)
    {
        // The first filter swallows disposal and cancellation, and any exception at all once
        // closing is set; everything else is sent to DesktopSentry and shown as a notice.
        try { await action(); }
        catch (Exception exception) when (exception is ObjectDisposedException or OperationCanceledException || closing) { }
        catch (Exception exception)
        {
            DesktopSentry.Capture(exception, DesktopOperation.ReferenceLoad);
            if (!closing) desk.SetNotice(L10n.Error(exception));
        }
    }

    private async Task DiscussReferenceAsync(LocalBibleEntry entry)
    {
        var supporting = CaptureSupportingNavigation();
        var library = desk.Library;
        // Gives up when there is no library, a chat run is active, the index or report will not
        // let go, or navigation changed during those awaits.
        if (library is null || SelectionChat.IsRunning || !await bookIndex.CanLeaveAsync() ||
            !await CloseReportAsync() || !supporting()) return;
        // The entry list is reloaded so that an entry deleted in the meantime is not discussed.
        var references = await library.ListBibleEntriesAsync(entry.SeriesId);
        if (!references.Any(reference => reference.Id == entry.Id) || !supporting()) return;
        ShowDesk();
        focusMode = false;
        toolsVisible = true;
        // Below 1180 pixels of window width the chapters pane is hidden to leave room for the
        // tools pane.
        if (Bounds.Width < 1180) chaptersVisible = false;
        ApplyPanes();
        // The handler is detached so switching to the chat tab here does not run
        // SelectionTabChanged.
        ToolsTabs.SelectionChanged -= SelectionTabChanged;
        ToolsTabs.SelectedItem = ChatTab;
        ToolsTabs.SelectionChanged += SelectionTabChanged;
        // Navigation is captured again after this method's own pane changes, so the next check
        // only reacts to changes made during AttachScopeAsync.
        supporting = CaptureSupportingNavigation();
        // The chat is scoped to the entry's whole series, with no chapter attached.
        await SelectionChat.AttachScopeAsync(library, new LocalAgentScope(library.Info.Id, entry.SeriesId, "series"), null, true, true);
        if (!supporting()) return;
        SelectionChat.PrepareReferenceContext(entry);
        SelectionChat.PrepareQuestion(L10n.T("Discuss this reference."));
    }

    private void InitialiseLanguage()
    {
        var dispatcher = Dispatcher;
        var closed = false;
        // Runs LanguageChanged inline when already on the window's dispatcher thread and posts it
        // otherwise; the closed flag stops both paths once the window has closed.
        void Refresh()
        {
            if (!closed && dispatcher.CheckAccess()) LanguageChanged();
            else if (!closed) _ = dispatcher.InvokeAsync(LanguageChanged);
        }
        L10n.Current.Changed += Refresh;
        // L10n.Current outlives this window, so the handler is removed on close to stop further
        // refreshes.
        Closed += (_, _) => { closed = true; L10n.Current.Changed -= Refresh; };
    }

    private void LanguageChanged()
    {
        Introduction.RefreshLanguage();
        Introduction.SetAppearance(appearance.Current);
        Settings.RefreshLanguage(appearance.Current);
        RefreshEditorChoices();
        ClearReferenceHover();
        Bookshelf.RefreshLanguage();
        BookTools.RefreshLanguage();
        SeriesWorkspace.RefreshLanguage();
        RefreshSelectionLabels();
        WelcomeActions.Tag = null;
        // ItemsControl does not refresh binding-backed display text when its culture changes.
        var chapter = ChapterPicker.SelectedItem;
        updating = true;
        ChapterPicker.ItemsSource = null;
        ChapterPicker.ItemsSource = desk.Chapters;
        ChapterPicker.SelectedItem = chapter;
        updating = false;
        var revision = RevisionPicker.SelectedItem;
        RevisionPicker.ItemsSource = null;
        RevisionPicker.ItemsSource = desk.Revisions;
        RevisionPicker.SelectedItem = revision;
        // While settings are visible the return button keeps the settings-specific label instead
        // of "Back to writing".
        ReturnToDeskButton.Content = Settings.IsVisible ? SettingsReturnLabel : L10n.T("Back to writing");
        FocusButton.Content = L10n.T(focusMode ? "Leave focus" : "Focus");
        desk.Notify();
        UpdateControls();
        UpdateHeaderIdentity();
        RefreshUpdateBanner();
        PaintCloudFooter();
    }

    private void InitialisePaneSizing()
    {
        // Saved widths seed the fields that ResizePanes later clamps; without a saved workspace
        // the existing field values stay.
        if (workspacePreferences.Current is { } saved)
        {
            chaptersWidth = saved.ChaptersWidth;
            toolsWidth = saved.ToolsWidth;
        }
        DeskGrid.ColumnDefinitions[0].PropertyChanged += (_, e) =>
        {
            // Ignores width changes made by ResizePanes itself and changes while the pane is
            // hidden, where the column is forced to zero, so a saved width is never overwritten by
            // those.
            if (applyingPaneSizes || e.Property != ColumnDefinition.WidthProperty || !LibraryPane.IsVisible) return;
            chaptersWidth = DeskGrid.ColumnDefinitions[0].Width.Value;
            ScheduleWorkspaceSave();
        };
        DeskGrid.ColumnDefinitions[4].PropertyChanged += (_, e) =>
        {
            if (applyingPaneSizes || e.Property != ColumnDefinition.WidthProperty || !GuidancePane.IsVisible) return;
            toolsWidth = DeskGrid.ColumnDefinitions[4].Width.Value;
            ScheduleWorkspaceSave();
        };
    }

    private void ResizePanes()
    {
        var library = LibraryPane.IsVisible;
        var tools = GuidancePane.IsVisible;
        ChaptersSplitter.IsVisible = library;
        ToolsSplitter.IsVisible = tools;
        var leftWidth = library ? chaptersWidth : 0;
        var rightWidth = tools ? toolsWidth : 0;
        // Reserves 480 pixels for the manuscript and 6 per visible splitter, using Width when
        // Bounds has not been measured yet; for example a 1400 wide window with both panes leaves
        // 908.
        var available = Math.Max(0, (Bounds.Width > 0 ? Bounds.Width : Width) - 480 - (library ? 6 : 0) - (tools ? 6 : 0));
        // The left pane yields first: with 908 available, chaptersWidth 300 and toolsWidth 700,
        // left becomes min(300, 208) = 208 (raised to MinChaptersWidth if larger), then right
        // stays min(700, 700) = 700.
        if (library) leftWidth = Math.Max(WorkspacePreferences.MinChaptersWidth, Math.Min(leftWidth, available - rightWidth));
        if (tools) rightWidth = Math.Max(WorkspacePreferences.MinToolsWidth, Math.Min(rightWidth, available - leftWidth));
        // The flag makes the column PropertyChanged handlers skip these writes so they are not
        // saved as user drags.
        applyingPaneSizes = true;
        try
        {
            SetPane(0, leftWidth, library, WorkspacePreferences.MinChaptersWidth, WorkspacePreferences.MaxChaptersWidth);
            // Columns 1 and 3 hold the splitters and collapse to zero with their pane.
            DeskGrid.ColumnDefinitions[1].Width = new GridLength(library ? 6 : 0);
            DeskGrid.ColumnDefinitions[3].Width = new GridLength(tools ? 6 : 0);
            SetPane(4, rightWidth, tools, WorkspacePreferences.MinToolsWidth, WorkspacePreferences.MaxToolsWidth);
        }
        finally { applyingPaneSizes = false; }
    }

    private void SetPane(int index, double width, bool visible, double minimum, double maximum)
    {
        var column = DeskGrid.ColumnDefinitions[index];
        // A hidden pane gets minimum and maximum of zero, so the column collapses whatever width
        // it was given.
        column.MinWidth = visible ? minimum : 0;
        column.MaxWidth = visible ? maximum : 0;
        column.Width = new GridLength(width);
    }

    private void BookMenu_Click(object? sender, RoutedEventArgs e) => ShowBookMenu();

    /// <summary>
    /// The flyout is rebuilt on each call so the Focus label matches the current mode; target, when
    /// given, is shown as a heading and passed to every action button.
    /// </summary>
    private void ShowBookMenu(LocalBook? target = null)
    {
        var list = new StackPanel { Spacing = 2, MinWidth = 230 };
        if (target is not null) list.Children.Add(new TextBlock { Text = target.Title, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10), MaxWidth = 300 });
        void Add(string label, DeskAction action) => list.Children.Add(ActionButton(label, action, target));
        Add("Review", DeskAction.Review);
        Add("Pulse", DeskAction.Pulse);
        Add("Timeline", DeskAction.Timeline);
        Add("Export", DeskAction.Export);
        Add("Check spelling…", DeskAction.CheckSpelling);
        list.Children.Add(new Separator { Margin = new Thickness(0, 6) });
        Add(focusMode ? "Leave focus" : "Focus", DeskAction.Focus);
        Add("Markdown source", DeskAction.SourceMode);
        Add("Find an action", DeskAction.Commands);
        Add("Settings", DeskAction.Settings);
        BookToolsButton.Flyout = new Flyout { Content = list, Placement = PlacementMode.Bottom };
        BookToolsButton.Flyout.ShowAt(BookToolsButton);
    }

    private async Task ShowWritingChatAsync()
    {
        if (!await CanLeaveBookToolsAsync()) return;
        ShowDesk();
        ToolsTabs.SelectedItem = ChatTab;
        focusMode = false;
        toolsVisible = true;
        // Same narrow-window rule as in DiscussReferenceAsync: under 1180 pixels the chapters pane
        // gives way.
        if (Bounds.Width < 1180) chaptersVisible = false;
        ApplyPanes();
        SelectionChat.FocusComposer();
        // A chat with no scope is attached to the chapter currently open; a chat that already has
        // a scope instead restores its retry conversation if one exists.
        if (SelectionChat.Scope is null && desk.Library is { } library && SelectionChat.CaptureCurrentChapter?.Invoke() is { } current)
            await SelectionChat.AttachScopeAsync(library, LocalAgentScope.From(current), current, true, true);
        else if (SelectionChat.ConversationId is { } conversation)
            await SelectionChat.RestoreRetryConversationAsync(conversation);
        ReadCurrentResults();
    }

    private async Task RefreshIndexContextAsync()
    {
        if (closing || desk.Library is not { } library || desk.Book is not { } book) return;
        // The index is not opened when the current book's series is missing from desk.Series.
        var series = desk.Series.FirstOrDefault(s => s.Id == book.SeriesId);
        if (series is null) return;
        // Passes a snapshot array of the chapters, so later changes to desk.Chapters do not alter
        // what the index received.
        await bookIndex.OpenAsync(library, series, book, desk.Chapters.ToArray(), desk.Session?.Current?.Id);
    }

    private async Task OpenArchiveAsync(bool revisions)
    {
        if (!await CanLeaveBookToolsAsync()) return;
        // Revisions need pending edits flushed first and abort if the flush fails; the bench only
        // reloads saved passages.
        if (revisions) { if (!await desk.FlushAsync()) return; }
        else await desk.RefreshSavedPassagesAsync();
        // Tab index 1 holds revisions and index 0 the bench.
        var item = (TabItem)ToolsTabs.Items[revisions ? 1 : 0]!;
        if (item.Content is not Control body) return;
        // A control can have only one parent, so the tab's content is detached, shown in the
        // report window, and put back when that window closes.
        item.Content = null;
        // Once detached, the body no longer inherits the tab's data context, so the desk is set
        // directly.
        body.DataContext = desk;
        ShowReportSurface(body, L10n.T(revisions ? "Revisions" : "Bench"));
        reportWindow!.Closed += (_, _) => item.Content = body;
    }
    #region Safe References

    private void InitialiseReferences(EditorPreferences preferences)
    {
        editorPreferences = preferences;
        referenceHighlighter = new ReferenceHighlighter(Editor);
        Editor.TextArea.TextView.LineTransformers.Add(referenceHighlighter);
        Editor.TextArea.TextView.LineTransformers.Add(codeFences);
        Editor.TextArea.TextView.BackgroundRenderers.Add(codeFences);
        ManuscriptCaret.Attach(Editor);
        Editor.TextArea.TextView.ElementGenerators.Add(sceneBreaks);
        Editor.TextArea.TextView.ElementGenerators.Add(paragraphLayout);
        Editor.TextArea.TextView.ElementGenerators.Add(codeFences.Markers);
        ReferencePopup.PlacementTarget = Editor;
        Settings.EditorOptionsRequested += SetEditorOptions;
        Introduction.EditorOptionsRequested += SetEditorOptions;
        desk.ReferencesChanged += RefreshReferenceDecorations;
        Editor.TextChanged += (_, _) => ClearReferenceHover();
        // Pressing is seen on the tunnel pass, before the editor handles it; release uses
        // handledEventsToo so it still arrives after the editor marks it handled.
        Editor.AddHandler(InputElement.PointerPressedEvent, ReferencePointerPressed, RoutingStrategies.Tunnel);
        Editor.AddHandler(InputElement.PointerReleasedEvent, ReferencePointerReleased, RoutingStrategies.Bubble, true);
        // Moving more than 4 pixels (squared distance 16) after pressing cancels the pending
        // reference click, so drag-selecting text does not open a reference.
        Editor.PointerMoved += (_, e) => { if (pendingReferenceClick is { } pending && DistanceSquared(pending.Position, e.GetPosition(Editor)) > 16) pendingReferenceClick = null; };
        Editor.TextArea.TextView.ScrollOffsetChanged += (_, _) => ClearReferenceHover();
        // Escape closes the reference popup first and is marked handled so it goes no further.
        AddHandler(KeyDownEvent, (_, e) => { if (e.Key == Key.Escape && ReferencePopup.IsOpen) { ReferencePopup.IsOpen = false; e.Handled = true; } }, RoutingStrategies.Tunnel);
        ActualThemeVariantChanged += (_, _) => Editor.TextArea.TextView.Redraw();
        Closed += (_, _) => { ReferencePopup.IsOpen = false; desk.ReferencesChanged -= RefreshReferenceDecorations; };
        RefreshEditorChoices();
        RefreshReferenceDecorations();
    }

    private void SetEditorOptions(EditorOptions options)
    {
        // The old options are kept so the comparisons below act only on fields that changed.
        var previous = editorPreferences.Current;
        returnBreaks.Reset();
        // A failed save shows a notice but the method carries on, comparing against whatever
        // Current holds after the attempt.
        try { editorPreferences.Set(options); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { desk.SetNotice(L10n.M("Editor preferences could not be saved: {0}", L10n.Error(exception))); }
        RefreshEditorChoices();
        RefreshReferenceDecorations();
        if (previous.LiveSpelling != editorPreferences.Current.LiveSpelling ||
            previous.SpellingLanguage != editorPreferences.Current.SpellingLanguage)
            RefreshSpellingOptions(previous.LiveSpelling);
        // Any change to sound or volume re-allows typing sounds, but only a change of sound plays
        // a preview.
        if (previous.TypingSound != editorPreferences.Current.TypingSound ||
            previous.TypingVolume != editorPreferences.Current.TypingVolume) typing.AllowAgain();
        if (previous.TypingSound != editorPreferences.Current.TypingSound)
            typing.Preview(editorPreferences.Current);
        // Only fields that affect layout trigger retypesetting and a new roll fit.
        if (previous.ParagraphMode != editorPreferences.Current.ParagraphMode
            || previous.LineHeight != editorPreferences.Current.LineHeight
            || previous.ParagraphSpacingEm != editorPreferences.Current.ParagraphSpacingEm
            || previous.FirstLineIndentEm != editorPreferences.Current.FirstLineIndentEm
            || previous.FontSize != editorPreferences.Current.FontSize
            || previous.FontFamily != editorPreferences.Current.FontFamily
            || previous.ColumnWidth != editorPreferences.Current.ColumnWidth)
        { ApplyTypography(); ScheduleRollFit(); }
    }

    private void ApplyTypography()
    {
        // Guards calls made before InitialiseReferences has assigned editorPreferences or before
        // the editor exists.
        if (editorPreferences is null || Editor is null) return;
        sceneBreaks.Enabled = !manuscriptSource;
        codeFences.Enabled = !manuscriptSource;
        // Source mode uses the source face, line numbers and a fixed 1.4 line height, and
        // configures paragraph layout from fixed options instead of the user's, so the user's
        // layout settings do not apply while viewing raw Markdown.
        if (manuscriptSource)
        {
            Editor.FontFamily = EditorTypography.SourceFace;
            Editor.FontSize = editorPreferences.Current.FontSize;
            Editor.Options.LineHeightFactor = 1.4;
            Editor.ShowLineNumbers = true;
            paragraphLayout.Configure(new EditorOptions(false, true, true, true, true, false,
                "en-GB", false, "off", 60, "novel", EditorTypography.DefaultLineHeight, 0, 0, EditorTypography.DefaultFontSize, "Georgia", EditorTypography.DefaultColumnWidth));
            if (ManuscriptColumn is not null) ManuscriptColumn.MaxWidth = double.PositiveInfinity;
        }
        else
        {
            Editor.ShowLineNumbers = false;
            PaintEditor(Editor, editorPreferences.Current);
            paragraphLayout.Configure(editorPreferences.Current);
            // A column width of zero or less means no width limit.
            if (ManuscriptColumn is not null) ManuscriptColumn.MaxWidth = editorPreferences.Current.ColumnWidth <= 0 ? double.PositiveInfinity : editorPreferences.Current.ColumnWidth;
        }
        Editor.TextArea.TextView.Redraw();
        // Linked scenes are separate editors continuously joined by a Grid, so they must share one column.
        if (ManuscriptStack is not null) foreach (var editor in ManuscriptStack.GetVisualDescendants().OfType<TextEditor>())
            if (!ReferenceEquals(editor, Editor))
            {
                PaintEditor(editor, editorPreferences.Current);
                foreach (var generator in editor.TextArea.TextView.ElementGenerators.OfType<ParagraphLayout>())
                    generator.Configure(editorPreferences.Current);
                editor.TextArea.TextView.Redraw();
            }
    }

    private static void PaintEditor(TextEditor editor, EditorOptions options)
    {
        editor.FontFamily = EditorTypography.Face(options.FontFamily);
        editor.FontSize = options.FontSize;
        editor.Options.LineHeightFactor = options.LineHeight;
        editor.ShowLineNumbers = false;
    }

    private void ToggleSourceMode()
    {
        if (Editor.Document is null) return;
        var selectionStart = Editor.SelectionStart;
        var selectionLength = Editor.SelectionLength;
        var scroll = Editor.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault()?.Offset.Y
            ?? Editor.VerticalOffset;
        manuscriptSource = !manuscriptSource;
        ApplyTypography();
        UpdateControls();
        // The selection is clamped to the document length; for example start 500 and length 50 in
        // a 520 character document becomes 500 and 20.
        var offset = Math.Clamp(selectionStart, 0, Editor.Document.TextLength);
        Editor.Select(offset, Math.Clamp(selectionLength, 0, Editor.Document.TextLength - offset));
        // Scrolling is restored after layout at Loaded priority so the extent reflects the new
        // font, clamped between zero and extent minus viewport.
        Dispatcher.UIThread.Post(() =>
        {
            UpdateLayout();
            if (Editor.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault() is { } viewer)
                viewer.Offset = new Vector(0, Math.Min(Math.Max(0, scroll), Math.Max(0, viewer.Extent.Height - viewer.Viewport.Height)));
        }, DispatcherPriority.Loaded);
        FocusManuscript();
    }

    private void RefreshEditorChoices()
    {
        Settings.SetEditorOptions(editorPreferences.Current);
        Introduction.SetEditorOptions(editorPreferences.Current);
        RefreshFormattingBar();
    }

    private void RefreshReferenceDecorations()
    {
        // Hover is cleared first because the lookup it relies on is about to be replaced.
        ClearReferenceHover();
        // Both the highlighter and the lookup are rebuilt from the current entries, so
        // highlighting and click lookup use the same set.
        referenceHighlighter.Mentions = new ReferenceMentions(desk.BibleEntries, editorPreferences.Current);
        referenceLookup = new ReferenceLookup(desk.BibleEntries);
        Editor.TextArea.TextView.Redraw();
    }
    #endregion
}
