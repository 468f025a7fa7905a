/*
 * Builds the agent request for a chosen series or book, keeps the shown passage in step with edits
 * the user applies, and draws review cards for an agent turn's reference, continuity, manuscript
 * and chapter-edit proposals. The shared fields library and generation are captured before each
 * await, and the handlers compare them afterwards so a stale result does not touch the view. After
 * a decision is stored, a handler reloads recent history through ReadRecentAsync and calls
 * RenderConversation, which rebuilds these groups. The sets fullProposalGroups and
 * expandedProposalGroups carry each turn's display choices across those rebuilds.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Controls;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class SelectionChatView : UserControl
{
    /// <summary>
    /// Collects the books of the selected series, ordered by SortOrder, then each book's chapters
    /// in SortOrder. It then reads every chapter to map its id to its ContentHash, so the cost is
    /// one read per chapter. The hashes are attached to the built request with a `with` copy. It
    /// throws InvalidDataException when no library is set.
    /// </summary>
    private async Task<AgentWritingRequest> BuildScopeRequestAsync(LocalAgentScope selected, string question)
    {
        var sourceLibrary = library ?? throw new InvalidDataException("Choose a library.");
        var allBooks = await sourceLibrary.ListBooksAsync();
        // When BookId is null, every book in the series is kept; when it is set, only the book
        // with that id is kept, and it must also belong to the series.
        var books = allBooks.Where(b => b.SeriesId == selected.SeriesId && (!selected.BookId.HasValue || selected.BookId == b.Id))
            .OrderBy(b => b.SortOrder).ToArray();
        var chapters = new List<LocalChapterSummary>();
        foreach (var book in books) chapters.AddRange((await sourceLibrary.ListChaptersAsync(book.Id)).OrderBy(c => c.SortOrder));
        var hashes = new Dictionary<Guid, string>();
        // Keyed by chapter id, so a repeated id keeps only the last hash that was read.
        foreach (var chapter in chapters) hashes[chapter.Id] = (await sourceLibrary.ReadChapterAsync(chapter.Id)).ContentHash;
        return SelectionRequests.BuildScope(selected, question, books, chapters, history) with { SourceHashes = hashes };
    }

    /// <summary>
    /// Overwrites whatever the user had typed and moves keyboard focus to the box.
    /// </summary>
    public void PrepareQuestion(string question)
    {
        QuestionText.Text = question;
        QuestionText.Focus();
    }

    /// <summary>
    /// The scope sentence is chosen in this order: a whole chapter under a point-of-view lens, then
    /// a whole chapter, then a selected passage. The passage card shows for a selection, and for a
    /// whole chapter only when the lens has a point of view or a cutoff book.
    /// </summary>
    private void ShowPassage(LocalPassageContext passage)
    {
        ScopeSummary.IsVisible = false;
        ScopeText.Text = L10n.T(passage.WholeChapter && supportingContext.Lens.HasPov ? "Character point of view sends eligible typed continuity only. Select a passage explicitly to inspect or edit draft prose." :
            passage.WholeChapter ? "This chapter, recent messages and relevant series references are sent." : "This passage, recent messages and relevant series references are sent.");
        ScopeText.IsVisible = true;
        PassageCard.IsVisible = !passage.WholeChapter || supportingContext.Lens.HasPov || supportingContext.Lens.CutoffBookId is not null;
        ScopePicker.Content = ScopeLabel(passage);
        SourceText.Text = ScopeLabel(passage);
        PassageText.Text = passage.Passage;
    }

    /// <summary>
    /// Acts only when source is still the current context, so applying a suggestion made for an
    /// older selection does not move the current one.
    /// </summary>
    private void FollowAppliedPassage(LocalPassageContext source, string replacement)
    {
        if (!ReferenceEquals(context, source)) return;
        // Splices the replacement over the old span. For example, Body "abcdef" with Start 2 and
        // Length 2, replaced by "XYZ", gives "abXYZef", and the new Length of 3 covers "XYZ".
        var body = source.Body.Remove(source.Start, source.Length).Insert(source.Start, replacement);
        // An empty replacement leaves nothing to select, so the context widens to the whole
        // chapter: Start 0 and Length equal to the body length.
        context = replacement.Length == 0 ? source with { Body = body, Start = 0, Length = body.Length, WholeChapter = true }
            : source with { Body = body, Length = replacement.Length };
        // The scope is rebuilt from the new context so the next request covers the updated text.
        scope = LocalAgentScope.From(context);
        ShowPassage(context);
        UpdateAvailability();
    }

    /// <summary>
    /// Wraps the cards in an expander that shows at most twelve of them unless the turn is in
    /// fullProposalGroups. total counts every proposal, including those that got no card, and names
    /// holds up to five titles.
    /// </summary>
    private void AddProposalGroup(LocalAgentTurn turn, IReadOnlyList<ProposalReviewCard> cards, StackPanel destination, int total, IReadOnlyList<string> names)
    {
        if (cards.Count == 0) return;
        var shown = cards.Take(fullProposalGroups.Contains(turn.Id) ? cards.Count : 12).ToArray();
        var content = new StackPanel { Spacing = 10 };
        // owner and version are captured here so the click handler can tell whether the library
        // was switched or the view re-rendered while it was saving.
        var owner = library;
        var version = generation;
        foreach (var card in shown) content.Children.Add(card);
        var approve = Localization.LiveTranslation.Content(new Button { Classes = { "primary" } }, () => Localization.L10n.T("Approve shown proposals"));
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Disables all shown buttons and approves the shown reference proposals one at a time. An
        // exception from one card counts as a failure and the loop continues. It then approves the
        // shown cards that match this turn's continuity proposals.
        approve.Click += async (_, _) =>
        {
            // The IsEnabled check stops a second click from starting a parallel save while the
            // first is still running.
            if (owner is not ILocalAgentLibrary store || !approve.IsEnabled) return;
            approve.IsEnabled = false;
            foreach (var card in shown) card.ApproveButton.IsEnabled = card.DenyButton.IsEnabled = false;
            status.Text = L10n.T("Saving proposal decisions…");
            var failures = 0;
            var approved = new HashSet<Guid>();
            try
            {
                foreach (var card in shown)
                    try { if (await ApplyNamedProposalAsync(owner, turn, card.ProposalId, true)) approved.Add(card.ProposalId); }
                    catch { failures++; }
                // Continuity approvals are not caught per card, so one failure ends the loop and
                // goes to the outer catch. That catch re-enables only the cards not yet in
                // approved.
                if (owner is ILocalContinuityLibrary continuityStore && TurnProposals(turn).Any())
                    foreach (var card in shown.Where(c => TurnProposals(turn).Any(p => p.Id == c.ProposalId)))
                    {
                        await continuityStore.DecideContinuityProposalAsync(card.ProposalId, true);
                        approved.Add(card.ProposalId);
                    }
                // If the library or generation changed during the saves, the handler returns
                // without updating history or the status line.
                if (!ReferenceEquals(owner, library) || version != generation) return;
                history = await ReadRecentAsync(owner, scope.BookId);
                RenderConversation();
                // For example, with twelve shown cards of which two throw, the status reads
                // "Proposals saved. 2 could not be opened and were kept for review."
                status!.Text = failures == 0 ? L10n.T("Proposals saved.") : string.Format(L10n.T("Proposals saved. {0} could not be opened and were kept for review."), failures);
            }
            catch (Exception ex)
            {
                foreach (var card in shown)
                    if (!approved.Contains(card.ProposalId))
                        card.ApproveButton.IsEnabled = card.DenyButton.IsEnabled = true;
                status!.Text = Localization.L10n.Error(ex).ToString();
            }
        };
        // The bulk approve button is added only if at least one shown card's approve button is
        // enabled when the group is built.
        if (shown.Any(c => c.ApproveButton.IsEnabled))
        {
            content.Children.Add(approve);
        }
        content.Children.Add(status);
        // Clicking this button adds the turn to fullProposalGroups and re-renders. On the next
        // pass, RenderReferenceProposals builds every card and this method shows them all.
        if (total > shown.Length)
        {
            var allButton = Localization.LiveTranslation.Content(new Button { Classes = { "quiet" } }, () => Localization.L10n.T("Review all suggestions"));
            allButton.Click += (_, _) => { fullProposalGroups.Add(turn.Id); RenderConversation(); };
            content.Children.Add(allButton);
        }
        var heading = new StackPanel { Spacing = 4 };
        heading.Children.Add(Localization.LiveTranslation.Text(new TextBlock { FontWeight = FontWeight.SemiBold }, () => string.Format(Localization.L10n.T("{0} suggested changes"), total)));
        // names holds at most five titles, so an ellipsis marks any more. For example, seven
        // proposals show five titles followed by "…".
        heading.Children.Add(new TextBlock { Text = string.Join(", ", names) + (total > 5 ? "…" : ""), TextWrapping = TextWrapping.Wrap });
        heading.Children.Add(Localization.LiveTranslation.Text(new TextBlock { FontSize = 12, }, () => Localization.L10n.T("Review")));
        // The expanded state is restored from expandedProposalGroups and written back on each
        // change, so a re-render keeps the group open or closed as the user left it.
        var group = new Expander { Header = heading, Content = content, IsExpanded = expandedProposalGroups.GetValueOrDefault(turn.Id), HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        group.PropertyChanged += (_, e) => { if (e.Property == Expander.IsExpandedProperty && group.IsExpanded is bool expanded) expandedProposalGroups[turn.Id] = expanded; };
        destination.Children.Add(group);
    }

    // Turns whose proposal group shows every suggestion instead of the first twelve.
    private readonly HashSet<Guid> fullProposalGroups = new();

    /// <summary>
    /// Builds cards from two sources. The first is the reference proposals in the turn's reply,
    /// used only when the turn has a Context and wrapped in a summary that carries the context's
    /// ids. The second is the stored continuity proposals tagged with the turn's id. Nothing is
    /// drawn when no library is set.
    /// </summary>
    private void RenderReferenceProposals(LocalAgentTurn turn, StackPanel destination)
    {
        if (library is not { } sourceLibrary) return;
        var cards = new List<ProposalReviewCard>(); var total = 0; var names = new List<string>();
        if (turn.Context is { } context)
        {
            foreach (var proposal in turn.Proposals)
                Add(() => new(sourceLibrary, new LocalAgentReferenceSummary(turn.Id, context.SeriesId, context.BookId,
                    context.ChapterId, context.ChapterTitle, turn.CreatedAt, proposal), turn), proposal.Title);
        }
        foreach (var proposal in TurnProposals(turn))
            Add(() => new(sourceLibrary, proposal), proposal.Title);
        AddProposalGroup(turn, cards, destination, total, names);

        // Every proposal adds to total and, while fewer than five are held, to names. A card is
        // created only for the first twelve unless the turn is in fullProposalGroups; the create
        // delegate defers construction so skipped proposals build nothing.
        void Add(Func<ProposalReviewCard> create, string title)
        {
            total++;
            if (names.Count < 5) names.Add(title);
            if (cards.Count >= 12 && !fullProposalGroups.Contains(turn.Id)) return;
            var card = create();
            // Each card captures the generation it was built under. CanAct turns false after a
            // re-render or a library switch, so old cards stop acting.
            var version = generation;
            card.CanAct = () => version == generation && ReferenceEquals(sourceLibrary, library);
            // Status messages from cards of an earlier render are dropped.
            card.StatusChanged = text => { if (version == generation) StatusText.Text = text; };
            card.PrepareAccept = PrepareAccept;
            card.PrepareSource = PrepareProposalSource;
            card.OpenReference = (id, kind) =>
            {
                // References open in the series of the turn's effective scope. The event is raised
                // synchronously, so a completed task is returned.
                ReferenceRequested?.Invoke(turn.EffectiveScope.SeriesId, id, kind);
                return Task.CompletedTask;
            };
            card.OpenSource = (book, chapter) => SourceRequested?.Invoke(book, chapter);
            card.Changed = RefreshQueueDecisionAsync;
            cards.Add(card);
        }
    }

    // The durable continuity proposals the agent staged during this turn's request (its RequestId is the turn id).
    private IEnumerable<LocalContinuityProposal> TurnProposals(LocalAgentTurn turn) =>
        durableProposals.Where(p => p.RequestId.StartsWith(turn.Id.ToString("N") + ":", StringComparison.Ordinal));

    // Approves or denies one reference proposal the agent returned in this turn's reply; false for any other proposal.
    private static async Task<bool> ApplyNamedProposalAsync(ILocalLibrary owner, LocalAgentTurn turn, Guid proposalId, bool accept)
    {
        // Only a proposal from the turn's reply whose State matches "pending" exactly is acted on.
        // A missing or already decided proposal returns false, so the caller does not count it as
        // approved.
        if (owner is not ILocalAgentLibrary store || turn.Proposals.FirstOrDefault(p => p.Id == proposalId) is not { State: "pending" } proposal)
            return false;
        if (accept) await store.AcceptAgentReferenceAsync(turn.Id, proposal.Id, new(proposal.Title, proposal.BodyMarkdown, proposal.Aliases));
        else await store.DismissAgentReferenceAsync(turn.Id, proposal.Id);
        return true;
    }

    /// <summary>
    /// Draws one bubble for the turn's manuscript proposal and needs the turn's Context. The
    /// preview and the action buttons appear only while the state is pending (case-insensitive).
    /// The comparison always appears, without an original passage for a continuation, since that
    /// only appends text.
    /// </summary>
    private void RenderManuscriptProposal(LocalAgentTurn turn, StackPanel destination)
    {
        var proposal = turn.ManuscriptProposal; if (proposal is null || turn.Context is null) return;
        var content = new StackPanel { Spacing = 9 };
        ProposalHeading(content, L10n.T(proposal.Append ? "Proposed continuation" : "Proposed manuscript edit"), turn.Context.ChapterTitle, proposal.State);
        if (string.Equals(proposal.State, "pending", StringComparison.OrdinalIgnoreCase)) content.Children.Add(ProposalPreview(proposal.Replacement));
        var comparison = new StackPanel { Spacing = 8 };
        if (!proposal.Append) comparison.Children.Add(ExactText("Original passage", turn.Context.Passage));
        comparison.Children.Add(ExactText("Suggested passage", proposal.Replacement));
        content.Children.Add(ProposalDetails(comparison));
        var actions = new WrapPanel();
        var approve = new Button { Content = L10n.T(proposal.Append ? "Add to chapter" : "Apply to selected passage"), IsEnabled = string.Equals(proposal.State, "pending", StringComparison.OrdinalIgnoreCase), Margin = new Thickness(0, 0, 8, 0) }; approve.Classes.Add("primary"); AutomationProperties.SetAutomationId(approve, "ApproveManuscript");
        var deny = new Button { Content = L10n.T("Deny"), IsEnabled = string.Equals(proposal.State, "pending", StringComparison.OrdinalIgnoreCase) }; AutomationProperties.SetAutomationId(deny, "DenyManuscript"); deny.Classes.Add("quiet");
        actions.Children.Add(approve); actions.Children.Add(deny);
        if (string.Equals(proposal.State, "pending", StringComparison.OrdinalIgnoreCase)) content.Children.Add(actions);
        // Steps in order: confirm through PrepareAccept, check for staleness, write through
        // ApplyContinuation or ApplyManuscript, move the local context, store the decision, then
        // reload history. applied turns true once the manuscript has changed, so a later failure
        // reports that the edit stays, and deny stays disabled.
        approve.Click += async (_, _) =>
        {
            var sourceLibrary = library;
            var version = generation;
            var applied = false;
            if (sourceLibrary is not ILocalAgentLibrary store || !string.Equals(proposal.State, "pending", StringComparison.OrdinalIgnoreCase) || !approve.IsEnabled) return;
            approve.IsEnabled = deny.IsEnabled = false;
            try
            {
                // A false result means the draft no longer matches. Throwing sends control to the
                // catch, which shows the message and re-enables deny.
                if (PrepareAccept is not null && !await PrepareAccept(turn.Context!)) throw new InvalidDataException(L10n.T("The draft has changed. Select the passage again and ask for a fresh suggestion."));
                if (version != generation || !ReferenceEquals(sourceLibrary, library)) return;
                // `is not true` treats a missing delegate, which gives null, the same as a refused
                // write.
                if ((proposal.Append ? ApplyContinuation?.Invoke(turn.Context, proposal.Replacement) : ApplyManuscript?.Invoke(turn.Context, proposal.Replacement)) is not true)
                {
                    StatusText.Text = L10n.T("The draft has changed. Select the passage again and ask for a fresh suggestion.");
                    deny.IsEnabled = true; return;
                }
                applied = true;
                // For an append on the current context, the body grows and Length spans the whole
                // new body while Start is kept. For example, a 100-character body plus a
                // 20-character continuation gives a Length of 120.
                if (proposal.Append && ReferenceEquals(context, turn.Context))
                {
                    var text = turn.Context.Body + proposal.Replacement; // ApplyContinuation appends the text as it stands
                    context = turn.Context with { Body = text, Length = text.Length };
                    scope = LocalAgentScope.From(context);
                    ShowPassage(context);
                }
                else FollowAppliedPassage(turn.Context!, proposal.Replacement);
                // The decision is stored only after the manuscript changed, so if it fails the
                // catch tells the user the edit is still in place.
                await store.DecideManuscriptProposalAsync(turn.Id, true);
                if (version != generation) return;
                var localHistory = await ReadRecentAsync(sourceLibrary, turn.Context.BookId);
                if (version != generation || !ReferenceEquals(sourceLibrary, library)) return;
                history = localHistory; RenderConversation(); StatusText.Text = L10n.T("Suggestion applied. Undo in the manuscript restores your original passage.");
            }
            catch (Exception ex)
            {
                if (version != generation) return;
                StatusText.Text = applied ? L10n.T("The edit was applied, but its decision could not be saved. Your edit remains in the manuscript.") : Localization.L10n.Error(ex).ToString();
                if (!applied) deny.IsEnabled = true;
            }
        };
        // Stores the rejection and reloads history. On failure, both buttons are re-enabled for
        // another try, but only if the view has not re-rendered meanwhile.
        deny.Click += async (_, _) =>
        {
            var version = generation; var sourceLibrary = library;
            if (library is not ILocalAgentLibrary store || !deny.IsEnabled) return; approve.IsEnabled = deny.IsEnabled = false;
            try { await store.DecideManuscriptProposalAsync(turn.Id, false); if (version != generation) return; var localHistory = await ReadRecentAsync(sourceLibrary, turn.Context!.BookId); if (version != generation) return; history = localHistory; RenderConversation(); StatusText.Text = L10n.T("Proposal dismissed."); }
            catch (Exception ex) { if (version == generation) { StatusText.Text = Localization.L10n.Error(ex).ToString(); approve.IsEnabled = deny.IsEnabled = true; } }
        };
        var bubble = new Border { Child = content }; bubble.Classes.Add("chatProposal");
        destination.Children.Add(bubble);
    }

    public Func<Guid, string, string, Task<bool>>? ApplyChapterBody { get; set; }

    /// <summary>
    /// Draws chapter edits only for turns whose scope kind is "book", one bubble per edit. The
    /// automation ids end in the chapter id in "N" format, so each pair of buttons is distinct.
    /// </summary>
    private void RenderChapterEdits(LocalAgentTurn turn, StackPanel destination)
    {
        var proposals = turn.ChapterEdits;
        if (proposals is null || proposals.Count == 0 || turn.Scope?.Kind != "book") return;
        foreach (var proposal in proposals)
        {
            var content = new StackPanel { Spacing = 9 };
            ProposalHeading(content, L10n.T("Proposed chapter edit"), proposal.ChapterTitle, proposal.State);
            if (string.Equals(proposal.State, "pending", StringComparison.OrdinalIgnoreCase)) content.Children.Add(ProposalPreview(proposal.Replacement));
            var comparison = new StackPanel { Spacing = 8 };
            comparison.Children.Add(ExactText("Original passage", proposal.Original));
            comparison.Children.Add(ExactText("Suggested passage", proposal.Replacement));
            content.Children.Add(ProposalDetails(comparison));
            var actions = new WrapPanel();
            var approve = new Button { Content = L10n.T("Apply to chapter"), IsEnabled = string.Equals(proposal.State, "pending", StringComparison.OrdinalIgnoreCase), Margin = new Thickness(0, 0, 8, 0) };
            var deny = new Button { Content = L10n.T("Deny"), IsEnabled = string.Equals(proposal.State, "pending", StringComparison.OrdinalIgnoreCase) };
            approve.Classes.Add("primary"); deny.Classes.Add("quiet");
            AutomationProperties.SetAutomationId(approve, "ApplyChapterEdit-" + proposal.ChapterId.ToString("N"));
            AutomationProperties.SetAutomationId(deny, "DenyChapterEdit-" + proposal.ChapterId.ToString("N"));
            actions.Children.Add(approve); actions.Children.Add(deny);
            if (string.Equals(proposal.State, "pending", StringComparison.OrdinalIgnoreCase)) content.Children.Add(actions);

            approve.Click += async (_, _) =>
            {
                var sourceLibrary = library;
                var version = generation;
                var applied = false;
                if (sourceLibrary is not ILocalAgentLibrary store || !string.Equals(proposal.State, "pending", StringComparison.OrdinalIgnoreCase) || !approve.IsEnabled) return;
                approve.IsEnabled = deny.IsEnabled = false;
                try
                {
                    if (version != generation || !ReferenceEquals(sourceLibrary, library)) return;
                    // ApplyChapterAsync returning false means the chapter changed since the
                    // preview. The assignment also records the outcome in applied for the catch
                    // below.
                    if ((applied = await ApplyChapterAsync(sourceLibrary, turn, proposal)) is false)
                    {
                        if (version == generation) StatusText.Text = L10n.T("The chapter has changed. Ask for a fresh preview.");
                        deny.IsEnabled = true; return;
                    }
                    // The approval is stored only after the chapter text was written.
                    await store.DecideChapterEditAsync(turn.Id, proposal.Id, true);
                    if (version != generation) return;
                    // History is reloaded from the captured library for the book of the turn's
                    // effective scope, before the library check that follows.
                    var localHistory = await ReadRecentAsync(sourceLibrary, turn.EffectiveScope.BookId); history = localHistory;
                    if (version != generation || !ReferenceEquals(sourceLibrary, library)) return;
                    RenderConversation(); StatusText.Text = L10n.T("Suggestion applied. Undo in the manuscript restores your original passage.");
                }
                catch (Exception ex)
                {
                    if (version != generation) return;
                    StatusText.Text = applied ? L10n.T("The edit was applied, but its decision could not be saved. Your edit remains in the manuscript.") : Localization.L10n.Error(ex).ToString();
                    if (!applied) deny.IsEnabled = true;
                }
            };
            // Mirrors the manuscript deny handler: it stores the rejection for this chapter edit
            // and re-renders, or re-enables both buttons on failure.
            deny.Click += async (_, _) =>
            {
                var version = generation;
                var sourceLibrary = library;
                if (library is not ILocalAgentLibrary store || !deny.IsEnabled) return;
                approve.IsEnabled = deny.IsEnabled = false;
                try
                {
                    await store.DecideChapterEditAsync(turn.Id, proposal.Id, false);
                    if (version != generation) return;
                    var localHistory = await ReadRecentAsync(sourceLibrary, turn.EffectiveScope.BookId); history = localHistory;
                    if (version != generation) return; RenderConversation(); StatusText.Text = L10n.T("Proposal dismissed.");
                }
                catch (Exception ex) { if (version == generation) { StatusText.Text = Localization.L10n.Error(ex).ToString(); approve.IsEnabled = deny.IsEnabled = true; } }
            };
            var bubble = new Border { Child = content }; bubble.Classes.Add("chatProposal");
            destination.Children.Add(bubble);
        }
    }
}
