using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class SelectionChatView : UserControl
{
    private void Translate()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(Translate);
            return;
        }
        RefreshModel();
        SetupButton.Content = L10n.T("Settings");
        SendButton.Content = L10n.T("Send");
        StopButton.Content = L10n.T("Stop");
        RephraseButton.Content = L10n.T("Rephrase");
        ContinuityContextDisclosure.Header = L10n.T("Supporting continuity context");
        ChatMenuButton.Content = "⋯";
        NewChatButton.Content = L10n.T("New");
        ContextButton.Content = L10n.T("Context");
        AutomationProperties.SetName(ChatMenuButton, L10n.T("Chat options"));
        AutomationProperties.SetName(NewChatButton, L10n.T("New chat"));
        SendHint.Text = L10n.T("Enter to send · Shift+Enter for a new line");
        HistoryButton.Content = L10n.T("History");
        ClearChatButton.Content = L10n.T("Clear chat…");
        EarlierButton.Content = L10n.T("Load earlier");
        RetryButton.Content = L10n.T("Retry");
        ConfirmClearButton.Content = L10n.T("Archive and start a new chat");
        CancelClearButton.Content = L10n.T("Cancel");
        ClearExplanation.Text = L10n.T("This archives this conversation and starts fresh. References and pending proposals are kept.");
        RequestTools.Header = L10n.T("Request options");
        AttachButton.Content = L10n.T("Attach");
        ToolTip.SetTip(AttachButton, L10n.T("Attach current passage"));
        ToolTip.SetTip(SendButton, L10n.T("Enter to send · Shift+Enter for a new line"));
        RemoveContextButton.Content = L10n.T("Remove passage");
        QuestionText.PlaceholderText = L10n.T("Message Belretor…");
        TargetSearch.PlaceholderText = L10n.T("Find an existing reference…");
        AutomationProperties.SetName(PassageText, L10n.T("Selected passage"));
        AutomationProperties.SetName(QuestionText, L10n.T("Ask Belretor"));
        AutomationProperties.SetName(AgentPicker, L10n.T("AI agents"));
        AutomationProperties.SetName(TargetPicker, L10n.T("Reference to update"));
        AutomationProperties.SetName(ActionPicker, L10n.T("Passage action"));
        foreach (var choice in ConversationHistory.Items.OfType<ConversationChoice>())
            choice.RefreshLanguage();
        var restoring = changing;
        changing = true;
        try { LiveTranslation.Choices(ActionPicker); }
        finally { changing = restoring; }
        UpdateAvailability();
    }

    public void Cancel() { InvalidatePendingRequest(); _ = SettleCancelledAsync(); operation = null; }
    public async Task SettleForShutdownAsync() { InvalidatePendingRequest(); await StopRequestAsync(persist: false); }
    private void InvalidatePendingRequest()
    {
        ForgetUnconfirmedBookEdit();
        generation++; expandedProposalGroups.Clear(); availableReports.Clear(); removedSelection = null; preparedBookEdit = null; ClearRoute();
        ClearAttachedContext(); ReviewQueue.Invalidate();
        preparingScope = false; operation?.Cancel(); connection?.Cancel(); historyRead?.Cancel(); connection = null; historyRead = null;
        checking = loadingHistory = changingThread = false;
    }

    public void ClearScope()
    {
        Cancel(); preparingScope = false; rememberedBookEdit = null; ResetThreadUi();
        conversation = null; earlier = null; library = null; context = null; scope = null; history = []; references = []; durableProposals = [];
        RetainedProposals.IsVisible = false; installation = null; PassageText.Text = QuestionText.Text = ReplyText.Text = ScopeText.Text = SourceText.Text = StatusText.Text = string.Empty;
        ScopePicker.Content = L10n.T("Scope"); ConnectionText.Text = string.Empty; ConnectionText.IsVisible = RequestTools.IsExpanded = false;
        PendingTurn.IsVisible = PassageCard.IsVisible = ScopeText.IsVisible = ScopeSummary.IsVisible = false; RenderConversation(); UpdateAvailability();
    }

    public Task AttachAsync(ILocalLibrary sourceLibrary, LocalPassageContext passage, string action, bool preserveQuestion = false) =>
        AttachScopeCoreAsync(sourceLibrary, LocalAgentScope.From(passage), passage, preserveQuestion, action, focusComposer: true);

    public Task AttachScopeAsync(ILocalLibrary sourceLibrary, LocalAgentScope selectedScope,
        LocalPassageContext? source, bool preserveQuestion, bool focusComposer = true) =>
        AttachScopeCoreAsync(sourceLibrary, selectedScope, source, preserveQuestion, action: "ask", focusComposer);

    private async Task AttachScopeCoreAsync(ILocalLibrary sourceLibrary, LocalAgentScope selectedScope,
        LocalPassageContext? passage, bool preserveQuestion, string action, bool focusComposer = true)
    {
        InvalidatePendingRequest();
        library = sourceLibrary;
        scope = selectedScope.Normalized();
        context = null;
        history = [];
        references = [];
        durableProposals = [];
        RetainedProposals.IsVisible = false;
        ReviewQueue.SetQueue(null);
        installation = null;
        ConversationHistory.ItemsSource = null;
        if (!preserveQuestion)
            QuestionText.Text = string.Empty;
        QuestionText.ClearUnsent();
        SourceText.Text = StatusText.Text = ReplyText.Text = ScopeText.Text = string.Empty;
        PassageText.Text = passage?.WholeChapter == true ? passage.Passage.Markdown : passage?.Passage.Text ?? string.Empty;
        PassageCard.IsVisible = ScopeText.IsVisible = true;
        PassageCard.IsExpanded = false;
        PassageCard.Header = passage is null
            ? string.Format(L10n.T("{0}. Mention a specific passage, or attach one."), L10n.T("Scope"))
            : string.Format(L10n.T("{0}. Passage text stays hidden until you open it."),
                passage.WholeChapter ? L10n.T("Whole chapter selected") : L10n.T("Passage selected"));
        PendingTurn.IsVisible = false;
        Action = passage is null ? "ask" : action;
        FilterTargets();
        await RefreshScopeLabelAsync();
        if (passage?.WholeChapter == true && !preparingScope)
            StatusText.Text = L10n.T("This whole chapter is only context for general questions. Mention a passage for exact editing.");
        if (!preparingScope)
            ContextControlsHost.IsVisible = true;
        RenderConversation();
        UpdateAvailability();
        if (focusComposer) QuestionText.Focus();
        await CheckConnectionAsync();
        if (focusComposer) QuestionText.Focus();
    }

    private async Task RefreshScopeLabelAsync()
    {
        var selected = scope;
        var sourceLibrary = library;
        if (selected is null || sourceLibrary is null) return;
        var label = context is not null
            ? ScopeLabel(context)
            : selected.Kind == "book"
                ? L10n.F("Book · {0}", (await sourceLibrary.ListBooksAsync().WaitAsync(TimeSpan.FromSeconds(15)))
                    .First(b => selected.BookId.HasValue && b.Id == selected.BookId.Value).Title)
                : L10n.F("Series · {0}", (await sourceLibrary.ListSeriesAsync()
                    .WaitAsync(TimeSpan.FromSeconds(15))).First(s => s.Id == selected.SeriesId).Title);
        if (scope != selected || library != sourceLibrary) return;
        ScopePicker.Content = label;
        if (context is null) SourceText.Text = label;
        if (context is null)
        {
            var books = (await sourceLibrary.ListBooksAsync().WaitAsync(TimeSpan.FromSeconds(15)))
                .Where(b => b.SeriesId == selected.SeriesId && (!selected.BookId.HasValue || selected.BookId.Value == b.Id))
                .OrderBy(b => b.SortOrder).ToArray();
            var chapterCount = 0;
            foreach (var book in books) chapterCount += (await sourceLibrary.ListChaptersAsync(book.Id)).Count;
            if (scope != selected || library != sourceLibrary) return;
            ScopeSummary.Text = L10n.F("{0} · {1:N0} saved chapters. Analysis starts when you ask.",
                string.Join(", ", books.Select(b => b.Title)), chapterCount);
        }
    }

    private void Scope_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string kind })
        {
            ScopePicker.Flyout?.Hide();
            ScopeRequested?.Invoke(kind);
        }
    }

    private static string DefaultQuestion(string action) => action == "ask" ? ""
        : L10n.T(action.StartsWith("update-", StringComparison.Ordinal)
            ? "Update the chosen reference using evidence from this passage. Preserve its other details."
            : "Extract references supported by this passage. Leave unknown details blank.");

    private async Task CheckConnectionAsync(bool force = false)
    {
        connection?.Cancel();
        using var cancel = new CancellationTokenSource();
        connection = cancel;
        if (AgentPicker.SelectedItem is not AgentHarness agent) return;
        probeKey = (agent.Id, preferences.PathFor(agent.Id));
        checking = true; installation = null;
        ConnectionText.IsVisible = true;
        ConnectionText.Text = L10n.T("Checking installed agents…");
        UpdateAvailability();
        try
        {
            var key = (agent.Id, preferences.PathFor(agent.Id));
            AgentInstallation result; var fresh = false;
            if (!force && probeCache.TryGetValue(key, out var cached) && timeProvider.GetUtcNow() - cached.CheckedAt < TimeSpan.FromMinutes(5)) result = cached.Installation;
            else
            {
                result = await setup.DetectAsync(agent, key.Item2, cancel.Token).WaitAsync(TimeSpan.FromSeconds(15), cancel.Token);
                fresh = true;
            }
            if (cancel.IsCancellationRequested || connection != cancel) return;
            if (fresh && result.Found && result.Account != AgentAccountState.SignedOut) probeCache[key] = (result, timeProvider.GetUtcNow());
            installation = result; ConnectionText.IsVisible = !result.Found || result.Account != AgentAccountState.SignedIn;
            ConnectionText.Text = result.Found
                ? $"{agent.Name} · {(result.Account == AgentAccountState.SignedIn ? L10n.T("Signed in") : result.Status)}"
                : L10n.T("Choose an installed agent in Settings → AI agents.");
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (!cancel.IsCancellationRequested && connection == cancel) ConnectionText.Text = L10n.T("Could not check the agent. Open Settings → AI agents.");
            cancel.Cancel();
        }
        finally
        {
            if (connection == cancel) { connection = null; checking = false; UpdateAvailability(); }
        }
    }

    private void UpdateAvailability()
    {
        if (SendButton is null) return;
        var busy = operation is not null;
        SendButton.IsEnabled = pendingRoute is null && !preparingScope && !busy && !checking && !loadingHistory && !changingThread && historyError is null
            && scope is not null && (context is not null || library is ILocalConversationLibrary) && library is ILocalAgentLibrary
            && installation?.Found == true && installation.Account != AgentAccountState.SignedOut && !string.IsNullOrWhiteSpace(QuestionText.Text)
            && (!Action.StartsWith("update-", StringComparison.Ordinal) || TargetPicker.SelectedItem is LocalBibleEntry);
        RephraseButton.IsVisible = Action == "ask" && context is { WholeChapter: false };
        RephraseButton.IsEnabled = RephraseButton.IsVisible && !preparingScope && !busy && !checking && library is ILocalAgentLibrary
            && installation?.Found == true && installation.Account != AgentAccountState.SignedOut
            && !loadingHistory && !changingThread && historyError is null;
        ReadinessText.Text = L10n.T(routing is not null ? "Understanding your request…" :
            preparingScope ? "Saving before this request…" :
            changingThread ? "Stopping the previous request…" :
            busy ? "Request running…" :
            loadingHistory ? "Loading recent conversation…" :
            historyError is not null ? "Conversation could not load. Retry to continue." :
            checking ? "Checking installed agents…" :
            scope is null ? "Attach a passage or chapter to continue." :
            library is not ILocalAgentLibrary || (context is null && library is not ILocalConversationLibrary) ? "Agent conversations are unavailable in this library." :
            installation?.Account == AgentAccountState.SignedOut ? "Sign in to the agent in Settings to continue." :
            installation?.Found != true ? "Choose an installed agent in Settings → AI agents." :
            string.IsNullOrWhiteSpace(QuestionText.Text) ? "Write a message to send." :
            Action.StartsWith("update-", StringComparison.Ordinal) && TargetPicker.SelectedItem is not LocalBibleEntry ? "Choose a reference to update." : "Ready");
        ReadinessText.IsVisible = !busy && !(!preparingScope && !changingThread && !checking && !loadingHistory && historyError is null && scope is not null && library is ILocalAgentLibrary
            && installation?.Found == true && installation.Account != AgentAccountState.SignedOut
            && (!Action.StartsWith("update-", StringComparison.Ordinal) || TargetPicker.SelectedItem is LocalBibleEntry));
        ConnectionActionButton.IsVisible = !busy && !checking && (installation?.Found != true || installation?.Account == AgentAccountState.SignedOut);
        RetryButton.IsVisible = !busy && !changingThread && (historyError is not null || (!checking && (installation?.Found != true || installation.Account == AgentAccountState.SignedOut)));
        NewChatButton.IsEnabled = ClearChatButton.IsEnabled = library is ILocalConversationLibrary && !changingThread;
        HistoryButton.IsEnabled = library is ILocalConversationLibrary && !changingThread && !busy;
        ConfirmClearButton.Content = L10n.T(busy ? "Stop, archive and start a new chat" : "Archive and start a new chat");
        NewChatButton.Content = L10n.T("New");
        ToolTip.SetTip(NewChatButton, L10n.T(busy ? "Stop and start a new chat" : "New chat"));
        EarlierButton.IsEnabled = !loadingHistory && !busy;
        StopButton.IsVisible = Progress.IsVisible = busy || preparingScope;
        ContextControlsHost.IsEnabled = !busy && !preparingScope;
        AttachButton.IsEnabled = ScopePicker.IsEnabled = RemoveContextButton.IsEnabled = QuestionText.IsEnabled = TargetSearch.IsEnabled = TargetPicker.IsEnabled = ActionPicker.IsEnabled = AgentPicker.IsEnabled = !busy && !preparingScope;
    }

    private void FilterTargets()
    {
        var editing = Action.StartsWith("update-", StringComparison.Ordinal);
        TargetSearch.IsVisible = TargetPicker.IsVisible = RequestTools.IsVisible = editing;
        if (!editing)
        {
            TargetPicker.SelectedItem = null;
            TargetPicker.ItemsSource = Array.Empty<LocalBibleEntry>();
            return;
        }
        var selected = TargetPicker.SelectedItem as LocalBibleEntry;
        var query = TargetSearch.Text?.Trim() ?? "";
        var filtered = references.Where(r => (Action == "update-character" ? r.EntryType == "character" : r.EntryType != "character")
            && (r.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || r.Aliases.Contains(query, StringComparison.OrdinalIgnoreCase))).ToArray();
        TargetPicker.ItemsSource = filtered;
        TargetPicker.SelectedItem = filtered.FirstOrDefault(e => e.Id == selected?.Id);
        if (editing && filtered.Length == 0)
            StatusText.Text = L10n.T("No matching reference. Create one first, or choose Extract.");
    }

    private async void Send_Click(object? sender, RoutedEventArgs e) => await SendAsync();
    private async void Rephrase_Click(object? sender, RoutedEventArgs e)
    {
        if (generation != undoNavigationGeneration) return;
        var question = QuestionText.Text; QuestionText.Text = UndoLastReply();
        try
        {
            await SendAsync();
            if (rememberedBookEdit is not null && rememberedBookEdit == redoBookQuestion)
                rememberedBookEdit = question;
        }
        catch
        {
            if (generation == undoNavigationGeneration)
                QuestionText.Text = question;
            throw;
        }
    }
    private void NoteStoredTurn(string question, bool bookEdit)
    {
        if (rememberedBookEdit is null || bookEdit || question == rememberedBookEdit) return;
        rememberedBookEdit = null;
    }
    internal void RememberStoredTurn(Guid conversationId, string question, bool bookEdit)
    {
        if (conversation?.Id == conversationId) NoteStoredTurn(question, bookEdit);
    }
    public Func<AgentWritingRequest, AgentHarness, string, string, Task<LocalBookAnalysisRun>>? BookAnalysisRequested { get; set; }
    public void PrepareAnalysisQuestion(string kind, string question) { preparedAnalysis = (kind, question); PrepareQuestion(question); }
    private async Task SendAsync(bool requireReplacement = false, CapturedChatSettings? confirmedSettings = null)
    {
        var scopeGeneration = generation;
        await OperateChatAsync(scopeGeneration, async (ownerGeneration, _) =>
        {
        ContextPassageCard? requestCard = null;
        BookQuestionRoute? requestRoute = null;
        RoutedIntent? requestResolved = null;
        string? requestContent = null;
        var requestBook = false;
        var started = false;
        var retainTruncation = false;
        LocalPassageContext? source = null;
        LocalPassageContext? requestSource = null;
        ILocalAgentLibrary? conversations = null;
        try
        {
            var pendingRoute = routing ?? routeCts?.Task;
            if (pendingRoute is not null)
            {
                if (routing is null) StatusText.Text = L10n.T("Understanding your request…");
                try { await pendingRoute; } catch (OperationCanceledException) when (generation != ownerGeneration) { return false; } catch { }
            }
            source = context; var sourceScope = scope;
            if (library is not ILocalAgentLibrary agentLibrary || sourceScope is null || installation?.Found != true || installation.Account == AgentAccountState.SignedOut || ownerGeneration != generation) return false;
            conversations = agentLibrary;
            requestSource = source;
            var agent = (AgentPicker.SelectedItem as AgentHarness)!;
            requestCard = preparedCard;
            preparedCard = null;
            if (pendingUndo is not null) pendingUndo.NewerReplyAccepted = true;
            pendingUndo = null;
            ReviewQueue.Invalidate();
            var completedUndo = requestCard is null ? await undo.RequestForThreadAsync(library, conversation?.Id) : null;
            if (ownerGeneration != generation) return false;
            PendingTurn.IsVisible = true; Progress.IsVisible = true; EarlierButton.IsEnabled = false; UpdateAvailability();
            if (preparedBookEdit is null) preparedBookEdit = (QuestionText.Text.Trim(), DraftFingerprint());
            var completedSnapshot = requestCard is null ? await BookEditSnapshot.CaptureAsync(library as ILocalBookEditLibrary, completedUndo!.Value.Event, ownerCts!.Token) : null;
            if (ownerGeneration != generation) return false;
            if (completedSnapshot is not null && !HasPendingBookEdit(ownerGeneration)) return false;
            var replacementPrepared = false;
            if (requireReplacement && !examplesReplaced)
            {
                var replacement = await examples.RequestAsync(() => true);
                if (ownerGeneration != generation)
                {
                    if (replacement.Replacement is { Error: null, Replaced: true, Content: { } content } route)
                        await undo.RestoreCanceledReplacementAsync(library, route.ConversationId, route.UserTurn, route.EventType, content, route.RequestText, route.RequestHash, completedSnapshot?.RunId, route.AnalysisAttempt);
                    return false;
                }
                if (replacement.Replacement is { Error: null, Replaced: true, Content: { } replaced } replacedRoute)
                {
                    var response = JsonSerializer.Serialize(new LocalAgentResponse("update-chapter", null, T(examples.Kind == "examples" ? "Example" : "Rule"), replaced, null), JsonDefaults.Indented);
                    conversations.RecordCorrectionVisible(replacedRoute.UserContent!, response, replacedRoute.EventType!, replacedRoute.RequestText!, replacedRoute.RequestHash!, replacedRoute.ConversationId);
                    completedUndo = new UndoReplyRequest(replacedRoute.EventType!, replacedRoute.RequestText!, replacedRoute.RequestHash!, replacementPrepared: true, analysisAttempt: replacedRoute.AnalysisAttempt);
                    replacementPrepared = true;
                }
                else if (replacement.IgnoreTemplateValidation)
                {
                    FileComparer = new DraftComparer(examples.After, DraftFingerprint());
                    caps[examples.Key] = examples.After;
                }
                else return false;
            }
            var question = BuildQuestion(); if (ownerGeneration != generation) return false;
            if (string.IsNullOrWhiteSpace(question)) return false;
            var replyDirect = ReplyText.SelectedText;
            if (string.IsNullOrWhiteSpace(replyDirect)) replyDirect = ReplyText.Text;
            if (ownerGeneration != generation)
            {
                if (replacementPrepared)
                    await undo.RestoreCanceledReplacementAsync(library, conversation?.Id, ConversationThread.LatestUserTurn(history), completedUndo!.Value.EventType, replyDirect!, completedUndo.Value.RequestText, completedUndo.Value.RequestHash, completedSnapshot?.RunId, completedUndo.Value.AnalysisAttempt);
                return false;
            }
            ReplyText.IsVisible = true;
            var capturedSettings = confirmedSettings ?? await CaptureChatSettingsAsync(source);
            if (capturedSettings is null)
            {
                if (ownerGeneration == generation && source is not null)
                {
                    await RestorePreparedBookEditAsync(ownerGeneration);
                    StatusText.Text = L10n.T("Could not prepare the chapter context.");
                }
                return false;
            }
            if (ownerGeneration != generation)
            {
                if (replacementPrepared)
                    await undo.RestoreCanceledReplacementAsync(library, conversation?.Id, ConversationThread.LatestUserTurn(history), completedUndo!.Value.EventType, replyDirect!, completedUndo.Value.RequestText, completedUndo.Value.RequestHash, completedSnapshot?.RunId, completedUndo.Value.AnalysisAttempt);
                return false;
            }
            if (!IsAttachedPlot(replyDirect, source)) finalChoice = replyDirect; ReplyText.IsVisible = true;
            var replyUntracked = ReplyText.SelectedText;
            if (string.IsNullOrWhiteSpace(replyUntracked)) replyUntracked = ReplyText.Text;
            if (ownerGeneration != generation)
            {
                if (replacementPrepared)
                    await undo.RestoreCanceledReplacementAsync(library, conversation?.Id, ConversationThread.LatestUserTurn(history), completedUndo!.Value.EventType, replyDirect!, completedUndo.Value.RequestText, completedUndo.Value.RequestHash, completedSnapshot?.RunId, completedUndo.Value.AnalysisAttempt);
                return false;
            }
            if (!IsAttachedPlot(replyUntracked, source)) finalChoice = replyUntracked;
            StatusText.Text = L10n.T("Preparing the conversation…");
            var storedQuestion = requestSource is not null && requestSource.WholeChapter
                ? string.Format(CultureInfo.CurrentCulture, L10n.T("Whole chapter attached{0}."), scope.AttachmentSuffix()) + Environment.NewLine + QuestionText.Text.Trim()
                : requestSource is not null
                    ? string.Format(CultureInfo.CurrentCulture, L10n.T("Passage 1 of {0} attached{1}."), Math.Max(1, requestSource.PassageNumber),
                        scope.AttachmentSuffix()) + Environment.NewLine + QuestionText.Text.Trim()
                    : QuestionText.Text.Trim();
            capturedSettings = capturedSettings with { StoredQuestion = storedQuestion };
            if (ownerGeneration != generation)
            {
                if (replacementPrepared)
                    await undo.RestoreCanceledReplacementAsync(library, conversation?.Id, ConversationThread.LatestUserTurn(history), completedUndo!.Value.EventType, replyDirect!, completedUndo.Value.RequestText, completedUndo.Value.RequestHash, completedSnapshot?.RunId, completedUndo.Value.AnalysisAttempt);
                return false;
            }
            requestSource = source;
            started = true;
            var selectedIntent = selectedIntentFor(Action);
            requestResolved = requestRoute?.Normalized()
                ?? ResolvedPlan(Action, bookQuestion: false, selectedIntent, requestSource?.WholeChapter == true, null);
            requestBook = false;
            if (requestResolved.Kind == RoutedIntentKind.Book)
            {
                if (BookAnalysisRequested is null || sourceScope.Kind != LocalAgentScope.SeriesKind)
                    throw new InvalidOperationException(L10n.T("Full-book answers are unavailable in this library."));
                profileExchange = new ExecutionProfileExchange<AgentHarness>(this);
                requestBook = true;
                requestContent = question;
                return await FinishBookRequestAsync(agent, Action, question, selectedIntent, requestResolved, profileExchange, ownerGeneration, BookAnalysisRequested, suppressReplay: false, capturedSettings with { StoredQuestion = ApplyBookRequest(capturedSettings.StoredQuestion) });
            }
            var completedPlanGeneration = requestResolved.Generation;
            if (ownerGeneration != generation)
            {
                if (replacementPrepared)
                    await undo.RestoreCanceledReplacementAsync(library, conversation?.Id, ConversationThread.LatestUserTurn(history), completedUndo!.Value.EventType, replyDirect!, completedUndo.Value.RequestText, completedUndo.Value.RequestHash, completedSnapshot?.RunId, completedUndo.Value.AnalysisAttempt);
                return false;
            }
            var completedRetainedScope = retainedScope;
            var completedRetainedContext = retainedContext;
            var settingsForGeneration = capturedSettings;
            var completedPrepared = preparedAnalysis;
            var cts = ownerCts; var timeout = new System.Timers.Timer(TimeSpan.FromSeconds(Math.Max(1, settingsForGeneration.RequestTimeoutMinutes) * 60.0)) { AutoReset = false };
            timeout.Elapsed += (_, _) => UIThreadAssert(() => { if (generation == ownerGeneration && !cts!.IsCancellationRequested) { StatusText.Text = L10n.T("The agent request timed out. The conversation is still open."); Cancel(); } });
            timeout.Start();
            LocalAgentTurn completed;
            try
            {
                var model = await JsonSerializer.DeserializeAsync<LocalAgentModelContract>(testAgentStream ?? settingsForGeneration.Agent.Transport.CreateResultStream(testReply)!,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true }, cts!.Token) ?? throw new InvalidOperationException(L10n.T("The agent returned an empty reply."));
                var reusablePreparedAnalysis = completedPrepared is not null
                    && completedPlanGeneration == this.prepareCancellation?.Generation
                    && this.prepareCancellation.BeginApply(ownerGeneration);
                if (!reusablePreparedAnalysis)
                    model = model with { Kind = "read" };
                var responseValidator = updateResponseValidator ?? ((_, _) => (true, ""));
                var modelForStorage = model;
                var validated = await UpdateValidationCoordinator.ValidateAndAssignAsync(
                    ownerGeneration,
                    () => ownerGeneration == generation && requestSource == source,
                    () => responseValidator(modelForStorage, sourceScope),
                    ownerCts!.Token);
                (bool Accepted, string Message) = validated.Result;
                if (!validated.CurrentBeforeCallback || ownerGeneration != generation || requestSource != source)
                    return false;
                var storedKind = this.prepareCancellation is not null ? "update-book" : model.Kind;
                if (selectedIntent is not AgentProfileKind.Read and not
                    AgentProfileKind.Prepare || (!Accepted && this.prepareCancellation is null))
                {
                    var applied = JsonSerializer.Serialize(model with { Kind = AgentResponseTransport.KindForPlot(storedKind) }, JsonDefaults.Indented);
                    var result = Accepted ? await (library as ILocalProposalWorkLibrary)!.StoreFileChangeProposalIfCurrentAsync(
                        ownerGeneration,
                        settingsForGeneration.Timeline.Id,
                        settingsForGeneration.Workflow.Id,
                        settingsForGeneration.Agent.Id,
                        () => ownerGeneration == generation && requestSource == source,
                        branch => library is ILocalAgentLocatorLibrary locators
                            ? locators.GetAgentConversationByLocatorAsync(sourceScope.Locator(), branch, cts!.Token)
                            : library.GetAgentConversationAsync(sourceScope.BookId!.Value, branch, cts!.Token),
                        async (branch, ct) => this.prepareCancellation is not null || library is not ILocalAgentLocatorLibrary locators
                            ? await library.CreateAgentConversationAsync(this.prepareCancellation?.Target.BookId ?? sourceScope.BookId!.Value, this.prepareCancellation?.Timeline.Id ?? settingsForGeneration.Timeline.Id, this.prepareCancellation?.Workflow.Id ?? settingsForGeneration.Workflow.Id, this.prepareCancellation is null ? settingsForGeneration.Agent.Id : "codex", branch, TextSource.Snapshot((await library.GetChapterEditAsync(sourceScope.BookId!.Value, sourceScope.ChapterId!.Value, ct))?.Markdown ?? "", "untrusted-book"), ct)
                            : await locators.CreateAgentConversationForLocatorAsync(sourceScope.Locator(), this.prepareCancellation?.Target ?? sourceScope.Target(), this.prepareCancellation?.Timeline.Id ?? settingsForGeneration.Timeline.Id, this.prepareCancellation?.Workflow.Id ?? settingsForGeneration.Workflow.Id, this.prepareCancellation is null ? settingsForGeneration.Agent.Id : "codex", branch, TextSource.Snapshot((await library.GetChapterEditAsync((await library.GetChapterAsync(sourceScope.ChapterId!.Value, ct))!.BookId, sourceScope.ChapterId.Value, ct))?.Markdown ?? "", "untrusted-book"), ct),
                        async (branchConversationId, ct) => { if (this.prepareCancellation is ChapterExtractionPurpose extraction) await ChapterExtraction.FailClaimedIfCurrentAsync(library, extraction, branchConversationId, sourceScope.BookId!.Value, sourceScope.ChapterId!.Value, ct); },
                        conversationId => LatestBookEditProposal(conversationId, storedQuestion, question, applied, capturedSettings),
                        (branchConversationId, ct) => completedRetainedScope is null
                            ? Task.FromResult(false)
                            : RetainPreviousFileProposalsInBranchAsync(completedRetainedContext!.Chapter.Id, branchConversationId, ownerGeneration, ct),
                        cts!.Token)
                    : ConversationThread.StoredProposal.Rejected;
                    if (result.Invalidated || ownerGeneration != generation)
                        return false;
                    if (result.Stored && completedRetainedScope is not null && requestSource is not null)
                        durableProposals = await library.ListCurrentProposalsForPassageAsync(requestSource.Chapter.Id, cts.Token);
                    if (result.Stored) { var v = await undo.RequestForThreadAsync(library, result.ConversationId); if (v is not null) { var a = v.Value; v = a with { BookEditSnapshot = completedSnapshot }; conversations.RecordVisible(result.UserContent!, result.AssistantContent!, a.EventType, a.RequestText, a.RequestHash, result.ConversationId); completedUndo = v; } }
                    if (this.prepareCancellation is null)
                        completed = Accepted ? ConversationThread.StoredProposal.Accepted(result.ConversationId) : ConversationThread.StoredProposal.Rejected;
                    else if (result.Stored)
                        completed = ConversationThread.StoredProposal.Accepted(result.ConversationId);
                    else if (Accepted)
                        return false;
                    else
                        try
                        {
                            completed = await localThreads.AppendFailedBookUpdateAsync(
                                library,
                                localThreadScope,
                                turn => PreviewGeneratedAsync(turn, DraftFingerprint(), ownerGeneration),
                                ownerGeneration,
                                () => ownerGeneration == generation,
                                BookQuestionRoute.ModelStates.RetainedPreview,
                                ConversationThread.UnsureBookUpdateMessage,
                                preparedQuestion: storedQuestion,
                                preparedResponse: applied,
                                conversationId: conversation?.Id,
                                cancellation: cts!.Token);
                        }
                        catch when (generation == ownerGeneration)
                        {
                            return false;
                        }
                    if (result.Invalidated || generation != ownerGeneration)
                        return false;
                    if (this.prepareCancellation is not null
                        && requestSource?.Chapter is { } chapter
                        && result.ConversationId.HasValue)
                        await ChapterExtraction.CommitAsync(library!, chapter.BookId, chapter.Id, result.ConversationId.Value, $"{this.prepareCancellation.Timeline.Id}-{ownerGeneration}", DraftFingerprint());
                }
                else
                {
                    var completedPreview = requestSource is not null
                        ? await library.SavePendingAsync(requestSource.Id, DraftFingerprint(), storedQuestion, question, JsonSerializer.Serialize(model with { Kind = NormalizeModelKind(model.Kind, Action, source?.WholeChapter == true) }), capturedSettings.Timeline.Id, capturedSettings.Workflow.Id, capturedSettings.Agent.Id, ownerCts!.Token, capturedSettings.RequestBudget) : null;
                    if (preparedBookEdit is not null && completedPreview is { ConversationId: { } editorConversationId })
                    {
                        conversations.RecordVisible(storedQuestion, JsonSerializer.Serialize(model with { Kind = NormalizeModelKind(model.Kind, Action, source?.WholeChapter == true) }), SelectedUndoEvent(Action), question, preparedBookEdit.Value.RequestHash, editorConversationId);
                        var promotedUndo = (await undo.RequestForTurnAsync(library, editorConversationId, editorConversationId, null, storedQuestion, ownerCts.Token))!.Value;
                        promotedUndo = promotedUndo with { BookEditSnapshot = completedSnapshot, RequestText = preparedBookEdit.Value.RequestText, PopulatesComposer = preparedBookEdit.Value.PopulatesComposer };
                        if (preparedBookEdit.Value.Fingerprint == completedPreview.Fingerprint)
                            completedUndo = promotedUndo with { ReplyText = completedPreview.Editor };
                        else
                        {
                            await undo.SupersedeWithPromotedDraftAsync(library, promotedUndo, ownerCts.Token);
                            RetainInUndo();
                        }
                    }
                    completed = ConversationThread.StoredProposal.Rejected;
                }
            }
            catch (OperationCanceledException) when (cts!.IsCancellationRequested)
            {
                if (replacementPrepared)
                    await undo.RestoreCanceledReplacementAsync(library, conversation?.Id, ConversationThread.LatestUserTurn(history), completedUndo!.Value.EventType, replyDirect!, completedUndo.Value.RequestText, completedUndo.Value.RequestHash, completedSnapshot?.RunId, completedUndo.Value.AnalysisAttempt);
                if (generation != ownerGeneration)
                    return false;
                throw;
            }
            finally { timeout.Stop(); timeout.Dispose(); }
            if (ownerGeneration != generation) return false;
            if (!completed.ReplaceDraftAndIgnorePreview) finalChoice = replyDirect;
            var validAnalysis = true;
            if (preparedAnalysis.HasValue && completed.AgentSucceeded)
            {
                var prepared = preparedAnalysis.Value; preparedAnalysis = null;
                validAnalysis = prepared.Kind == "completed-book-edit";
                if (!DraftFingerprint().Equals(prepared.Kind))
                {
                    FileComparer = new DraftComparer(prepared.Question, DraftFingerprint());
                    caps[prepared.Kind] = prepared.Question;
                }
            }
            if (ownerGeneration != generation) return false;
            var restored = UndoActive(source);
            if (!restored)
            {
                if (!completed.ReplaceDraftAndIgnorePreview)
                    FileComparer = new DraftComparer(replyDirect, DraftFingerprint());
                else if (source is null && ActiveBookQuestionRoute() is { State: BookQuestionRoute.ModelStates.RetainedPreview } retainedRoute && retainedScope is not null
                    && localThreads.VerifyPreviewProvenance(previewProvenance, completed.ConversationId, DraftFingerprint(), retainedRoute.ConversationRequestSequence))
                    await PreviewGeneratedAsync(history[^1], DraftFingerprint(), ownerGeneration);
                else
                    RetainInUndo();
            }
            if (ownerGeneration != generation) return false;
            var stored = library is not null && completed.ConversationId.HasValue
                ? (await conversations.GetThreadAsync((await library.GetChapterAsync(source?.Chapter.Id ?? sourceScope.ChapterId!.Value, ownerCts!.Token))!.BookId, completed.ConversationId.Value, ownerCts.Token))?.Turns ?? [] : [..history];
            if (ownerGeneration != generation) return false;
            if (!validAnalysis)
            {
                await FailureRecovery.CancelAndMaybeRestoreAsync(OperateChatAsync, library, completed.ConversationId, preparedAnalysis!.Value.Kind, ownerGeneration);
                if (generation != ownerGeneration) return false;
                stored = library is not null && completed.ConversationId.HasValue
                    ? (await conversations.GetThreadAsync((await library.GetChapterAsync(source?.Chapter.Id ?? sourceScope.ChapterId!.Value, ownerCts!.Token))!.BookId, completed.ConversationId.Value, ownerCts.Token))?.Turns ?? [] : [..history];
                AddFailure(stored, L10n.T("The full-book findings do not support a safe chapter edit. No reference was changed."));
                QuestionText.Text = string.Empty;
                QuestionText.ClearUnsent();
            }
            else if (history.Count == 0)
            {
                AddFailure(stored, L10n.T(completed.AgentSucceeded ? "The agent replied without visible text. No proposal was created." : "The agent timed out. Reconnect or increase the chat timeout in Settings."));
            }
            StatusText.Text = completed.ChapterUnchanged == true ? L10n.T("No chapter change is ready.")
                : completed.BookChanged == true ? L10n.T("Book update ready. Preview and accept it.")
                : completed.AgentSucceeded
                    ? (source is null && requestBook ? L10n.T("Answer ready.") : L10n.T("Reply ready."))
                    : L10n.T("ℹ The agent timed out. Reconnect or increase the chat timeout in Settings.");
            completedUndo ??= library is null || source is null ? null : await undo.RequestForTurnAsync(library, completed.ConversationId, source.Chapter.Id);
            if (completedUndo is not null && completedSnapshot is not null)
            {
                var a = completedUndo.Value;
                completedUndo = a with { BookEditSnapshot = await BookEditSnapshot.AttachNewCreationAsync(library as ILocalBookEditLibrary, a.EventType, completedSnapshot, ownerCts.Token) };
                await undo.PersistSnapshotIfCurrentAsync(library, sourceScope.BookId!.Value, ownerCts.Token);
            }
            undoRequest = completedUndo;
            UpdateUndoState();
            if (stored.Count > 0) QueueStoredReports(stored, ownerGeneration); else availableReports.Clear();
            RenderPendingProposals(stored, source?.PassageFingerprint, completed.ConversationId, ownerGeneration); RenderReports(); ShowTurn(null);
            ProposalGroup.IsExpanded = changedGroups.Count > 0;
            retainTruncation = IsHistoryTruncated && limitResetGeneration != ownerGeneration;
            return true;
        }
        catch (OperationCanceledException) when (ownerCts?.IsCancellationRequested == true)
        {
            if (requestCard is not null)
            {
                PendingTurn.IsVisible = false;
                var response = JsonSerializer.Serialize(new LocalAgentResponse("unsure-card", ThreadStatus.Failed, "", ConversationThread.CanceledGenerationMessage, [], ReplayTurnVersion: 2), JsonDefaults.Indented);
                cardPreview = requestCard.Value.Editor;
                conversations!.RecordCorrectionVisible(requestCard.Value.UserContent, response, JsonSerializer.Serialize(requestCard.Value.ModelRequest, JsonDefaults.Indented), requestCard.Value.Fingerprint, requestCard.Value.Draft, requestCard.Value.Checkpoint, requestCard.Value.Generation, requestCard.Value.ConversationId);
                await FailCardAsync(requestCard.Value.Fingerprint, requestCard.Value.ConversationId, response);
            }
            StatusText.Text = L10n.T("Request stopped. No proposal created.");
            throw;
        }
        catch (Exception ex) when (ownerGeneration == generation)
        {
            var window = ConversationThread.FailureWindow(history, started, requestSource is not null);
            try
            {
                var checkpointBounded = await BookEditRecovery.FailPreparedBookEditAsync(library, preparedBookEdit, requestRoute, started, DraftFingerprint(),
                    (route, draft, ct) => localThreads.AppendQuestionChecklistAsync(library!, route, routed => SnapshotFingerprint(scope ?? LocalAgentScope.From(requestSource ?? source!)) == routed.Fingerprint && draft() != routed.Draft, BookState(draft), draft, ownerGeneration, () => ownerGeneration == generation, ownerCts!.Token));
                if (started && generation == ownerGeneration && !checkpointBounded
                    && localThreads.RouteCheckpointReplayFailed(CheckpointReplayDirectionForFailure(ex, requestResolved)))
                    await HandleBookEditCheckpointFailureAsync(requestResolved!, question: true);
            }
            catch when (generation != ownerGeneration)
            {
                return false;
            }
            if (generation != ownerGeneration) return false;
            await RestorePreparedBookEditAsync(ownerGeneration);
            if (library is not null && started)
                history = [..await ConversationThread.LoadFailedWindowAsync(library, scope ?? LocalAgentScope.From(requestSource ?? source!),
                    async ct => (await conversations!.GetThreadAsync((await library.GetChapterAsync(requestSource?.Chapter.Id ?? source!.Chapter.Id, ct))!.BookId, conversation!.Id, ct))!.Turns, window, ownerCts!.Token)];
            PendingTurn.IsVisible = false;
            var clean = new string((ex.Message ?? "").Where(c => c is '\r' or '\n' or '\t' || !char.IsControl(c)).ToArray());
            var raw = string.IsNullOrWhiteSpace(clean) ? ex.GetType().Name : clean;
            var restore = generation == ownerGeneration && raw.Length <= 3000 && raw.Contains("Restore or Archive", StringComparison.OrdinalIgnoreCase) ? raw : null;
            if (requestBook && restore is null)
            {
                if (!localThreads.AcceptsTextEdits(replyText: false, library, conversation?.Id, DraftFingerprint(), () => ownerGeneration == generation))
                    return false;
                history = [..await localThreads.AppendPlainFailureAsync(library!, scope ?? LocalAgentScope.From(requestSource ?? source!), async ct =>
                    (await conversations!.GetThreadAsync((await library!.GetChapterAsync(requestSource?.Chapter.Id ?? source!.Chapter.Id, ct))!.BookId, conversation!.Id, ct))!.Turns,
                    requestContent ?? QuestionText.Text.Trim(), L10n.T("Could not finish the request."), BookQuestionRoute.ModelStates.Failed, ownerGeneration, () => ownerGeneration == generation, ownerCts!.Token)];
            }
            else if (library is not null && preparedBookEdit is not null)
            {
                if (!localThreads.AcceptsTextEdits(replyText: false, library, conversation?.Id, DraftFingerprint(), () => ownerGeneration == generation))
                    return false;
                var failedWindow = history.ToList();
                conversations!.InterruptActiveCorrection(failedWindow, preparedBookEdit.Value.Question, preparedBookEdit.Value.RequestText, restore ?? ConversationThread.VisibleGenerationMessage, conversation!.Id);
                history = [.. failedWindow];
                AddFailure(failedWindow, restore ?? ConversationThread.VisibleGenerationMessage);
            }
            else if (!restore.HasFailedVisibleTranscript())
            {
                if (!localThreads.AcceptsTextEdits(replyText: false, library, conversation?.Id, DraftFingerprint(), () => ownerGeneration == generation))
                    return false;
                var failure = new LocalAgentResponse("unsure-feedback", ThreadStatus.Failed,
                    restore ?? ConversationThread.VisibleGenerationMessage, null, []);
                var assistant = JsonSerializer.Serialize(failure, JsonDefaults.Indented);
                RecordCapturedExchange(requestContent ?? QuestionText.Text.Trim(), assistant);
                conversations?.RecordVisible(requestContent ?? QuestionText.Text.Trim(), assistant);
                if (source is not null && library is not null && conversation is not null)
                    _ = library.AppendTurnAsync(conversation.Id,
                        restore is null ? CancellationToken.None : CancellationToken.None,
                        role: "user", prompt: requestContent ?? QuestionText.Text.Trim(),
                        draftFingerprint: DraftFingerprint());
                AddFailure(history, restore ?? ConversationThread.VisibleGenerationMessage);
            }
            retainTruncation = history.Count == ConversationThread.ModelWindowSize && conversations is not null && (conversations.VisibleThreadId == conversation?.Id || (!started && conversations.IsClosedTranscript && conversations.ClosedThreadId == conversation?.Id)) && limitResetGeneration != ownerGeneration;
            ShowTurn(null);
            StatusText.Text = restore ?? L10n.T(requestBook ? "The request did not finish. It is in this conversation." : "The agent request did not finish. It is in this conversation.");
            return false;
        }
        finally
        {
            requestBook = false;
            if ((ownerGeneration == generation || requestCard is not null) && ownerCts is not null)
            {
                ResetControl(ownerCts, retainTruncation);
                UpdateUndoState();
                RenderPendingProposals(null, completed: requestCard?.Fingerprint);
                RenderReports();
                UpdateAvailability();
            }
        }
        }, requireReplacement);
    }

    private void RefreshHistory(Guid? select = null) => RenderConversation();

    private void ShowTurn(LocalAgentTurn? turn) => RenderConversation();

    private void Agent_Changed(object? sender, SelectionChangedEventArgs e)
    { if (!changing) RefreshModel(); }
    private void Action_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (changing) return;
        FilterTargets();
        QuestionText.Text = DefaultQuestion(Action);
        UpdateAvailability();
    }
    private void Target_Changed(object? sender, SelectionChangedEventArgs e) => UpdateAvailability();
    private void TargetSearch_Changed(object? sender, TextChangedEventArgs e)
    { if (!changing && TargetPicker is not null) FilterTargets(); }
    private void Attach_Click(object? sender, RoutedEventArgs e) => ContextAttachmentRequested?.Invoke();
}
