/*
 * Rebuilds the review queue of pending agent proposals that belong to the most recent conversation
 * turn. It loads pending proposals for the current book and keeps the reference, continuity,
 * manuscript and chapter-edit proposals tied to that turn. A local Add helper wraps each one in a
 * card. Each card and each click handler snapshots the generation counter and the library
 * instance, then rechecks them after every await, so results that arrive after the view has moved
 * on are dropped. Approve and dismiss handlers disable their buttons, apply the edit through the
 * view's delegates, record the decision, then reload history and re-render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class SelectionChatView : UserControl
{
    /// <summary>
    /// Does nothing unless the library supports local agent operations, a scope is set and history
    /// has at least one turn. When it does build cards, it opens the retained-proposals panel.
    /// </summary>
    public async Task RefreshDurableProposalsAsync()
    {
        if (library is not ILocalAgentLibrary agent || scope is null) return;
        // Kept so later callbacks can use ReferenceEquals to detect that the view's library was
        // replaced while they were awaiting.
        var sourceLibrary = library;
        var turn = history?.LastOrDefault();
        if (turn is null) return;
        var context = turn.Context;
        // Only proposals whose state is exactly "pending" are restored; accepted or dismissed ones
        // are filtered out here.
        var ready = (await agent.ListManuscriptProposalsAsync(scope.BookId)).Where(p => p.State == "pending").ToArray();
        if (ready.Length == 0) return;
        var cards = new List<ProposalReviewCard>();
        var names = new List<string>();
        int total = 0;
        // Counts every matching proposal in total and keeps the first five titles for the queue
        // summary, but builds at most 12 cards. The create delegate only runs under that cap, so
        // with 15 proposals total is 15, names holds 5, cards holds 12, and three cards are never
        // constructed.
        void Add(Func<ProposalReviewCard> create, string title)
        {
            total++;
            if (names.Count < 5) names.Add(title);
            if (cards.Count >= 12) return;
            var card = create();
            // Snapshot taken at card creation; if generation moves on, this card's callbacks stop
            // touching the view.
            var version = generation;
            // A card may act only while the view is on the same generation and still uses the
            // library it was loaded from.
            card.CanAct = () => version == generation && ReferenceEquals(sourceLibrary, library);
            card.StatusChanged = text => { if (version == generation) StatusText.Text = text; };
            card.Reconsidered = state => { ReviewQueue.ShowState(state); RetainedProposals.IsExpanded = true; };
            card.PrepareAccept = PrepareAccept;
            card.PrepareSource = PrepareProposalSource;
            card.OpenReference = (id, kind) =>
            {
                ReferenceRequested?.Invoke(turn.EffectiveScope.SeriesId, id, kind);
                return Task.CompletedTask;
            };
            card.OpenSource = (book, chapter) => SourceRequested?.Invoke(book, chapter);
            // Reloads references, then history, then re-runs this method, rechecking generation
            // and library identity between awaits so a stale reload never overwrites newer state.
            card.Changed = async () =>
            {
                if (version != generation || !ReferenceEquals(sourceLibrary, library)) return;
                references = await sourceLibrary.ListBibleEntriesAsync(turn.EffectiveScope.SeriesId);
                if (version != generation || !ReferenceEquals(sourceLibrary, library)) return;
                history = await ReadRecentAsync(sourceLibrary, scope?.BookId);
                if (version != generation || !ReferenceEquals(sourceLibrary, library)) return;
                await RefreshDurableProposalsAsync();
                if (version != generation) return;
                ReferenceAccepted?.Invoke();
                RenderConversation();
            };
            cards.Add(card);
        }
        // Reference proposals are matched to the turn by TurnId, and their summary is built from
        // the turn's saved context.
        foreach (var proposal in ready.OfType<LocalReferenceProposal>().Where(p => p.TurnId == turn.Id))
            Add(() => new ProposalReviewCard(
                sourceLibrary,
                new LocalAgentReferenceSummary(turn.Id, context.SeriesId, context.BookId, context.ChapterId,
                    context.ChapterTitle, turn.CreatedAt, proposal),
                turn), proposal.DisplayName);
        // Continuity proposals are matched by RequestId instead: it must start with the turn id in
        // the "N" Guid format (32 hex digits, no hyphens) followed by a colon.
        foreach (var proposal in ready.OfType<LocalContinuityProposal>().Where(p => p.RequestId.StartsWith(turn.Id.ToString("N") + ":", StringComparison.Ordinal)))
            Add(() => new ProposalReviewCard(sourceLibrary, proposal), proposal.DisplayName);
        foreach (var proposal in ready.OfType<LocalManuscriptProposal>().Where(p => p.TurnId == turn.Id))
        {
            Add(() =>
            {
                var card = new ManuscriptReviewCard(
                    sourceLibrary, turn.Context, proposal.DisplayName, proposal.Rationale,
                    proposal.Replacement, null, proposal.Append);
                // The library and generation are read at click time rather than card creation. All
                // failures after the button guard are caught inside, since an async void handler
                // cannot surface exceptions to a caller.
                async void ApplyRestoredProposal(object? _, RoutedEventArgs __)
                {
                    var approve = card.ApproveButton;
                    var deny = card.DenyButton;
                    var sourceLibrary = library; long version = generation; bool applied = false;
                    // The enabled-button check stops a second click while an earlier apply is
                    // still running.
                    if (sourceLibrary is not ILocalAgentLibrary agent || proposal.State != "pending" || !approve.IsEnabled) return;
                    approve.IsEnabled = deny.IsEnabled = false;
                    try
                    {
                        // When PrepareAccept reports false, the throw routes to the catch, which
                        // shows the message and re-enables only Deny.
                        if (PrepareAccept is { } prepare && !await prepare(turn.Context))
                            throw new InvalidDataException(L10n.T("The draft has changed. Select the passage again and ask for a fresh suggestion."));
                        if (version != generation || !ReferenceEquals(sourceLibrary, library)) return;
                        // Append chooses between continuation and replacement. A missing delegate
                        // gives null, which counts as failure just like false.
                        if ((proposal.Append
                            ? ApplyContinuation?.Invoke(turn.Context, proposal.Replacement)
                            : ApplyManuscript?.Invoke(turn.Context, proposal.Replacement)) != true)
                        {
                            StatusText.Text = L10n.T("The draft has changed. Select the passage again and ask for a fresh suggestion.");
                            deny.IsEnabled = true;
                            return;
                        }
                        // Set before saving the decision, so the catch can tell an unsaved
                        // decision apart from an edit that never happened.
                        applied = true;
                        // When a continuation extends the passage currently shown, the view's
                        // context grows by the continuation text, and its length and scope are
                        // recomputed so they match the new body.
                        if (proposal.Append && this.context == turn.Context)
                        {
                            var updatedBody = turn.Context.Body + AgentProposal.ContinuationText(turn.Context.Body, proposal.Replacement);
                            this.context = turn.Context with { Body = updatedBody, Length = updatedBody.Length };
                            scope = LocalAgentScope.From(this.context);
                            ShowPassage(this.context);
                        }
                        else FollowAppliedPassage(turn.Context, proposal.Replacement);
                        // If saving the acceptance throws, the catch keeps both buttons disabled
                        // because the manuscript already holds the edit.
                        await agent.DecideManuscriptProposalAsync(turn.Id, true);
                        if (version != generation) return;
                        var recent = await ReadRecentAsync(sourceLibrary, turn.Context.BookId);
                        if (version != generation || !ReferenceEquals(sourceLibrary, library)) return;
                        history = recent;
                        RenderConversation();
                        StatusText.Text = L10n.T("Suggestion applied. Undo in the manuscript restores your original passage.");
                    }
                    catch (Exception error)
                    {
                        if (version != generation) return;
                        StatusText.Text = applied
                            ? L10n.T("The edit was applied, but its decision could not be saved. Your edit remains in the manuscript.")
                            : L10n.Error(error).ToString();
                        if (!applied) deny.IsEnabled = true;
                    }
                }
                // Dismissing only records the decision. On failure both buttons are re-enabled so
                // the user can try again.
                async void DismissRestoredProposal(object? _, RoutedEventArgs __)
                {
                    var approve = card.ApproveButton;
                    var deny = card.DenyButton;
                    long version = generation; var sourceLibrary = library;
                    if (library is not ILocalAgentLibrary agent || !deny.IsEnabled) return;
                    approve.IsEnabled = deny.IsEnabled = false;
                    try
                    {
                        await agent.DecideManuscriptProposalAsync(turn.Id, false);
                        if (version != generation) return;
                        var recent = await ReadRecentAsync(sourceLibrary, turn.Context.BookId);
                        // Only the generation is rechecked here, not library identity.
                        if (version != generation) return;
                        history = recent;
                        RenderConversation();
                        StatusText.Text = L10n.T("Proposal dismissed.");
                    }
                    catch (Exception error) { if (version == generation) { StatusText.Text = L10n.Error(error).ToString(); approve.IsEnabled = deny.IsEnabled = true; } }
                }
                card.ApproveButton.Click += ApplyRestoredProposal;
                card.DenyButton.Click += DismissRestoredProposal;
                return card;
            }, proposal.DisplayName);
        }
        // Chapter-edit proposals are matched by TurnId, and their decision is recorded with the
        // proposal id as well.
        foreach (var proposal in ready.OfType<LocalChapterEditProposal>().Where(p => p.TurnId == turn.Id))
        {
            Add(() =>
            {
                var card = new ChapterReviewCard(proposal);
                async void ShowChapterPreview(object? _, RoutedEventArgs __)
                {
                    var approve = card.ApproveButton;
                    var deny = card.DenyButton;
                    var sourceLibrary = library; long version = generation; bool applied = false;
                    if (sourceLibrary is not ILocalAgentLibrary agent || proposal.State != "pending" || !approve.IsEnabled) return;
                    approve.IsEnabled = deny.IsEnabled = false;
                    try
                    {
                        if (version != generation || !ReferenceEquals(sourceLibrary, library)) return;
                        // A false result means the chapter no longer matches what the preview was
                        // built against.
                        applied = await ApplyChapterAsync(sourceLibrary, turn, proposal);
                        if (!applied)
                        {
                            if (version == generation) StatusText.Text = L10n.T("The chapter has changed. Ask for a fresh preview.");
                            // Deny is re-enabled even when the generation has moved on; only the
                            // status text is guarded.
                            deny.IsEnabled = true; return;
                        }
                        await agent.DecideChapterEditAsync(turn.Id, proposal.Id, true);
                        if (version != generation) return;
                        // History is assigned before the library identity check; the check only
                        // gates rendering and the status text.
                        history = await ReadRecentAsync(sourceLibrary, turn.EffectiveScope.BookId);
                        if (version != generation || !ReferenceEquals(sourceLibrary, library)) return;
                        RenderConversation();
                        StatusText.Text = L10n.T("Suggestion applied. Undo in the manuscript restores your original passage.");
                    }
                    catch (Exception error)
                    {
                        if (version != generation) return;
                        StatusText.Text = applied
                            ? L10n.T("The edit was applied, but its decision could not be saved. Your edit remains in the manuscript.")
                            : L10n.Error(error).ToString();
                        if (!applied) deny.IsEnabled = true;
                    }
                }
                async void DismissChapterPreview(object? _, RoutedEventArgs __)
                {
                    var approve = card.ApproveButton;
                    var deny = card.DenyButton;
                    // Uses the library captured when the queue was built, not the current one, and
                    // takes the generation snapshot only after the buttons are disabled.
                    if (sourceLibrary is not ILocalAgentLibrary agent || !deny.IsEnabled) return;
                    approve.IsEnabled = deny.IsEnabled = false;
                    long version = generation;
                    try
                    {
                        await agent.DecideChapterEditAsync(turn.Id, proposal.Id, false);
                        if (version != generation) return;
                        history = await ReadRecentAsync(sourceLibrary, turn.EffectiveScope.BookId);
                        RenderConversation();
                        StatusText.Text = L10n.T("Proposal dismissed.");
                    }
                    catch (Exception error) { if (version == generation) { StatusText.Text = L10n.Error(error).ToString(); approve.IsEnabled = deny.IsEnabled = true; } }
                }
                card.ApproveButton.Click += ShowChapterPreview;
                card.DenyButton.Click += DismissChapterPreview;
                return card;
            }, proposal.DisplayName);
        }
        // If no card matched the turn, the queue and panel are left as they were.
        if (cards.Count == 0) return;
        // Receives the full count and the capped title list alongside the cards, so it can reflect
        // proposals beyond the twelve shown.
        ReviewQueue.Setup(cards, total, names);
        RetainedProposals.IsVisible = true;
        RetainedProposals.IsExpanded = true;
        // Listeners are notified before the conversation is re-rendered with the restored queue.
        if (ReferenceAccepted is not null) ReferenceAccepted();
        RenderConversation();
    }
}
