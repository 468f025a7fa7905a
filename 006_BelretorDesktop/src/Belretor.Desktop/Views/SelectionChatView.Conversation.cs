using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

// Selection: the book-grounded agent companion. It talks, may run a book-scoped
// Pulse review, and every lasting change comes back as a confirmable proposal
// (apply / copy / ignore) rather than a silent write.
public partial class SelectionChatView : UserControl
{
    public Guid? ConversationId => conversation?.Id;
    public event Action<LocalAgentReportLink>? ReportRequested;
    public event Action? ResultsAvailable;

    /// <summary>
    /// A host-supplied ApplyChapterBody takes precedence. Otherwise the chapter is re-read and
    /// saved only if it still belongs to the turn's book and series and its body still equals the
    /// proposal's original. The save carries the current revision and hash, and true means Saved
    /// only.
    /// </summary>
    private async Task<bool> ApplyChapterAsync(ILocalLibrary sourceLibrary, LocalAgentTurn turn, LocalChapterEditProposal proposal)
    {
        if (ApplyChapterBody is { } apply) return await apply(proposal.ChapterId, proposal.Original, proposal.Replacement);
        var current = await sourceLibrary.ReadChapterAsync(proposal.ChapterId);
        if (current.BookId != turn.EffectiveScope.BookId || current.SeriesId != turn.EffectiveScope.SeriesId || current.BodyMarkdown != proposal.Original) return false;
        var result = await sourceLibrary.SaveChapterAsync(new(current.Id, current.Revision, current.ContentHash, current.Title, proposal.Replacement, "save"));
        return result.Status == LocalSaveStatus.Saved;
    }

    private static TextBlock ProposalHeading(StackPanel panel, string kind, string title, string state)
    {
        var grid = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 8 };
        var label = new TextBlock { Text = kind, FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        label.Classes.Add("muted");
        grid.Children.Add(label);
        // Any state other than "pending" gets a badge. Everything that is not "accepted" is
        // labelled Denied.
        if (state != "pending")
        {
            var badge = new TextBlock { Text = L10n.T(state == "accepted" ? "Approved" : "Denied"), FontSize = 11, FontWeight = Avalonia.Media.FontWeight.SemiBold };
            Grid.SetColumn(badge, 1);
            grid.Children.Add(badge);
        }
        panel.Children.Add(grid);
        var text = new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        panel.Children.Add(text);
        return text;
    }

    private static TextBlock ProposalPreview(string text) => new()
    {
        Text = text,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        MaxLines = 3,
        LineHeight = 20,
        FontSize = 12,
    };

    /// <summary>
    /// The ChatDisclosure theme resource must be reachable from this view.
    /// </summary>
    private Expander ProposalDetails(Control details) => new()
    {
        Header = L10n.T("Preview"),
        Content = details,
        Theme = (Avalonia.Styling.ControlTheme)this.FindResource("ChatDisclosure")!,
    };

    private static StackPanel ExactText(string label, string text)
    {
        var panel = new StackPanel { Spacing = 4 };
        var caption = new TextBlock { Text = L10n.T(label), FontSize = 11 };
        caption.Classes.Add("muted");
        panel.Children.Add(caption);
        var body = new TextBox { Text = text, IsReadOnly = true, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxHeight = 200 };
        Avalonia.Automation.AutomationProperties.SetName(body, L10n.T(label));
        panel.Children.Add(body);
        return panel;
    }

    /// <summary>
    /// Posting at Loaded priority lets focus land after pending layout work.
    /// </summary>
    public void FocusComposer() =>
        Dispatcher.UIThread.Post(FocusQuestion, DispatcherPriority.Loaded);

    public event Action<ProposalQueueView>? ProposalReviewRequested;

    // Belretor.Desktop waits until the durable turn has been stored, then accepts only a live report result that is available in the captured book and asks the current route to refresh.
    public async Task RegisterReportResultAsync(Guid originTurnId, LocalAgentReportLink link)
    {
        // Only a report for the active request's own turn is accepted. Unstored setup turns are
        // ignored.
        var request = activeRequest;
        if (request is null || request.Turn.Id != originTurnId) return;
        var version = generation;
        if (!await request.Stored.Task) return;
        // Settlement serialises this with FinishRequestAsync, so a link is never written onto a
        // turn already made terminal.
        await request.Settlement.WaitAsync();
        try
        {
            if (request.Terminal) return;
            var updated = request.Turn with
            {
                ReportLinks = (request.Turn.ReportLinks ?? [])
                    .Append(link).Distinct().ToArray(),
            };
            LocalAgentRules.Validate(updated);
            // Throws when the store is not a library or the link is unavailable. The finally block
            // still releases Settlement.
            if (request.Store is not ILocalLibrary ownerLibrary
                || !await ReportLinkAvailableAsync(
                    link, updated.EffectiveScope, ownerLibrary))
                throw new InvalidDataException(
                    "This report is not available in the captured book.");
            await request.Store.SaveAgentTurnAsync(updated);
            request.Turn = updated;
            // The store is updated regardless. The UI and ResultsAvailable react only if no newer
            // generation or request took over.
            if (version == generation && activeRequest == request)
            {
                availableReports[link] = true;
                PendingReportCards.Children.Clear();
                RenderReportLinks(updated, PendingReportCards);
                ResultsAvailable?.Invoke();
            }
        }
        finally { request.Settlement.Release(); }
    }

    /// <summary>
    /// Stores a completed turn carrying the pulse link, refreshes history and proposals, and only
    /// then raises PulseRequested.
    /// </summary>
    private async Task ShowPulseResultAsync(LocalBook book, string question)
    {
        if (library is not ILocalAgentLibrary store || library is not { } owner ||
            scope is not { } agentScope) return;
        var version = generation;
        var link = new LocalAgentReportLink(
            "pulse", book.Id, null);
        var turn = new LocalAgentTurn(
            Guid.NewGuid(), context!, "ask", question, "complete",
            L10n.T("Your Pulse report is ready to open."), Array.Empty<LocalReferenceProposal>(),
            DateTimeOffset.UtcNow)
        { ConversationId = conversation?.Id, Scope = agentScope, ReportLinks = [link] };
        await store.SaveAgentTurnAsync(turn);
        NoteStoredTurn(question, false);
        // Each await is followed by a generation check, so a switched conversation gets no stale
        // history or Pulse request.
        if (version != generation || owner != library) return;
        var updated = await ReadRecentAsync(owner, agentScope.BookId);
        history = updated;
        if (version != generation || owner != library) return;
        // The confirmation node already exists while Pulse runs. Refresh its validated grouped payload instead of allocating a second proposal tree on the end-to-end flow.
        await RefreshDurableProposalsAsync();
        if (version != generation) return;
        RenderConversation();
        QuestionText.Text = "";
        PulseRequested?.Invoke(book);
    }

    private void RenderReportLinks(
        LocalAgentTurn turn, StackPanel panel)
    {
        var owner = library;
        var version = generation;
        foreach (var link in turn.ReportLinks ?? [])
        {
            // A link missing from availableReports counts as unavailable.
            var available = availableReports.GetValueOrDefault(link);
            var body = new StackPanel { Spacing = 6 };
            body.Children.Add(LiveTranslation.Text(
                new TextBlock { FontWeight = Avalonia.Media.FontWeight.SemiBold },
                () => L10n.T(link.Kind == "review"
                    ? "Book review" : "Pulse")));
            if (available)
            {
                var button = LiveTranslation.Content(new Button { Classes = { "quiet" } }, () => L10n.T("Open report"));
                button.Click += (_, _) =>
                {
                    // Clicks are ignored once the conversation generation or library has changed
                    // since rendering.
                    if (version == generation && owner == library)
                        ReportRequested?.Invoke(link);
                };
                body.Children.Add(button);
            }
            else
            {
                body.Children.Add(LiveTranslation.Text(
                    new TextBlock
                    {
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    },
                    () => L10n.T("This retained report is unavailable.")));
            }
            panel.Children.Add(new Border { Classes = { "chatProposal" }, Child = body });
        }
    }

    // Belretor.Desktop opens durable, non-terminal work against the already captured route without appending a model turn or discovering a different chapter. This gives Review and Edit a constant grouped-change destination for interrupted work; closing the flyout leaves the same child attached in the conversation.
    public async Task ShowPendingProposalsAsync(string kind)
    {
        if (library is not { } owner || scope is not { } route) return;
        var version = generation;
        ReviewQueue.ShowState("pending");
        // The hub owns the live mutable list and callbacks; selected centres reuse that same view inside their own bounded height instead of forking a second proposal queue or hiding work while providers are silent.
        await ReviewQueue.OpenAsync(owner, route.SeriesId,
            kind is "characters" or "character" ? "character"
                : kind is "lore" or "place" ? "lore" : null);
        if (version != generation || owner != library) return;
        ChatMenuButton.Flyout?.Hide();
        ProposalReviewRequested?.Invoke(ReviewQueue);
    }

    private async void PendingProposals_Click(
        object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        await ShowPendingProposalsAsync("all");

    private void ResetThreadUi()
    {
        ReviewQueue.Invalidate();
        supportingContext.CancelPendingRead();
        ClearAttachedContext();
        PendingReportCards.Children.Clear();
        EarlierButton.IsVisible = ConversationHistory.IsVisible = ClearConfirmation.IsVisible = false;
        ConversationHistory.ItemsSource = null;
        clearConfirmation = false;
    }

    private async Task SettleCancelledAsync()
    {
        // A closed selected centre may no longer host review UI, but its retained active turn, confirmation child, and local generation must still settle.
        try { await StopRequestAsync(stopAnalysis: false); } catch { }
    }

    // A button can cancel Belretor.Desktop's local stream without an embedding UI having to know about a book generator. The owning surface supplies its live operation id and wire cancellation, matching the chat-to-status contract above.
    // Edit's external safety handle cancels only the supplied generator; normal selected-surface cancellation still terminates that generator first and then settles the same retained chat/proposal state.
    public Func<Guid, Task>? StopBookAnalysisRequested { get; set; }

    /// <summary>
    /// Order matters. Cancel the token, stop external analysis, persist the interrupted state if
    /// the turn was stored, then clear UI only if this request is still active.
    /// </summary>
    private async Task StopRequestAsync(bool stopAnalysis = true)
    {
        ForgetUnconfirmedBookEdit();
        ClearRoute();
        preparingScope = false;
        var request = activeRequest;
        // With no active request, only a setup operation can be running.
        if (request is null)
        {
            operation?.Cancel();
            operation = null;
            return;
        }
        request.Cancellation.Cancel();
        // SettleCancelledAsync passes stopAnalysis false, leaving the external generator alone.
        if (stopAnalysis && StopBookAnalysisRequested is not null)
            await StopBookAnalysisRequested(request.Turn.Id);
        // Persist the user's stop decision even while the provider task is still unwinding; a stale ordinary completion is then ignored by the settlement gate. Unsaved setup cancellation still returns to the composer without fabricating durable history.
        if (await request.Stored.Task)
            await FinishRequestAsync(request,
                request.Turn with { State = "interrupted" });
        // A faulted pending turn is an interrupted transcript state, not live progress. Its generic restart is independent of the configured draft until Send is pressed.
        if (ReferenceEquals(activeRequest, request))
        {
            activeRequest = null;
            operation = null;
            PendingTurn.IsVisible = false;
            PendingReportCards.Children.Clear();
            if (refreshPreferred)
            {
                refreshPreferred = false;
                Configure(preferences);
            }
            else
                RefreshModel();
        }
        UpdateAvailability();
    }

    private static async Task FinishRequestAsync(
        ActiveRequest request, LocalAgentTurn terminal,
        CancellationToken ct = default)
    {
        // Terminal makes this idempotent under Settlement. Only the first terminal state is saved.
        await request.Settlement.WaitAsync(ct);
        try
        {
            if (request.Terminal) return;
            // A grouped proposal may have committed before a cancelling runtime lost
            // its own terminal assistant text.
            terminal = terminal with { ReportLinks = request.Turn.ReportLinks };
            await request.Store.SaveAgentTurnAsync(terminal, ct);
            request.Turn = terminal;
            request.Terminal = true;
        }
        finally { request.Settlement.Release(); }
    }

    // A sidebar may show several books at once. Only the currently scoped
    // book owns this shared surface; other book work
    // must not overwrite its conversation, status, or busy state.
    public async Task SelectConversationAsync(LocalAgentConversation selected)
    {
        rememberedBookEdit = null;
        // The route selector exposes only conversations created for this
        // selected book; Belretor.Desktop still rejects foreign state below.
        if (library is not ILocalConversationLibrary ||
            scope is not { } route ||
            selected.Scope.LibraryId != route.LibraryId ||
            selected.Scope.SeriesId != route.SeriesId ||
            selected.Scope.BookId is not { } bookId ||
            bookId != route.BookId) return;
        // Bumping generation before awaiting the stop invalidates every in-flight read and render
        // for the old conversation.
        generation++;
        preparingScope = false;
        var version = generation;
        try
        {
            await StopRequestAsync();
            // Another selection made during the stop wins.
            if (version != generation) return;
            conversation = selected;
            history = [];
            earlier = null;
            ConversationHistory.IsVisible = false;
            await ReadRecentAsync(false);
        }
        catch (Exception error)
        {
            if (version == generation) StatusText.Text = L10n.Error(error).ToString();
        }
    }

    private async Task<IReadOnlyList<LocalAgentTurn>> ReadRecentAsync(
        ILocalLibrary sourceLibrary, Guid? bookId,
        CancellationToken ct = default)
    {
        var version = generation;
        // Pages hold 20 turns with a 15 s timeout. The earlier cursor is stored only when the read
        // is still current, but the turns are returned either way.
        if (sourceLibrary is ILocalConversationLibrary conversations)
        {
            var current = conversation ?? throw new InvalidDataException(
                "Choose a conversation before loading history.");
            var loaded = await conversations
                .ListAgentTurnsPageAsync(current.Id, 20, null, ct)
                .WaitAsync(TimeSpan.FromSeconds(15), ct);
            if (!ct.IsCancellationRequested && version == generation &&
                sourceLibrary == library && conversation?.Id == current.Id)
            {
                earlier = loaded.Before;
                EarlierButton.IsVisible = earlier is not null;
            }
            return loaded.Turns;
        }
        // Availability guarantees the optional capability before this
        // shared path runs; the direct store test is the last fallback.
        return sourceLibrary is ILocalAgentLibrary direct && bookId is { } selected
            ? [.. (await direct.ListAgentTurnsAsync(selected, ct)
                .WaitAsync(TimeSpan.FromSeconds(15), ct)).TakeLast(20)]
            : [];
    }

    private async void NewChat_Click(object? sender, RoutedEventArgs e)
    {
        ChatMenuButton.Flyout?.Hide();
        await SwitchConversationAsync(false);
    }

    private async void Earlier_Click(object? sender, RoutedEventArgs e) =>
        await ReadRecentAsync(true);

    private async void Retry_Click(object? sender, RoutedEventArgs e)
    {
        if (historyError is not null && conversation is null &&
            library is { } owner && scope is { } selected)
            // This branch is the acquisition retry. Reusing IsReopen would
            // copy a passage snapshot onto a different book route whenever
            // its chapter were valid for the selected series.
            await SetScopeAsync(selected, context, Action, owner, true, true);
        else if (historyError is not null)
            await ReadRecentAsync(false);
        else await CheckConnectionAsync(true);
    }

    private void ClearChat_Click(object? sender, RoutedEventArgs e)
    {
        ChatMenuButton.Flyout?.Hide();
        // The button toggles the confirmation. Focus is posted at Background so it runs once the
        // panel is visible.
        clearConfirmation = !clearConfirmation;
        ClearConfirmation.IsVisible = clearConfirmation;
        if (clearConfirmation)
            Dispatcher.UIThread.Post(
                () => ConfirmClearButton.Focus(),
                DispatcherPriority.Background);
    }

    private void CancelClear_Click(object? sender, RoutedEventArgs e)
    {
        clearConfirmation = false; ClearConfirmation.IsVisible = false;
        // Focus returns to the menu button that opened the confirmation.
        ChatMenuButton.Focus();
    }

    private async void ConfirmClear_Click(object? sender, RoutedEventArgs e) =>
        await SwitchConversationAsync(true);

    private async void History_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Items that are not ConversationChoice are ignored.
        if (ConversationHistory.SelectedItem is ConversationChoice choice)
            await SelectConversationAsync(choice.Conversation);
    }
}
