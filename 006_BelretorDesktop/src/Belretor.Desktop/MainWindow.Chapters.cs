/*
 * Connects the bookshelf, book tools, suggestion review and Return-key chapter breaks to the
 * shared desk state. Before opening a book, a source or a review, the code passes through guard
 * calls (CanLeaveBookToolsAsync, CloseReportAsync, FlushAsync), and any of them can cancel the
 * step. Editor key and text handlers are registered as tunnel handlers so they see input before
 * the editor does. returnBreaks decides whether a Return press becomes a divider or a chapter
 * split. While a split is being awaited, typed text is collected in typingDuringBreak and inserted
 * once the split finishes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Returns at once without a library. Covers are read only for books that have a CoverAsset. IO
    /// or access failures just leave that book without a cover, while other exceptions propagate to
    /// the caller.
    /// </summary>
    private async Task RefreshBookshelfAsync()
    {
        // The library is read once, so every cover read across the awaits below uses the same
        // instance.
        var library = desk.Library;
        if (library is null) return;
        await desk.RefreshBooksAsync();
        var covers = new Dictionary<Guid, byte[]>();
        foreach (var book in desk.Books.Where(b => b.CoverAsset is not null))
            try
            {
                var cover = await library.ReadBookCoverAsync(book.Id);
                if (cover is not null) covers[book.Id] = cover;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }

        Bookshelf.ShowLibrary(
            desk.LibraryTitle,
            desk.Series.ToArray(),
            desk.Books.ToArray(),
            covers);
    }
    
    private void ShowBookshelf()
    {
        reportNavigation += 1;
        seriesNavigation += 1;
        SeriesWorkspace.IsVisible = false;
        SeriesWorkspace.HideChat();
        MountWritingChat();
        // Without a library the bookshelf has nothing to show, so the desk view takes over and the
        // layout below is skipped.
        if (!desk.HasLibrary) { ShowDesk(); return; }
        BookTools.IsVisible = Continuity.IsVisible = Pulse.IsVisible = false;
        Grid grid = DeskGrid; Border footer = DeskFooter; Grid actions = DeskActions;
        Settings.IsVisible = Introduction.IsVisible = actions.IsVisible = grid.IsVisible = footer.IsVisible = false;
        Bookshelf.IsVisible = Brand.IsVisible = true;
        BookshelfButton.IsVisible = SettingsButton.IsVisible = false;
        BookshelfButton.Classes.Set("active", true);
        ReturnToDeskButton.Content = L10n.T("Back to writing");
        // "Back to writing" is offered only when a book is open to return to.
        ReturnToDeskButton.IsVisible = desk.HasBook;
        UpdateHeaderIdentity(); UpdateControls();
        ScheduleWorkspaceSave();
        // The refresh is posted at Loaded priority, so it runs after the visibility changes above
        // are processed; the returned task is discarded.
        Dispatcher.UIThread.Post(() =>
            _ = RunAsync(RefreshBookshelfAsync),
            DispatcherPriority.Loaded);
    }

    /// <summary>
    /// If pending edits fail to flush, or the dialog is cancelled (null title), no series is
    /// created.
    /// </summary>
    private Task NewSeriesAsync() => RunAsync(async () =>
    {
        if (desk.Library is null || !await desk.FlushAsync()) return;
        var title = await DeskDialogs.AskAsync(this, L10n.T("New series"), L10n.T("Series title"));
        if (title is null) return;
        await desk.Library.CreateSeriesAsync(title);
        await RefreshBookshelfAsync(); ShowBookshelf();
    });

    /// <summary>
    /// Choosing the book that is already open just returns to the desk without reselecting it.
    /// Otherwise, after the book is selected, its first chapter is opened if it has one.
    /// </summary>
    private Task OpenShelfBookAsync(LocalBook book) => RunAsync(async () =>
    {
        if (!await CanLeaveBookToolsAsync()) return;
        if (desk.Book?.Id == book.Id) { ShowDesk(); return; }
        if (!await bookIndex.CanLeaveAsync() || !await CloseReportAsync()) return;
        if (!await desk.SelectBookAsync(book)) return;
        var first = desk.Chapters.FirstOrDefault();
        if (first is not null) await desk.SelectChapterAsync(first);
        ShowDesk();
    });

    /// <summary>
    /// With remove set, bytes stay null and SetBookCoverAsync receives null; otherwise a picked
    /// file supplies the new cover.
    /// </summary>
    private Task ChangeShelfCoverAsync(LocalBook book, bool remove) => RunAsync(async () =>
    {
        var library = desk.Library;
        if (library is null || !await desk.FlushAsync()) return;
        byte[]? bytes = null;
        if (!remove)
        {
            var picked = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = L10n.T("Choose a shelf cover"),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new Avalonia.Platform.Storage.FilePickerFileType(L10n.T("Cover images"))
                    { Patterns = ["*.png", "*.jpg", "*.jpeg"], MimeTypes = ["image/png", "image/jpeg"] }
                ]
            });
            // Cancelling the picker leaves the cover unchanged.
            if (picked.Count == 0) return;
            await using var stream = await picked[0].OpenReadAsync();
            await using var buffer = new MemoryStream();
            var chunk = new byte[81_920];
            int read;
            // The file is read in 81,920-byte chunks, and the size is checked before each append.
            // Once the buffer plus the next chunk would pass 15 MB (15,728,640 bytes), it throws,
            // so memory never grows past that limit.
            while ((read = await stream.ReadAsync(chunk)) > 0)
            {
                if (buffer.Length + read > 15L * 1024 * 1024)
                    throw new InvalidDataException(L10n.T("Choose a PNG or JPEG cover smaller than 15 MB."));
                buffer.Write(chunk, 0, read);
            }
            bytes = buffer.ToArray();
            using var image = new MemoryStream(bytes);
            // Decoding to a 400-pixel width only validates the image; the stored bytes are the
            // original file, not the decoded bitmap.
            using var decoded = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(image, 400);
            if (decoded.PixelSize.Width == 0 || decoded.PixelSize.Height == 0)
                throw new InvalidDataException(L10n.T("This image could not be opened. Choose another PNG or JPEG."));
        }
        await library.SetBookCoverAsync(book.Id, bytes);
        await RefreshBookshelfAsync();
    });

    /// <summary>
    /// If this queue is already the content of the visible report window, that window is just
    /// brought forward.
    /// </summary>
    private async Task ShowProposalReviewAsync(Views.ProposalQueueView queue)
    {
        if (reportWindow is { IsVisible: true, Body: ScrollViewer reportScroll } && ReferenceEquals(reportScroll.Content, queue))
        {
            reportWindow.Activate();
            return;
        }
        if (!await CloseReportAsync()) return;
        // A control can have only one parent, so the queue is taken out of its previous
        // ContentControl host and put back when the report window closes.
        var priorHost = queue.Parent as ContentControl;
        if (priorHost is not null) priorHost.Content = null;
        var scroll = new ScrollViewer { Content = queue, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        ShowReportSurface(scroll, L10n.T("Review suggestions"), null, null);
        // ShowReportSurface is relied on to have set reportWindow here.
        reportWindow!.Closed += (_, _) =>
        {
            scroll.Content = null;
            if (priorHost is not null) priorHost.Content = queue;
        };
    }
    
    private void InitialiseBookTools()
    {
        InitialiseBookAnalysis();
        InitialiseContinuitySearch();
        // The proposal queue is mounted in its normal host here; ShowProposalReviewAsync borrows
        // it and returns it to this host.
        proposalQueueHost.Content = proposalQueue;
        Bookshelf.BookToolsRequested += book =>
        {
            ShowDesk();
            ShowBookMenu(book);
        };
        Bookshelf.BookContinuityRequested += async (book, area) => await OpenSeriesWorkspaceAsync(book.SeriesId, area);
        BookTools.NavigationRequested = OpenBookAreaAsync;
        SelectionChat.ResultsAvailable += () =>
        {
            if (desk.Library is { } library && SelectionChat.Scope?.BookId is { } source)
                MarkReportResult(library, source);
        };
        SelectionChat.CloseRequested += () =>
        {
            toolsVisible = false;
            ApplyPanes();
        };
        SelectionChat.PrepareScope = async () =>
        {
            // Scope preparation is refused while the desk is busy or in conflict; otherwise its
            // result is whether the flush succeeded.
            if (desk.Busy || desk.HasConflict || !await CanLeaveBookToolsAsync()) return false;
            var saved = false;
            await RunAsync(async () => saved = await desk.FlushAsync());
            return saved;
        };
        SelectionChat.PrepareProposalSource = PrepareProposalSourceAsync;
        SelectionChat.ProposalReviewRequested += async queue => await ShowProposalReviewAsync(queue);
        proposalQueue.PrepareSource = PrepareProposalSourceAsync;
        proposalQueue.OwnsLibrary = source => ReferenceEquals(source, desk.Library);
        // With no PrepareAccept on SelectionChat, acceptance proceeds by default (true).
        proposalQueue.PrepareAccept = source => SelectionChat.PrepareAccept?.Invoke(source) ?? Task.FromResult(true);
        proposalQueue.Saved += async () => { await desk.RefreshReferencesAsync(); await ReloadContinuityAsync(); };
        proposalQueue.ReferenceRequested += async (id, kind) =>
        {
            // Guid.Empty means the queue has no series. Kind "timeline-event" maps to "timeline",
            // "character" to "characters", and every other kind to "lore".
            if (proposalQueue.SeriesId != Guid.Empty)
                await OpenContinuityAsync(proposalQueue.SeriesId, kind == "timeline-event" ? "timeline" : kind == "character" ? "characters" : "lore", id);
        };
        proposalQueue.SourceRequested += async (book, chapter) => await OpenContinuitySourceAsync(book, chapter, null, false);
        SelectionChat.ReferenceRequested += async (series, id, kind) =>
        {
            if (!await CloseReportAsync()) return;
            await OpenContinuityAsync(series, kind == "timeline-event" ? "timeline" : kind == "character" ? "characters" : "lore", id);
        };
        SelectionChat.SourceRequested += async (book, chapter) => { if (await CloseReportAsync()) await OpenContinuitySourceAsync(book, chapter, null, false); };
        Continuity.PrepareProposalSource = PrepareProposalSourceAsync;
        // While the window is closing, no library counts as owned.
        Continuity.OwnsLibrary = source => !closing && ReferenceEquals(source, desk.Library);
        SelectionChat.ScopeRequested += async kind => await AttachRequestedScopeAsync(kind);
    }

    private async Task OpenContinuitySourceAsync(Guid bookId, Guid? chapterId, int? offset = null,
        bool toolPrepared = false, Func<bool>? owns = null)
    {
        // Nothing happens without a library or while the desk is busy.
        if (desk.Library is not { } library || desk.Busy) return;
        if (owns is null && !await CloseReportAsync()) return; // an owned source closes its report once it arrived
        if (!toolPrepared && !await PrepareProposalSourceAsync()) return;
        // A book that has since left the library produces a notice instead of navigation.
        if (desk.Books.FirstOrDefault(b => b.Id == bookId) is not { } book)
        {
            desk.SetNotice(L10n.M("That book is no longer in this library."));
            return;
        }
        var chapters = await library.ListChaptersAsync(bookId);
        // A null chapterId falls back to the first chapter; an unknown id yields null.
        var chapter = chapterId is null ? chapters.FirstOrDefault() : chapters.FirstOrDefault(c => c.Id == chapterId);
        // The predicate lets the selection abort if the library changes meanwhile or the owner
        // reports false. A null owns counts as owned, since null != false is true.
        if (!await desk.SelectExactSourceAsync(book, chapter,
                () => ReferenceEquals(library, desk.Library) && owns?.Invoke() != false)) return;
        ShowDesk();
        // The caret moves only when the opened chapter is the requested one. With a null chapterId
        // the ids never match, so the caret stays put. The offset is clamped into the document: an
        // offset of 500 in a 300-character chapter lands at 300.
        if (offset is { } at && desk.Session?.Current?.Id == chapterId)
        {
            Editor.CaretOffset = Math.Clamp(at, 0, Editor.Document.TextLength);
            RevealCaret();
        }
        FocusManuscript();
    }

    /// <summary>
    /// Same gate as SelectionChat's PrepareScope, but without the leave checks.
    /// </summary>
    private async Task<bool> PrepareProposalSourceAsync()
    {
        if (desk.Busy || desk.HasConflict) return false;
        var saved = false;
        await RunAsync(async () => saved = await desk.FlushAsync());
        return saved;
    }

    /// <summary>
    /// The checks short-circuit in order, so the report is closed only if the index and the series
    /// workspace both allow leaving.
    /// </summary>
    private async Task<bool> CanLeaveBookToolsAsync() =>
        await bookIndex.CanLeaveAsync()
        && await CanLeaveSeriesWorkspaceAsync()
        && await CloseReportAsync();

    private async Task OpenBookToolsAsync(Guid seriesId, LocalBook? book, string area = "book",
        bool guard = true, Control? surface = null)
    {
        // A different book is opened through the shelf path, with all of its guards, before the
        // area is shown.
        if (book is not null && desk.Book?.Id != book.Id) await OpenShelfBookAsync(book);
        if (area != "book") await OpenBookAreaAsync(area);
        else { ShowDesk(); ShowBookMenu(null); }
    }

    private void ShowBookTools()
    {
        ShowDesk();
        ShowBookMenu(null);
    }

    private void MountWritingChat() =>
        RemountWritingChat();

    private void DetachToolsSurface()
    {
        BookTools.ShowSurface(null);
        BookTools.IsVisible = false;
    }

    private void MountToolsSurface(Control control)
    {
    }

    private void InitialiseBreaks()
    {
        // Tunnel routing lets these handlers see keys and text before the editor inserts anything.
        Editor.TextArea.AddHandler(KeyDownEvent, BreakKeyDown, RoutingStrategies.Tunnel);
        Editor.TextArea.AddHandler(KeyUpEvent, BreakKeyUp, RoutingStrategies.Tunnel);
        // During a chapter split, typed text is buffered rather than inserted into a document that
        // is being replaced.
        Editor.TextArea.AddHandler(TextInputEvent, (_, e) =>
        {
            if (typingDuringBreak is null) return;
            typingDuringBreak.Append(e.Text);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        // Any key other than Return, or any pointer press in the editor, resets the Return-press
        // tracking.
        AddHandler(KeyDownEvent, (_, e) => { if (e.Key != Key.Return) returnBreaks.Reset(); }, RoutingStrategies.Tunnel);
        Editor.AddHandler(PointerPressedEvent, (_, _) => returnBreaks.Reset(), RoutingStrategies.Tunnel);
        Editor.TextArea.LostFocus += (_, _) => returnBreaks.LoseFocus();
        Editor.TextChanged += (_, _) => returnBreaks.DocumentOrCaretChanged();
        Editor.TextArea.Caret.PositionChanged += (_, _) => returnBreaks.DocumentOrCaretChanged();
        Editor.TextArea.SelectionChanged += (_, _) => returnBreaks.DocumentOrCaretChanged();
        desk.DraftReplaced += returnBreaks.Reset;
    }

    private async void BreakKeyDown(object? sender, KeyEventArgs e)
    {
        // Return and Shift+Return typed during a split are buffered as newlines in the split's own
        // line-ending style.
        if (typingDuringBreak is not null && e.Key == Key.Return && e.KeyModifiers is KeyModifiers.None or KeyModifiers.Shift)
        {
            typingDuringBreak.Append(breakNewline);
            e.Handled = true;
            return;
        }
        if (typingDuringBreak is not null && e.Key == Key.Back && e.KeyModifiers == KeyModifiers.None)
        {
            var clusters = System.Globalization.StringInfo.ParseCombiningCharacters(typingDuringBreak.ToString());
            if (clusters.Length > 0) typingDuringBreak.Length = clusters[^1];
            e.Handled = true;
            return;
        }
        // In every other situation the tracker is reset and the key goes to the editor unhandled.
        if (e.Key != Key.Return || e.KeyModifiers != KeyModifiers.None || !desk.HasChapter ||
            desk.Busy || desk.HasConflict || Editor.IsReadOnly || !DeskGrid.IsVisible)
        {
            returnBreaks.Reset();
            return;
        }
        // With break shortcuts off, Return still gets block-paragraph handling.
        if (!editorPreferences.Current.BreakShortcuts)
        {
            returnBreaks.Reset();
            InsertBlockParagraph(e);
            return;
        }
        // A null edit means this press is not a break, so the press is handled as an ordinary
        // paragraph.
        var edit = returnBreaks.Press(Editor.Text, Editor.CaretOffset, !Editor.TextArea.Selection.IsEmpty);
        if (edit is null)
        {
            InsertBlockParagraph(e);
            return;
        }

        e.Handled = true;
        // A divider that does not split the chapter is written in place as one document update,
        // and the caret goes just past it.
        if (!edit.IsChapter)
        {
            using (Editor.Document.RunUpdate())
                Editor.Document.Replace(edit.Offset, edit.Length, edit.Divider);
            Editor.CaretOffset = edit.Offset + edit.Divider.Length;
            RevealCaret();
            return;
        }

        // From here until the finally block, typed input goes into the buffer.
        typingDuringBreak = new();
        // The buffered newline is "\r\n" when the divider starts with it; otherwise it is the
        // divider's first character.
        breakNewline = edit.Divider.StartsWith("\r\n", StringComparison.Ordinal) ? "\r\n" : edit.Divider[..1];
        try
        {
            await RunAsync(async () =>
            {
                if (!await desk.SplitChapterAsync(edit.Offset, edit.Divider)) return;
                Editor.CaretOffset = 0; Editor.ScrollToHome(); QueueRoll();
            });
        }
        finally
        {
            // The finally block always ends buffering, even when the split fails or throws.
            // Buffered text is inserted at the caret, which is 0 in the new chapter after a
            // successful split.
            var pending = typingDuringBreak.ToString();
            typingDuringBreak = null;
            if (pending.Length > 0)
            {
                var current = Editor.CaretOffset;
                Editor.Document.Insert(current, pending);
                Editor.CaretOffset = current + pending.Length;
            }
        }
        FocusManuscript();
    }

    private void BreakKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        // Releasing Return reports the current text, caret and selection state so returnBreaks can
        // finish tracking the press.
        returnBreaks.Release(Editor.Text, Editor.CaretOffset, !Editor.TextArea.Selection.IsEmpty);
    }

    /// <summary>
    /// Acts only in block paragraph modes. In other modes the event stays unhandled and the editor
    /// inserts its normal line break.
    /// </summary>
    private void InsertBlockParagraph(KeyEventArgs e)
    {
        if (!Belretor.Desktop.Editing.ParagraphModes.IsBlock(editorPreferences.Current.ParagraphMode)) return;
        var divider = Belretor.Desktop.Editing.EditorTypography.ParagraphBreak(Editor.Text ?? "");
        var offset = Editor.SelectionStart;
        var length = Editor.SelectionLength;
        using (Editor.Document.RunUpdate())
        {
            // A selection is replaced by the paragraph break; otherwise the break is inserted at
            // the caret.
            if (length > 0) Editor.Document.Replace(offset, length, divider);
            else Editor.Document.Insert(offset, divider);
        }
        Editor.CaretOffset = offset + divider.Length;
        e.Handled = true;
        RevealCaret();
    }
}
