using System.ComponentModel;
using System.IO.Pipes;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Library;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Views;
using Microsoft.Win32;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting.Xshd;

namespace Belretor.Desktop;

public partial class MainWindow : Window
{
    void ClearReferenceHover()
    {
        pendingReferenceClick = null;
        ReferencePopup.IsOpen = false;
        ToolTip.SetIsOpen(Editor, false);
        ToolTip.SetTip(Editor, null);
    }

    /// <summary>
    /// Returns an empty list outside 0..TextLength. The lookup scans only the line's text, with a
    /// line-relative offset.
    /// </summary>
    IReadOnlyList<ReferenceMention> ReferencesAt(int offset)
    {
        if (!desk.HasChapter || !DeskGrid.IsVisible || offset < 0 || offset > Editor.Document.TextLength)
            return [];
        var line = Editor.Document.GetLineByOffset(offset);
        return referenceLookup.FindAtOffset(Editor.Document.GetText(line.Offset, line.Length),
            offset - line.Offset);
    }

    static double DistanceSquared(Avalonia.Point a, Avalonia.Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    void ReferencePointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        ReferencePopup.IsOpen = false; pendingReferenceClick = null;
        // Only a plain single left press arms a click. Anything else leaves the pending click
        // cleared.
        if (e.ClickCount != 1 || e.KeyModifiers != Avalonia.Input.KeyModifiers.None) return;
        if (!e.GetCurrentPoint(Editor).Properties.IsLeftButtonPressed) return;
        if (desk.Library is not { } library) return;
        if (desk.Session?.Current is not { } chapter || !DeskGrid.IsVisible) return;
        pendingReferenceClick = new(library, chapter.Id, e.GetPosition(Editor));
    }

    void ReferencePointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        var pending = pendingReferenceClick;
        pendingReferenceClick = null;
        // The release must land within 4 px of the press (16 is 4 squared), with no selection, and
        // in the same library and chapter. This means drags and text selection never open a card.
        if (pending is null || e.InitialPressMouseButton != Avalonia.Input.MouseButton.Left ||
            !(e.KeyModifiers == Avalonia.Input.KeyModifiers.None && Editor.SelectionLength == 0 &&
              ReferenceEquals(pending.Library, desk.Library) &&
              pending.ChapterId == desk.Session?.Current?.Id &&
              DistanceSquared(pending.Position, e.GetPosition(Editor)) <= 16))
            return;
        var position = Editor.GetPositionFromPoint(e.GetPosition(Editor));
        if (position is null || position.Value.Line < 1 || position.Value.Line > Editor.Document.LineCount) return;
        var line = Editor.Document.GetLineByNumber(position.Value.Line);
        // Column is 1-based, and the offset is clamped to the line end. For example, a line at
        // offset 100 with column 5 gives 104.
        var clickedOffset = Math.Min(line.EndOffset, line.Offset + position.Value.Column - 1);
        ShowReferenceCard(ReferencesAt(clickedOffset), e.GetPosition(Editor));
    }

    Task ShowContextAtCursorAsync()
    {
        var hits = ReferencesAt(Editor.CaretOffset);
        if (hits.Count == 0)
        {
            desk.SetNotice(L10n.M("Place the cursor inside a character, place or lore name to open its reference."));
            return Task.CompletedTask;
        }
        // Visual lines must exist before GetVisualPosition. The result is in document space, so
        // the scroll offset is subtracted. If the translation fails, (16, 16) is used.
        Editor.TextArea.TextView.EnsureVisualLines();
        var location = Editor.Document.GetLocation(Editor.CaretOffset);
        var textPosition = Editor.TextArea.TextView.GetVisualPosition(
            new TextViewPosition(location), AvaloniaEdit.Rendering.VisualYPosition.LineBottom);
        var editorPoint = Editor.TextArea.TextView.TranslatePoint(
            textPosition - Editor.TextArea.TextView.ScrollOffset, Editor) ?? new(16, 16);
        ShowReferenceCard(hits, editorPoint);
        return Task.CompletedTask;
    }

    void ShowReferenceCard(IReadOnlyList<ReferenceMention> hits, Avalonia.Point point)
    {
        if (hits.Count == 0 || desk.Library is not { } library || desk.Session?.Current is not { } chapter)
            return;
        var card = new ReferenceCard(hits.Select(h => h.Entry).ToArray());
        card.CloseRequested += () => ReferencePopup.IsOpen = false;
        card.OpenRequested += async (entry, editable) =>
        {
            ReferencePopup.IsOpen = false;
            await RouteBookIndexAsync(entry.SeriesId, entry.EntryType == "character" ? BookIndexArea.Characters : BookIndexArea.Lore, entry.Id);
            // Edit mode opens only if routing actually selected that entry.
            if (editable && bookIndex.SelectedEntry?.Id == entry.Id) bookIndex.EditSelected();
        };
        card.DiscussRequested += entry =>
        { ReferencePopup.IsOpen = false; _ = DiscussReferenceAsync(entry); };
        ReferencePopup.Child = card;
        ReferencePopup.Placement = PlacementMode.BottomEdgeAlignedLeft;
        // A 1×6 anchor at the point places the card just below it.
        ReferencePopup.PlacementRect = new Avalonia.Rect(point, new Avalonia.Size(1, 6));
        ReferencePopup.IsOpen = true;
    }

    Task OpenSeriesReferenceAsync(Guid? seriesId = null) => RouteBookIndexAsync(seriesId, Belretor.Desktop.Views.BookIndexArea.Characters, null);

    async void RefreshAfterReferenceSave()
    {
        await desk.RefreshReferencesAsync();
    }

    /// <summary>
    /// Any type other than character or place is labelled Lore.
    /// </summary>
    static string ReferenceLabel(string type) => type switch
    {
        "character" => L10n.T("Character"),
        "place" => L10n.T("Place"),
        _ => L10n.T("Lore"),
    };

    /// <summary>
    /// Unread counts are keyed by library id and book id; a missing key reads as 0.
    /// </summary>
    int CurrentUnreadResults => desk.Library is { } library && desk.Book is { } book
        ? unreadResults.GetValueOrDefault((library.Info.Id, book.Id))
        : 0;

    void MarkReportResult(ILocalLibrary owner, Guid bookId)
    {
        // A result is not counted as unread while the guidance pane already shows that book.
        if (ReferenceEquals(owner, desk.Library) && GuidancePane.IsVisible && desk.Book?.Id == bookId) return;
        var key = (owner.Info.Id, bookId);
        unreadResults[key] = unreadResults.GetValueOrDefault(key) + 1;
        UpdateHeaderIdentity();
    }

    void ReadCurrentResults()
    {
        if (desk.Library is { } library && desk.Book is { } book)
            unreadResults.Remove((library.Info.Id, book.Id));
        UpdateHeaderIdentity();
    }

    async Task SaveManualReportResultAsync(ILocalLibrary owner, LocalBook book, LocalAgentReportLink link)
    {
        // Skips libraries without agent or conversation storage, and links without a run id.
        if (owner is not ILocalAgentLibrary store || owner is not ILocalConversationLibrary threads ||
            link.RunId is not { } id) return;
        // An existing turn holding this link means the result was already saved, so no duplicate
        // is written.
        if ((await store.ListAgentTurnsAsync(book.Id)).Any(t => t.ReportLinks?.Contains(link) == true))
            return;
        var captured = new LocalAgentScope(owner.Info.Id, book.SeriesId, "book", book.Id);
        // Uses the open chat if it is on this book. Otherwise it uses the book's first unarchived
        // conversation, or creates a new one.
        var conversation = SelectionChat.Scope?.LibraryId == owner.Info.Id &&
                           SelectionChat.Scope.BookId == book.Id ? SelectionChat.ConversationId : null;
        conversation ??= (await threads.ListAgentConversationsAsync(book.SeriesId, book.Id))
                         .FirstOrDefault(c => !c.Archived && c.Scope.BookId == book.Id)?.Id
                         ?? (await threads.CreateAgentConversationAsync(captured,
                         L10n.T(link.Kind == "review" ? "Book review" : "Pulse"))).Id;
        // The turn takes the run id as its own id.
        var turn = new LocalAgentTurn(id, null, "ask",
            L10n.T(link.Kind == "review" ? "Review this book" : "Pulse"),
            "complete", L10n.T("Open report"), [], DateTimeOffset.UtcNow)
        {
            ConversationId = conversation,
            Scope = captured,
            ReportLinks = [link],
        };
        await store.SaveAgentTurnAsync(turn);
        // The turn is stored even if the library changed, but the chat and unread count update
        // only for the current library.
        if (!ReferenceEquals(owner, desk.Library)) return;
        SelectionChat.RememberStoredTurn(conversation.Value, turn.Question, false);
        await SelectionChat.RestoreRetryConversationAsync(conversation.Value);
        MarkReportResult(owner, book.Id);
    }

    /// <summary>
    /// Incrementing reportNavigation makes every earlier check return false. The returned check
    /// stays true only while no newer navigation happens and the library and book are unchanged.
    /// </summary>
    Func<bool> CaptureSupportingNavigation()
    {
        var version = ++reportNavigation;
        var library = desk.Library;
        var book = desk.Book?.Id;
        return () => version == reportNavigation &&
                     ReferenceEquals(library, desk.Library) &&
                     book == desk.Book?.Id;
    }

    /// <summary>
    /// True when no report is visible. Otherwise it is the close request's answer, which canClose
    /// may refuse.
    /// </summary>
    async Task<bool> CloseReportAsync()
        => reportWindow is not { IsVisible: true } report || await report.RequestCloseAsync();

    void ShowReportSurface(Control body, string title, ReportIdentity? identity = null,
        Func<Task<bool>>? canClose = null)
    {
        // A control can have only one parent, so the body is detached from where it was last
        // shown.
        if (body.Parent is Panel parentPanel) parentPanel.Children.Remove(body);
        else if (body.Parent is ContentControl content) content.Content = null;
        var version = ++reportNavigation;
        var library = desk.Library;
        var book = desk.Book?.Id;
        var modal = new ReportWindow(body, title, canClose)
        {
            Width = Math.Min(880, Math.Max(480, Bounds.Width - 48)),
            Height = Math.Min(760, Math.Max(400, Bounds.Height - 48)),
            MayRestoreFocus = () => version == reportNavigation &&
                                    ReferenceEquals(library, desk.Library) &&
                                    book == desk.Book?.Id
        };
        reportWindow = modal;
        reportIdentity = identity;
        // Only fields still pointing at this modal, body or identity are cleared, so a newer
        // report opened meanwhile keeps its own.
        modal.Closed += (_, _) =>
        {
            if (ReferenceEquals(reportWindow, modal)) reportWindow = null;
            if (ReferenceEquals(reportBody, body)) reportBody = null;
            if (ReferenceEquals(reportIdentity, identity)) reportIdentity = null;
            if (Equals(NamePrompt.Tag, modal)) { NamePrompt.Tag = null; NamePrompt.IsVisible = false; }
            if (Equals(RenameBookPrompt.Tag, modal))
            { RenameBookPrompt.Tag = null; RenameBookPrompt.IsVisible = false; }
            if (ReferenceEquals(shelfWindow?.Body, body)) shelfWindow = null;
            if (ReferenceEquals(setupWindow?.Body, body)) setupWindow = null;
            if (ReferenceEquals(pulseEnsureReport?.Body, body)) pulseEnsureReport = null;
        };
        // ShowDialog is not awaited; the method returns while the dialog is open.
        _ = modal.ShowDialog(this);
    }

    public async Task OpenReportAsync(LocalAgentReportLink link)
    {
        if (desk.Library is not { } library || desk.Busy) return;
        var navigation = CaptureSupportingNavigation();
        var identity = new ReportIdentity(library.Info.Id, link.BookId, link.Kind, link.RunId);
        identity.Validate();
        var book = (await library.ListBooksAsync()).SingleOrDefault(b => b.Id == link.BookId) ??
                   throw new InvalidDataException("This report's book is unavailable.");
        if (link.RunId is { } exactRun)
        {
            // A named run must exist with the link's kind, book and series. An unrecognised kind
            // also counts as missing.
            var exists =
                link.Kind == "review" &&
                library is ILocalBookAnalysisLibrary reviews &&
                (await reviews.ListBookAnalysisRunsAsync(book.Id)).Any(r =>
                    r.Id == exactRun && r.Kind == "review" &&
                    r.BookId == book.Id && r.SeriesId == book.SeriesId) ||
                link.Kind == "pulse" &&
                library is ILocalContinuityLibrary pulses &&
                (await pulses.ListPulseRunsAsync(book.Id)).Any(r =>
                    r.Id == exactRun && r.BookId == book.Id && r.SeriesId == book.SeriesId);
            if (!exists) throw new InvalidDataException("This retained report is unavailable.");
        }
        // Closing the previous report can await, so navigation is checked on both sides of it.
        if (!navigation() || !await CloseReportAsync() || !navigation()) return;
        if (link.Kind == "pulse")
        {
            await Pulse.OpenAsync(library, book);
            if (!navigation()) return;
            if (link.RunId is { } run) await Pulse.SelectAnalysisAsync(library, book.Id, run, Pulse.HistorySelectionVersion);
            if (!navigation()) return;
            Pulse.IsVisible = true;
            ShowReportSurface(Pulse, L10n.T("Pulse") + " · " + book.Title,
                identity with { RunId = Pulse.SelectedRunId }, Pulse.CanLeaveAsync);
            // Pulse is hidden on close unless a newer window already shows it.
            reportWindow!.Closed += (_, _) =>
            { if (!ReferenceEquals(reportWindow?.Body, Pulse)) Pulse.IsVisible = false; };
            SetContinuityProgress(continuityStatusText, continuityOperation is not null);
            return;
        }
        bookReviewBook = book;
        // Falls back to the codex harness when the preferred one is not found.
        var harness = AgentHarness.All.FirstOrDefault(h => h.Id == agentPreferences.Preferred) ?? AgentHarness.All.First(h => h.Id == "codex");
        bookReview.SetConnection(L10n.F("Agent: {0} · Model: {1}", harness.Name,
            agentPreferences.ModelFor(harness.Id) ?? L10n.T("Provider default")));
        await bookReview.OpenAsync(library, book, true);
        if (!navigation()) return;
        // Without a run id, the first review run listed is opened.
        var runId = link.RunId ?? (library is ILocalBookAnalysisLibrary analyses
            ? (await analyses.ListBookAnalysisRunsAsync(book.Id)).FirstOrDefault(x => x.Kind == "review")?.Id : null);
        if (!navigation()) return;
        if (runId is { } reviewRun) await bookReview.SelectRunAsync(reviewRun);
        if (!navigation()) return;
        ShowReportSurface(bookReview, L10n.T("Book review") + " · " + book.Title,
            identity with { RunId = bookReview.SelectedRunId });
    }

    async Task OpenRequestedReportAsync(LocalAgentReportLink link)
    {
        try { await OpenReportAsync(link); }
        catch (Exception e)
        {
            desk.SetNotice(L10n.Error(e).ToString());
        }
    }

    /// <summary>
    /// True only while the window, report identity, library, book and selected run are all the ones
    /// the review action started with.
    /// </summary>
    bool OwnsReviewAction(ReportWindow? window, ILocalLibrary library, LocalBook book, Guid? run)
        => window is not null &&
           ReferenceEquals(reportWindow, window) &&
           reportIdentity is { Kind: "review" } identity &&
           identity.LibraryId == library.Info.Id && identity.BookId == book.Id &&
           ReferenceEquals(library, desk.Library) &&
           bookReviewBook?.Id == book.Id &&
           bookReview.SelectedRunId == run;

    async Task<bool> ApplyReviewEditAsync(LocalReviewFinding finding)
    {
        if (desk.Library is not ILocalBookAnalysisLibrary analysisLibrary || desk.Library is not { } library ||
            bookReviewBook is not { } book || bookReview.SelectedRunId is not { } run ||
            finding.Edit is not { } expectedEdit || desk.Busy || desk.HasConflict) return false;
        // A review in another book must not alter the manuscript visible for this one.
        var reportWindow = this.reportWindow;
        // The finding must still exist in the run with an identical edit.
        if (!OwnsReviewAction(reportWindow, library, book, run) ||
            !(await analysisLibrary.ListBookAnalysisChunksAsync(run))
                .SelectMany(c => c.Findings).Any(f => f.Id == finding.Id && f.Edit == expectedEdit))
            return false;
        // Ownership is re-checked around each await, since any of them can switch reports.
        if (!OwnsReviewAction(reportWindow, library, book, run) ||
            !(await library.ListChaptersAsync(book.Id)).Any(c => c.Id == expectedEdit.Source.ChapterId) ||
            !OwnsReviewAction(reportWindow, library, book, run))
            return false;
        var chapter = await library.ReadChapterAsync(expectedEdit.Source.ChapterId);
        // Rejected when the quote is as long as the chapter or longer, when the replacement
        // exceeds 8000 characters, or when the quote no longer matches exactly.
        if (expectedEdit.Source.Quote.Length >= chapter.BodyMarkdown.Length ||
            expectedEdit.Replacement.Length > 8000 ||
            !LocalBookAnalysisRules.Exact(chapter.BodyMarkdown, expectedEdit.Source)) return false;
        if (!await OpenExactContinuitySourceAsync(book, expectedEdit.Source,
                () => OwnsReviewAction(reportWindow, library, book, run)) ||
            !OwnsReviewAction(reportWindow, library, book, run))
            return false;
        // The chapter is read again after opening. Its hash must match the source hash and the
        // editor must hold the stored body, so the offset points at the same text.
        chapter = await library.ReadChapterAsync(expectedEdit.Source.ChapterId);
        if (!OwnsReviewAction(reportWindow, library, book, run) ||
            chapter.ContentHash != expectedEdit.Source.SourceHash ||
            Editor.Text != chapter.BodyMarkdown)
            return false;
        var context = new LocalPassageContext(library.Info.Id, book.SeriesId, book.Id,
            chapter.Id, chapter.Title, chapter.BodyMarkdown, expectedEdit.Source.Offset,
            expectedEdit.Source.Quote.Length);
        // A missing ApplyManuscript handler counts as failure.
        if (SelectionChat.ApplyManuscript?.Invoke(context, expectedEdit.Replacement) != true) return false;
        await reportWindow!.RequestCloseAsync();
        FocusManuscript(); desk.SetNotice(L10n.T("Suggestion applied. Undo in the manuscript restores your original passage."));
        return true;
    }

    async Task DiscussReviewFindingAsync(LocalReviewFinding finding)
    {
        if (desk.Library is not { } library || bookReviewBook is not { } book || SelectionChat.IsRunning) return;
        var window = reportWindow;
        var run = bookReview.SelectedRunId;
        if (!OwnsReviewAction(window, library, book, run) || !await CloseReportAsync() ||
            !ReferenceEquals(library, desk.Library)) return;
        ShowDesk(); focusMode = false; toolsVisible = true;
        if (Bounds.Width < 1180) chaptersVisible = false;
        // The handler is detached while switching to chat, so SelectionTabChanged does not run for
        // this programmatic change.
        ToolsTabs.SelectionChanged -= SelectionTabChanged;
        ApplyPanes(); ToolsTabs.SelectedItem = ChatTab;
        ToolsTabs.SelectionChanged += SelectionTabChanged;
        await SelectionChat.AttachScopeAsync(library, new(library.Info.Id, book.SeriesId, "book", book.Id), null, true);
        // Attaching awaits, so a library or book change meanwhile leaves the chat unprepared.
        if (!ReferenceEquals(library, desk.Library) || SelectionChat.Scope?.BookId != book.Id) return;
        SelectionChat.PrepareFindingContext(finding);
        SelectionChat.PrepareQuestion(L10n.T("Discuss this review concern."));
    }
}
