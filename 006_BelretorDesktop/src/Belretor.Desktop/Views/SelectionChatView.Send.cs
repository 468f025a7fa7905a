/*
 * Runs the chat panel's request flow: it attaches a passage or scope, probes the chosen agent,
 * works out when a message may be sent, then sends it and records the reply. Attaching or clearing
 * calls InvalidatePendingRequest, which bumps `generation` and cancels the shared token sources.
 * An in-flight SendAsync checks `generation`, the library and the thread id after each await
 * through IsCurrent, so superseded work stops touching the view. UpdateAvailability turns the
 * shared flags (`operation`, `preparingScope`, `checking`, `loadingHistory`, `changingThread`,
 * `historyError`) and `installation` into enabled, visible and readiness states, so the code that
 * sends or probes calls it after each flag change.
 */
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
    /// <summary>
    /// Re-applies every localized label, tooltip and automation name, so it can run again after the
    /// language changes.
    /// </summary>
    private void Translate()
    {
        // Calls can come from off the UI thread, so the method re-posts itself to the dispatcher
        // and returns instead of touching controls directly.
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
        // `changing` stays set while the action choices are rebuilt, so Action_Changed ignores the
        // selection change and does not overwrite the question with a default. The old value is
        // restored rather than false, so an outer caller that had already set it keeps it set.
        var restoring = changing;
        changing = true;
        try { LiveTranslation.Choices(ActionPicker); }
        finally { changing = restoring; }
        UpdateAvailability();
    }

    /// <summary>
    /// Invalidates first, so late results see a new generation, then settles the cancelled request
    /// without awaiting it and drops the `operation` token so UpdateAvailability no longer treats
    /// the view as busy.
    /// </summary>
    public void Cancel() { InvalidatePendingRequest(); _ = SettleCancelledAsync(); operation = null; }
    /// <summary>
    /// Unlike Cancel, this awaits StopRequestAsync so shutdown can wait for the running request to
    /// stop.
    /// </summary>
    public async Task SettleForShutdownAsync() { InvalidatePendingRequest(); await StopRequestAsync(); }
    /// <summary>
    /// Every attach, clear and cancel passes through here. Incrementing `generation` makes each
    /// running SendAsync fail its IsCurrent check. The probe, history and request token sources are
    /// cancelled, and the probe and history ones are set to null. The busy flags are reset.
    /// </summary>
    private void InvalidatePendingRequest()
    {
        ForgetUnconfirmedBookEdit();
        generation++; expandedProposalGroups.Clear(); availableReports.Clear(); removedSelection = null; preparedBookEdit = null; ClearRoute();
        ClearAttachedContext(); ReviewQueue.Invalidate();
        preparingScope = false; operation?.Cancel(); connection?.Cancel(); historyRead?.Cancel(); connection = null; historyRead = null;
        checking = loadingHistory = changingThread = false;
    }

    /// <summary>
    /// Cancel first, so nothing in flight writes into the view, then drop the library, scope,
    /// conversation and cached lists and blank every text area, leaving the panel with no scope
    /// attached.
    /// </summary>
    public void ClearScope()
    {
        Cancel(); preparingScope = false; rememberedBookEdit = null; ResetThreadUi();
        conversation = null; earlier = null; library = null; context = null; scope = null; history = []; references = []; durableProposals = [];
        RetainedProposals.IsVisible = false; installation = null; PassageText.Text = QuestionText.Text = ReplyText.Text = ScopeText.Text = SourceText.Text = StatusText.Text = string.Empty;
        ScopePicker.Content = L10n.T("Scope"); ConnectionText.Text = string.Empty; ConnectionText.IsVisible = RequestTools.IsExpanded = false;
        PendingTurn.IsVisible = PassageCard.IsVisible = ScopeText.IsVisible = ScopeSummary.IsVisible = false; RenderConversation(); UpdateAvailability();
    }

    /// <summary>
    /// The scope is derived from the passage and the composer is focused, so the caller only
    /// supplies the passage and the action.
    /// </summary>
    public Task AttachAsync(ILocalLibrary sourceLibrary, LocalPassageContext passage, string action, bool preserveQuestion = false) =>
        SetScopeAsync(LocalAgentScope.From(passage), passage, action, sourceLibrary, preserveQuestion, focusComposer: true);

    /// <summary>
    /// Always passes "ask", because a bare scope has no passage to extract from or update.
    /// </summary>
    public Task AttachScopeAsync(ILocalLibrary sourceLibrary, LocalAgentScope selectedScope,
        LocalPassageContext? source, bool preserveQuestion, bool focusComposer = true) =>
        SetScopeAsync(selectedScope, source, "ask", sourceLibrary, preserveQuestion, focusComposer);

    /// <summary>
    /// Resets all scope-bound state before loading the new scope, so references, proposals and
    /// history from the previous scope cannot leak into the new one.
    /// </summary>
    private async Task AttachScopeCoreAsync(ILocalLibrary sourceLibrary, LocalAgentScope selectedScope,
        LocalPassageContext? passage, bool preserveQuestion, string action, bool focusComposer = true)
    {
        InvalidatePendingRequest();
        library = sourceLibrary;
        scope = selectedScope;
        context = null;
        history = [];
        references = [];
        durableProposals = [];
        RetainedProposals.IsVisible = false;
        ReviewQueue.Invalidate();
        installation = null;
        ConversationHistory.ItemsSource = null;
        // With preserveQuestion the typed text survives the switch, but ClearUnsent still runs in
        // both cases.
        if (!preserveQuestion)
            QuestionText.Text = string.Empty;
        QuestionText.ClearUnsent();
        SourceText.Text = StatusText.Text = ReplyText.Text = ScopeText.Text = string.Empty;
        PassageText.Text = passage?.Passage ?? string.Empty;
        PassageCard.IsVisible = ScopeText.IsVisible = true;
        PassageCard.IsExpanded = false;
        // The header names the kind of selection only. The passage text stays in a collapsed card
        // until it is opened.
        PassageCard.Header = passage is null
            ? string.Format(L10n.T("{0}. Mention a specific passage, or attach one."), L10n.T("Scope"))
            : string.Format(L10n.T("{0}. Passage text stays hidden until you open it."),
                passage.WholeChapter ? L10n.T("Whole chapter selected") : L10n.T("Passage selected"));
        PendingTurn.IsVisible = false;
        // Without a passage only "ask" is meaningful, so the requested action is ignored. Action
        // is set before FilterTargets, because the target list depends on it.
        Action = passage is null ? "ask" : action;
        FilterTargets();
        await RefreshScopeLabelAsync();
        // Whole-chapter passages get a hint that they are context only. It is skipped while a
        // scope is being prepared, so that flow keeps its own status.
        if (passage?.WholeChapter == true && !preparingScope)
            StatusText.Text = L10n.T("This whole chapter is only context for general questions. Mention a passage for exact editing.");
        if (!preparingScope)
            ContextControlsHost.IsVisible = true;
        RenderConversation();
        UpdateAvailability();
        // Focus is set before the probe and again after it returns, so the composer holds focus
        // once the awaited check finishes.
        if (focusComposer) QuestionText.Focus();
        await CheckConnectionAsync();
        if (focusComposer) QuestionText.Focus();
    }

    /// <summary>
    /// Shows a label and a summary for the current scope. Library and scope are captured first, and
    /// after each await the method returns if either has changed, so a slow lookup for an old scope
    /// cannot overwrite the new one.
    /// </summary>
    private async Task RefreshScopeLabelAsync()
    {
        var selected = scope;
        var sourceLibrary = library;
        if (selected is null || sourceLibrary is null) return;
        // An attached passage supplies its own label. Otherwise the book or series title is looked
        // up with a 15-second limit. First throws if no title matches, and that exception reaches
        // the awaiting caller.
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
        // The summary is built only for a bare scope. It lists the scope's books in SortOrder and
        // sums their chapter counts. For example, a series scope over books "A" (3 chapters) and
        // "B" (4 chapters) reads "A, B · 7 saved chapters…". With a BookId, only that book is
        // counted.
        if (context is null)
        {
            var books = (await sourceLibrary.ListBooksAsync().WaitAsync(TimeSpan.FromSeconds(15)))
                .Where(b => b.SeriesId == selected.SeriesId && (!selected.BookId.HasValue || selected.BookId.Value == b.Id))
                .OrderBy(b => b.SortOrder).ToArray();
            var chapterCount = 0;
            // Chapter lists are read one book at a time and, unlike the title lookups, without a
            // timeout.
            foreach (var book in books) chapterCount += (await sourceLibrary.ListChaptersAsync(book.Id)).Count;
            if (scope != selected || library != sourceLibrary) return;
            ScopeSummary.Text = L10n.F("{0} · {1:N0} saved chapters. Analysis starts when you ask.",
                string.Join(", ", books.Select(b => b.Title)), chapterCount);
        }
    }

    /// <summary>
    /// Scope buttons carry their kind in Tag. Only a string Tag raises ScopeRequested, after the
    /// flyout closes.
    /// </summary>
    private void Scope_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string kind })
        {
            ScopePicker.Flyout?.Hide();
            ScopeRequested?.Invoke(kind);
        }
    }

    /// <summary>
    /// "ask" starts empty. Any "update-" action gets the update prompt, and every other action gets
    /// the extract prompt.
    /// </summary>
    private static string DefaultQuestion(string action) => action == "ask" ? ""
        : L10n.T(action.StartsWith("update-", StringComparison.Ordinal)
            ? "Update the chosen reference using evidence from this passage. Preserve its other details."
            : "Extract references supported by this passage. Leave unknown details blank.");

    /// <summary>
    /// Probes whether the selected agent is installed and signed in. Each call cancels the previous
    /// probe and stores its own token source in `connection`. After awaits it proceeds only while
    /// `connection` still refers to that source, so an older probe finishing late cannot overwrite
    /// a newer result.
    /// </summary>
    private async Task CheckConnectionAsync(bool force = false)
    {
        connection?.Cancel();
        using var cancel = new CancellationTokenSource();
        connection = cancel;
        // With no agent selected there is nothing to probe, so `installation` keeps whatever value
        // it had.
        if (AgentPicker.SelectedItem is not AgentHarness agent) { connection = null; return; }
        probeKey = (agent.Id, preferences.PathFor(agent.Id));
        checking = true; installation = null;
        ConnectionText.IsVisible = true;
        ConnectionText.Text = L10n.T("Checking installed agents…");
        UpdateAvailability();
        try
        {
            var key = (agent.Id, preferences.PathFor(agent.Id));
            AgentInstallation result; var fresh = false;
            // A cached result is reused for five minutes unless force is set. For example, a probe
            // cached at 10:00 is reused at 10:04 and detected again at 10:06.
            if (!force && probeCache.TryGetValue(key, out var cached) && timeProvider.GetUtcNow() - cached.CheckedAt < TimeSpan.FromMinutes(5)) result = cached.Installation;
            else
            {
                // Detection is bounded to 15 seconds. A timeout surfaces as a TimeoutException and
                // falls into the general catch below.
                result = await setup.DetectAsync(agent, key.Item2, cancel.Token).WaitAsync(TimeSpan.FromSeconds(15), cancel.Token);
                fresh = true;
            }
            if (cancel.IsCancellationRequested || connection != cancel) return;
            // Only fresh results for a found agent that is not signed out are cached, so missing
            // or signed-out agents are detected again on every check.
            if (fresh && result.Found && result.Account != AgentAccountState.SignedOut) probeCache[key] = (result, timeProvider.GetUtcNow());
            // The connection line stays visible unless the agent is found and signed in.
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
            // Only the probe that is still current clears the checking state, so a superseded
            // probe cannot re-enable sending while a newer one runs.
            if (connection == cancel) { connection = null; checking = false; UpdateAvailability(); }
        }
    }

    /// <summary>
    /// Computes every control's enabled, visible and readiness state from the shared flags. It is
    /// called after each change to those flags.
    /// </summary>
    private void UpdateAvailability()
    {
        // Returns early while the controls are not yet created.
        if (SendButton is null) return;
        var busy = operation is not null;
        // Sending needs every gate at once: no pending route or other activity, a scope, an agent
        // library, a found agent that is not signed out, non-blank text and, for "update-"
        // actions, a chosen reference. Without an attached passage, the library must also hold
        // conversations.
        SendButton.IsEnabled = pendingRoute is null && !preparingScope && !busy && !checking && !loadingHistory && !changingThread && historyError is null
            && scope is not null && (context is not null || library is ILocalConversationLibrary) && library is ILocalAgentLibrary
            && installation?.Found == true && installation.Account != AgentAccountState.SignedOut && !string.IsNullOrWhiteSpace(QuestionText.Text)
            && (!Action.StartsWith("update-", StringComparison.Ordinal) || TargetPicker.SelectedItem is LocalBibleEntry);
        // Rephrase applies only to "ask" on an attached passage that is not a whole chapter.
        RephraseButton.IsVisible = Action == "ask" && context is { WholeChapter: false };
        RephraseButton.IsEnabled = RephraseButton.IsVisible && !preparingScope && !busy && !checking && library is ILocalAgentLibrary
            && installation?.Found == true && installation.Account != AgentAccountState.SignedOut
            && !loadingHistory && !changingThread && historyError is null;
        // The branches are checked in order and the first true one wins. For example, while
        // history is loading and the agent is signed out, the text reads "Loading recent
        // conversation…".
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
        // Shown only when nothing is running and one of the listed gates is unmet. Question text
        // and the conversation-library requirement are not among them.
        ReadinessText.IsVisible = !busy && !(!preparingScope && !changingThread && !checking && !loadingHistory && historyError is null && scope is not null && library is ILocalAgentLibrary
            && installation?.Found == true && installation.Account != AgentAccountState.SignedOut
            && (!Action.StartsWith("update-", StringComparison.Ordinal) || TargetPicker.SelectedItem is LocalBibleEntry));
        ConnectionActionButton.IsVisible = !busy && !checking && (installation?.Found != true || installation?.Account == AgentAccountState.SignedOut);
        // Retry appears either for a history load error or, once probing has finished, for a
        // missing or signed-out agent.
        RetryButton.IsVisible = !busy && !changingThread && (historyError is not null || (!checking && (installation?.Found != true || installation.Account == AgentAccountState.SignedOut)));
        NewChatButton.IsEnabled = ClearChatButton.IsEnabled = library is ILocalConversationLibrary && !changingThread;
        HistoryButton.IsEnabled = library is ILocalConversationLibrary && !changingThread && !busy;
        ConfirmClearButton.Content = L10n.T(busy ? "Stop, archive and start a new chat" : "Archive and start a new chat");
        NewChatButton.Content = L10n.T("New");
        ToolTip.SetTip(NewChatButton, L10n.T(busy ? "Stop and start a new chat" : "New chat"));
        EarlierButton.IsEnabled = !loadingHistory && !busy;
        // Preparing a scope counts as work, so Stop and the progress indicator appear for it as
        // well as for a running request.
        StopButton.IsVisible = Progress.IsVisible = busy || preparingScope;
        ContextControlsHost.IsEnabled = !busy && !preparingScope;
        AttachButton.IsEnabled = ScopePicker.IsEnabled = RemoveContextButton.IsEnabled = QuestionText.IsEnabled = TargetSearch.IsEnabled = TargetPicker.IsEnabled = ActionPicker.IsEnabled = AgentPicker.IsEnabled = !busy && !preparingScope;
    }

    /// <summary>
    /// Lists references the chosen "update-" action can edit. "update-character" takes only
    /// character entries; any other update action takes every entry that is not a character.
    /// </summary>
    private void FilterTargets()
    {
        var editing = Action.StartsWith("update-", StringComparison.Ordinal);
        TargetSearch.IsVisible = TargetPicker.IsVisible = RequestTools.IsVisible = editing;
        // Non-editing actions clear the selection and the list, so a hidden stale target cannot
        // satisfy the send gate.
        if (!editing)
        {
            TargetPicker.SelectedItem = null;
            TargetPicker.ItemsSource = Array.Empty<LocalBibleEntry>();
            return;
        }
        var selected = TargetPicker.SelectedItem as LocalBibleEntry;
        var query = TargetSearch.Text?.Trim() ?? "";
        // Matching ignores case against title or aliases. An empty query matches every entry of
        // the right type, because every string contains the empty string.
        var filtered = references.Where(r => (Action == "update-character" ? r.EntryType == "character" : r.EntryType != "character")
            && (r.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || r.Aliases.Contains(query, StringComparison.OrdinalIgnoreCase))).ToArray();
        TargetPicker.ItemsSource = filtered;
        // The previous selection is kept only if it survives the filter; otherwise the picker is
        // left without a selection.
        TargetPicker.SelectedItem = filtered.FirstOrDefault(e => e.Id == selected?.Id);
        if (editing && filtered.Length == 0)
            StatusText.Text = L10n.T("No matching reference. Create one first, or choose Extract.");
    }

    private async void Send_Click(object? sender, RoutedEventArgs e) => await SendAsync();
    /// <summary>
    /// Forgets the remembered book-edit question once a different question that is not a book edit
    /// is stored. Book-edit turns and a repeat of the same question leave it in place.
    /// </summary>
    private void NoteStoredTurn(string question, bool bookEdit)
    {
        if (rememberedBookEdit is null || bookEdit || question == rememberedBookEdit) return;
        rememberedBookEdit = null;
    }
    /// <summary>
    /// Turns from other conversations are ignored.
    /// </summary>
    internal void RememberStoredTurn(Guid conversationId, string question, bool bookEdit)
    {
        if (conversation?.Id == conversationId) NoteStoredTurn(question, bookEdit);
    }
    public Func<AgentWritingRequest, AgentHarness, string, string, Task<LocalBookAnalysisRun>>? BookAnalysisRequested { get; set; }
    /// <summary>
    /// The prepared analysis is consumed by the next SendAsync, which clears it, so it applies to
    /// one request only.
    /// </summary>
    public void PrepareAnalysisQuestion(string kind, string question) { preparedAnalysis = (kind, question); PrepareQuestion(question); }
    /// <summary>
    /// Sends the composed message. Preparation runs first under `preparingScope`. A plain book
    /// question may then be routed away, or the turn is saved as "running", the agent is run, and
    /// the turn is finished as complete or failed. Finally, recent history is reloaded. After every
    /// await, IsCurrent gates writes to the view, so a scope switch or cancel mid-request leaves
    /// the new state alone.
    /// </summary>
    private async Task SendAsync(bool requireReplacement = false, CapturedChatSettings? confirmedSettings = null)
    {
        // Returns silently unless the passage refreshes and every precondition holds: no request
        // running, an agent-capable library, a scope, a selected agent and a resolved install
        // path.
        if (!RefreshSelectedPassage() || operation is not null || library is not ILocalAgentLibrary store
            || library is not { } sourceLibrary || scope is not { } selected
            || AgentPicker.SelectedItem is not AgentHarness agent || installation?.Path is not { } path) return;
        var question = QuestionText.Text ?? "";
        if (string.IsNullOrWhiteSpace(question)) return;
        var version = generation;
        var threadId = conversation?.Id;
        // True only while no invalidation has happened, the library object is the same and the
        // conversation thread has not changed since the send began.
        bool IsCurrent() => version == generation && ReferenceEquals(sourceLibrary, library) && threadId == conversation?.Id;
        CapturedChatSettings settings;
        preparingScope = true;
        UpdateAvailability();
        try
        {
            if (PrepareScope is not null && !await PrepareScope())
            {
                if (IsCurrent()) StatusText.Text = L10n.T("Could not prepare the chapter context.");
                return;
            }
            // Confirmed settings are reused as given. Otherwise preferences, series guidance
            // (empty unless the library supports guidance), the model (empty if unset), the agent
            // and the path are captured once for this request.
            settings = confirmedSettings ?? new CapturedChatSettings(preferences.WritingPreferences,
                sourceLibrary is ILocalSeriesGuidanceLibrary guidance
                    ? (await guidance.GetSeriesGuidanceAsync(selected.SeriesId))?.Text ?? "" : "",
                preferences.ModelFor(agent.Id) ?? "", agent, path, SupportingLens);
            // A book question is routed first: review, extraction, Pulse and book-wide edits are confirmed before they run.
            if (confirmedSettings is null && !requireReplacement && Action == "ask" && preparedAnalysis is null
                && preparedBookEdit is null && IsCurrent() && await TryRouteBookRequestAsync(selected, question, settings)) return;
        }
        catch (Exception exception)
        {
            if (IsCurrent()) StatusText.Text = L10n.Error(exception).ToString();
            return;
        }
        finally
        {
            // Runs on every exit, including the routed and failed returns, so the controls unlock
            // before the request itself starts.
            preparingScope = false;
            UpdateAvailability();
        }
        if (!IsCurrent()) return;
        var source = context;
        // Without an attached passage the request is always "ask", whatever the picker shows.
        var action = source is null ? "ask" : Action;
        var target = TargetPicker.SelectedItem as LocalBibleEntry;
        var analysis = preparedAnalysis;
        var bookEdit = preparedBookEdit;
        // Cleared before the run starts, so a later send does not repeat the analysis or book
        // edit.
        preparedAnalysis = null;
        preparedBookEdit = null;
        var cancel = new CancellationTokenSource();
        // The turn starts as "running". Its Scope is null only for a passage request with no
        // conversation yet; every other request records the selected scope.
        var request = new ActiveRequest(store, new LocalAgentTurn(Guid.NewGuid(), source!, action, question.Trim(), "running", "",
            [], timeProvider.GetUtcNow())
        { ConversationId = conversation?.Id, Scope = conversation is null && source is not null ? null : selected }, cancel);
        activeRequest = request;
        operation = cancel;
        // An empty model string is sent as null.
        requestModel = settings.Model.Length == 0 ? null : settings.Model;
        PendingSourceText.Text = source is null ? ScopePicker.Content?.ToString() ?? "" : ScopeLabel(source);
        PendingQuestionText.Text = question.Trim();
        ReplyText.Text = "";
        PendingTurn.IsVisible = true;
        StatusText.Text = "";
        RenderConversation();
        ScrollConversation(true);
        RefreshModel();
        UpdateAvailability();
        try
        {
            // The turn is saved before the agent runs. Stored is set to true only after the save
            // succeeds, and the failure path uses it to decide whether a failed record can be
            // written over the stored turn.
            await store.SaveAgentTurnAsync(request.Turn, cancel.Token);
            request.Stored.TrySetResult(true);
            NoteStoredTurn(question, bookEdit is not null);
            // Passage requests are built from the passage, references, history and target; scope
            // requests are built from the scope. The shared fields are overlaid with `with`.
            // Continuation is allowed only for "ask" on a whole chapter.
            var writing = (source is not null
                ? SelectionRequests.Build(source, action, question, references, history, target)
                : await BuildScopeRequestAsync(selected, question)) with
            {
                RequestId = request.Turn.Id.ToString("N"),
                ConversationId = conversation?.Id,
                WritingPreferences = settings.Preferences,
                SeriesGuidance = settings.SeriesGuidance,
                ModelId = requestModel,
                RequireReplacement = requireReplacement,
                AllowContinuation = action == "ask" && source is { WholeChapter: true },
                ReferenceContextId = attachedReference,
                FindingContextId = attachedFinding,
                BookEditInstruction = bookEdit?.Instruction,
            };
            // Progress is created here on the UI thread, so updates are posted back to it. Text is
            // shown only while this request is still the active one.
            var progress = new Progress<string>(text =>
            {
                if (ReferenceEquals(activeRequest, request)) ReplyText.Text = text;
            });
            AgentReply reply;
            // A prepared book edit collects chapter edits across the book. A prepared analysis
            // hands off to BookAnalysisRequested and reports the run's state, plus its error text
            // when there is one. Every other request runs a writer.
            if (source is null && bookEdit is not null)
                reply = await BookChapterEdits.CollectAsync(sourceLibrary, runner, agent, path, writing, progress, cancel.Token);
            else if (source is null && analysis is { } prepared && BookAnalysisRequested is { } analyse)
            {
                var run = await analyse(writing, agent, path, prepared.Item1);
                reply = new AgentReply(L10n.F("Book analysis: {0}. Open Review for coverage, findings, evidence and history.",
                    L10n.T(run.State)) + (run.Error.Length > 0 ? " " + run.Error : ""));
            }
            else
            {
                // Book-aware runs read the library through the continuity tools; otherwise the plain one-turn runner.
                IAgentRunService writer = sourceLibrary is ILocalContinuityLibrary continuity && ContinuitySearch is { } search
                    && await search(sourceLibrary) is { } service
                    ? new ContinuityWritingRunService(sourceLibrary, continuity)
                    {
                        Search = service, OrdinaryRunner = runner, AnalysisRequested = BookAnalysisRequested,
                        ReportResultRequested = RegisterReportResultAsync,
                    }
                    : runner;
                // Streaming writers report partial text through progress; other writers return
                // only the final reply.
                reply = writer is IStreamingAgentRunService streaming
                    ? await streaming.RunAsync(agent, path, writing, progress, cancel.Token)
                    : await writer.RunAsync(agent, path, writing, cancel.Token);
            }
            // Reference proposals are parsed only for passage requests.
            IReadOnlyList<LocalReferenceProposal> proposals = source is null ? []
                : SelectionRequests.Parse(source, action, reply.References ?? "", target, references);
            // A manuscript proposal comes only from an "ask" on a passage. A whole chapter yields
            // an appended continuation, and a narrower passage yields a replacement. Chapter edits
            // are kept only for scope requests.
            await FinishRequestAsync(request, request.Turn with
            {
                State = "complete",
                Reply = reply.Reply,
                Proposals = proposals,
                ManuscriptProposal = source is null || action != "ask" ? null
                    : source.WholeChapter
                        ? reply.Continuation is { } addition ? new LocalManuscriptProposal(Guid.NewGuid(), addition) { Append = true } : null
                        : reply.Replacement is { } replacement ? new LocalManuscriptProposal(Guid.NewGuid(), replacement) : null,
                ChapterEdits = source is null ? reply.ChapterEdits : null,
            });
            if (IsCurrent())
            {
                // The composer is cleared only if its text is still the sent question, so anything
                // typed during the run is kept.
                if (QuestionText.Text == question) QuestionText.Text = "";
                ClearAttachedContext();
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Cancellation through this request's own token is silent. Other failures show a
            // sign-in prompt or the error, and a failed record is written only if the turn had
            // been stored.
            var message = exception is AgentRunException { NeedsSignIn: true }
                ? L10n.T("Sign in to the agent in Settings to continue.") : L10n.Error(exception).ToString();
            if (request.Stored.Task is { IsCompletedSuccessfully: true, Result: true })
                await FinishRequestAsync(request, request.Turn with { State = "failed", Reply = message });
            if (IsCurrent()) StatusText.Text = message;
        }
        finally
        {
            // TrySetResult has no effect if the turn was already marked stored, so this only
            // resolves Stored as false for a request that never saved.
            request.Stored.TrySetResult(false);
            // Only the request that is still active resets the shared request state. A newer
            // request that replaced it keeps its own. A preference refresh deferred during the run
            // is applied here.
            if (ReferenceEquals(activeRequest, request))
            {
                activeRequest = null;
                operation = null;
                requestModel = null;
                PendingTurn.IsVisible = false;
                if (refreshPreferred) { refreshPreferred = false; Configure(preferences); } else RefreshModel();
            }
        }
        // After the turn is written, history and durable proposals are reloaded, and IsCurrent is
        // checked again after each load.
        if (!IsCurrent()) return;
        try
        {
            history = await ReadRecentAsync(sourceLibrary, selected.BookId);
            await RefreshDurableProposalsAsync();
            if (!IsCurrent()) return;
            RenderConversation();
            ScrollConversation(true);
        }
        catch (Exception exception)
        {
            if (IsCurrent()) StatusText.Text = L10n.Error(exception).ToString();
        }
        finally { UpdateAvailability(); }
    }

    /// <summary>
    /// The selection argument is ignored; the whole conversation is rendered again.
    /// </summary>
    private void RefreshHistory(Guid? select = null) => RenderConversation();

    /// <summary>
    /// The turn argument is ignored; the whole conversation is rendered again.
    /// </summary>
    private void ShowTurn(LocalAgentTurn? turn) => RenderConversation();

    private void Agent_Changed(object? sender, SelectionChangedEventArgs e)
    { if (!changing) RefreshModel(); }
    /// <summary>
    /// Changing the action replaces the composer text with that action's default question and
    /// refilters the targets, unless the choices are being rebuilt.
    /// </summary>
    private void Action_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (changing) return;
        FilterTargets();
        QuestionText.Text = DefaultQuestion(Action);
        UpdateAvailability();
    }
    private void Target_Changed(object? sender, SelectionChangedEventArgs e) => UpdateAvailability();
    /// <summary>
    /// The picker null check covers text changes raised while the view is still being built.
    /// </summary>
    private void TargetSearch_Changed(object? sender, TextChangedEventArgs e)
    { if (!changing && TargetPicker is not null) FilterTargets(); }
    private void Attach_Click(object? sender, RoutedEventArgs e) => ContextAttachmentRequested?.Invoke();
}
