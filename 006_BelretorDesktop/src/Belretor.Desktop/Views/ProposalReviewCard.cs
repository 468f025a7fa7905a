/*
 * Builds a card for reviewing one reference proposal, which is either a durable continuity
 * proposal or a legacy agent reference summary taken from an agent turn. The author can edit its
 * title, body and aliases and then approve, deny or reconsider it. The constructor builds the
 * whole control tree once. While the proposal is pending, each text change is written into the
 * shared ProposalReviewDrafts for the library, keyed by proposal id. Opening the preview expander,
 * or calling ShowEditor, runs RefreshEvidenceAsync to check whether the source chapter or target
 * reference has changed. DecideAsync runs the host callbacks CanAct, PrepareSource and
 * PrepareAccept first, then writes the decision to the library, clears the draft and awaits
 * Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

/// <summary>
/// Each public constructor sets exactly one of durable or legacy, so the properties below use
/// legacy! as the fallback when durable is null.
/// </summary>
public sealed class ProposalReviewCard : Border
{
    private readonly Belretor.Core.Library.ILocalLibrary library;
    /// <summary>
    /// Set by the constructor, so this may be the stored base proposal from the drafts rather than
    /// the instance the caller passed in.
    /// </summary>
    private readonly LocalContinuityProposal? durable;
    private readonly LocalAgentReferenceSummary? legacy;
    /// <summary>
    /// Shared draft store obtained through ProposalReviewDrafts.For(library), so edits outlive this
    /// card and are seen by any card that reads the same store.
    /// </summary>
    private readonly ProposalReviewDrafts drafts;
    private readonly TextBox title;
    private readonly TextBox body;
    private readonly TextBox aliases;
    private readonly TextBlock freshness = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
    private readonly LiveStatusTextBlock status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
    private readonly StackPanel details = new() { Spacing = 8 };
    private readonly TextBlock provenanceScope = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
    private readonly TextBlock requestHeading = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
    private readonly SelectableTextBlock requestProvenance = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    private readonly Button approve;
    private readonly Button deny;
    /// <summary>
    /// Created only for timeline-event proposals, so it stays null for every other kind.
    /// </summary>
    private readonly TextBox? when;
    /// <summary>
    /// Parsed from the JSON body of durable timeline-event proposals. It is null for legacy
    /// proposals and for all other kinds.
    /// </summary>
    private readonly LocalTimelineEvent? timeline;
    private readonly LocalReferenceSource? source;
    /// <summary>
    /// Cache used by OriginalAsync. The legacy constructor may seed it so the turn does not have to
    /// be read again.
    /// </summary>
    private LocalAgentTurn? originalTurn;
    /// <summary>
    /// Host hooks: if PrepareSource or PrepareAccept returns false, the action fails with an error
    /// status, and if CanAct returns false, approve, deny and reconsider return without writing
    /// anything.
    /// </summary>
    public Func<LocalPassageContext, Task<bool>>? PrepareAccept { get; set; }
    public Func<Task<bool>>? PrepareSource { get; set; }
    public Func<Task>? Changed { get; set; }
    public Action<string>? Reconsidered { get; set; }
    public Action<string>? StatusChanged { get; set; }
    public Func<bool>? CanAct { get; set; }
    public Func<Guid, string, Task>? OpenReference { get; set; }
    public Action<Guid, Guid?>? OpenSource { get; set; }
    public Guid ProposalId => durable?.Id ?? legacy!.Proposal.Id;
    public TextBox TitleEditor => title;
    public TextBox BodyEditor => body;
    public Button ApproveButton => approve;
    public Button DenyButton => deny;
    /// <summary>
    /// Reset at the start of every DecideAsync call and set true only after the library write
    /// succeeds, so callers can read it after awaiting.
    /// </summary>
    public bool DecisionSaved { get; private set; }
    /// <summary>
    /// The code checks for "pending", "accepted" and "dismissed"; the summary line labels any state
    /// other than pending or accepted as Denied.
    /// </summary>
    private string State => durable?.State ?? legacy!.Proposal.State;
    private string Kind => durable?.Kind ?? legacy!.Proposal.EntryType;
    private Guid? TargetId => durable?.TargetId ?? legacy?.Proposal.TargetId;
    private Guid? AcceptedId => durable?.AcceptedId ?? legacy?.Proposal.AcceptedEntryId;
    public ProposalReviewCard(Belretor.Core.Library.ILocalLibrary library, LocalContinuityProposal proposal) : this(library, proposal, null) { }
    public ProposalReviewCard(Belretor.Core.Library.ILocalLibrary library, LocalAgentReferenceSummary proposal, LocalAgentTurn? original = null) : this(library, null, proposal) { originalTurn = original; }
    private ProposalReviewCard(Belretor.Core.Library.ILocalLibrary library, LocalContinuityProposal? proposal, LocalAgentReferenceSummary? old)
    {
        this.library = library; drafts = ProposalReviewDrafts.For(library);
        // When a pending proposal already has a saved draft and a recorded base, the card is built
        // from that base, the version that existed when editing began, instead of from the passed
        // proposal.
        if (proposal is { State: "pending" } &&
            drafts.Edits.ContainsKey(proposal.Id) && drafts.Bases.TryGetValue(proposal.Id, out var baseProposal)) proposal = baseProposal;
        durable = proposal; legacy = old; Classes.Add("chatProposal"); Padding = new(12);
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        var stack = new StackPanel { Spacing = 8 };
        Child = stack;
        var titleValue = proposal?.Title ?? old!.Proposal.Title;
        var bodyValue = proposal?.Body ?? old!.Proposal.BodyMarkdown;
        var aliasesValue = proposal?.Aliases ?? old!.Proposal.Aliases;
        var edit = new LocalReferenceEdit(titleValue, bodyValue, aliasesValue);
        // A pending proposal shows its saved draft edit if there is one; otherwise it shows the
        // proposal's own values. Each editor below is read-only unless the state is pending.
        var shown = State == "pending" && drafts.Edits.TryGetValue(ProposalId, out var edited) ? edited : edit;
        title = new TextBox { Text = shown.Title, MaxLength = 240, IsReadOnly = State != "pending" };
        aliases = new TextBox { Text = shown.Aliases, MaxLength = 4000, IsReadOnly = State != "pending",
            IsVisible = Kind is "character" or "place" or "lore" };
        // For timeline events and reference sources the body is JSON. The body editor shows only
        // Notes or Note, and CurrentEdit writes the edited text back into a copy of the parsed
        // object.
        timeline = Kind == "timeline-event" && proposal is not null
            ? JsonSerializer.Deserialize<LocalTimelineEvent>(shown.BodyMarkdown) : null;
        source = Kind == "reference-source" && proposal is not null
            ? JsonSerializer.Deserialize<LocalReferenceSource>(shown.BodyMarkdown) : null;
        // Character, place and lore bodies are limited to 32,000 characters; every other kind
        // allows 180,000.
        body = new TextBox { Text = timeline?.Notes ?? source?.Note ?? shown.BodyMarkdown,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, MaxHeight = 240,
            IsReadOnly = State != "pending",
            MaxLength = Kind is "character" or "place" or "lore" ? 32_000 : 180_000 };
        LiveTranslation.Name(title, () => L10n.T("Reference name"));
        LiveTranslation.Name(aliases, () => L10n.T("Aliases"));
        LiveTranslation.Name(body, () => L10n.T("Proposed reference"));
        var heading = new TextBlock { Text = shown.Title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        // Kept as a function so LiveTranslation can run it again when the language changes. For
        // example, a pending character with no TargetId gives "Pending author approval · Character
        // · Add".
        string Summary() => L10n.T(State switch { "pending" => "Pending author approval", "accepted" => "Accepted", _ => "Denied" }) +
            " · " + L10n.T(Kind switch { "character" => "Character", "place" => "Place", "timeline-event" => "Timeline",
                "reference-source" => "Reference context", _ => "Lore" }) + " · " + L10n.T(TargetId is null ? "Add" : "Update");
        stack.Children.Add(LiveTranslation.Text(new TextBlock { Text = Summary(), FontSize = 11 }, Summary));
        // A durable proposal whose RequestId starts with this prefix gets an extra "Reconsidered
        // proposal" label.
        if (durable?.RequestId.StartsWith("author-reconsider:", StringComparison.Ordinal) == true)
            stack.Children.Add(LiveTranslation.Text(new TextBlock { Text = L10n.T("Reconsidered proposal"), FontSize = 11 },
                () => L10n.T("Reconsidered proposal")));
        stack.Children.Add(heading);
        // The preview starts as the raw body. For timelines it is replaced by When plus Notes, and
        // for sources by Note. SyncPreview updates it only for character, place and lore.
        var preview = new SelectableTextBlock { Text = shown.BodyMarkdown, TextWrapping = TextWrapping.Wrap, MaxHeight = 100 };
        stack.Children.Add(preview);
        if (timeline is not null)
        {
            preview.Text = $"{timeline.When}\n{timeline.Notes}";
            when = LiveTranslation.Placeholder(new TextBox { Text = timeline.When, MaxLength = 1000, PlaceholderText = L10n.T("When (optional)"), IsReadOnly = State != "pending" },
                () => L10n.T("When (optional)"));
            LiveTranslation.Name(when, () => L10n.T("When"));
            details.Children.Add(when);
        }
        else if (source is not null) preview.Text = source.Note;
        details.Children.Add(title);
        details.Children.Add(aliases);
        details.Children.Add(body);
        var quote = durable?.Quote ?? old!.Proposal.Quote;
        // An empty quote means there is no source passage, so the planning label is shown instead.
        string QuoteText() => quote.Length > 0 ? $"“{quote}”" : L10n.T("Author-requested planning");
        details.Children.Add(LiveTranslation.Text(new SelectableTextBlock
        {
            Text = QuoteText(),
            TextWrapping = TextWrapping.Wrap, FontSize = 12,
        }, QuoteText));
        details.Children.Add(provenanceScope);
        LiveTranslation.SetText(requestHeading, () => L10n.T("Author request"));
        requestProvenance.Text = durable?.RequestText ?? "";
        // Heading and text are hidden when there is no request text. For legacy proposals
        // RefreshEvidenceAsync fills them later from the original turn's Question.
        requestHeading.IsVisible = requestProvenance.IsVisible = requestProvenance.Text.Length > 0;
        details.Children.Add(requestHeading);
        details.Children.Add(requestProvenance);
        details.Children.Add(freshness);
        // The durable snapshot is JSON of the target before the change. It is read as a timeline
        // event (notes only) or as a bible entry (title and body) depending on Kind.
        var snapshot = durable?.TargetSnapshot;
        if (!string.IsNullOrEmpty(snapshot))
        {
            string? snapshotText;
            if (Kind == "timeline-event")
                snapshotText = JsonSerializer.Deserialize<LocalTimelineEvent>(snapshot)?.Notes;
            else
            {
                var entry = JsonSerializer.Deserialize<LocalBibleEntry>(snapshot);
                snapshotText = entry is null ? "" : $"{entry.Title}\n{entry.BodyMarkdown}";
            }
            details.Children.Add(LiveTranslation.Text(new SelectableTextBlock { Text = $"{L10n.T("Existing notes")}\n{snapshotText}", TextWrapping = TextWrapping.Wrap, MaxHeight = 160 },
                () => $"{L10n.T("Existing notes")}\n{snapshotText}"));
        }
        // The legacy snapshot is already an object, so no parsing is needed.
        var beforeReference = legacy?.Proposal.TargetSnapshot;
        if (beforeReference is not null) details.Children.Add(LiveTranslation.Text(new SelectableTextBlock { Text = $"{L10n.T("Existing notes")}\n{beforeReference.Title}\n{beforeReference.BodyMarkdown}", TextWrapping = TextWrapping.Wrap, MaxHeight = 160 },
            () => $"{L10n.T("Existing notes")}\n{beforeReference.Title}\n{beforeReference.BodyMarkdown}"));
        var previewDisclosure = LiveTranslation.Header(new Expander { Header = L10n.T("Preview and edit"), Content = details,
            HorizontalContentAlignment = HorizontalAlignment.Stretch }, () => L10n.T("Preview and edit"));
        // Evidence is refreshed every time the expander opens, not at construction, so the library
        // reads run only when the author looks at the details.
        previewDisclosure.Expanding += async (_, _) => await RefreshEvidenceAsync();
        stack.Children.Add(previewDisclosure);
        // Copies the editor text into the heading and preview. While the proposal is pending it
        // also stores CurrentEdit as the draft; TryAdd records the base only on the first edit, so
        // later edits never replace it.
        void SyncPreview(object? _ = null, EventArgs? __ = null)
        {
            heading.Text = title.Text;
            if (Kind is "character" or "place" or "lore") preview.Text = body.Text;
            if (State is "pending")
            {
                drafts.Edits[ProposalId] = CurrentEdit();
                if (durable is not null) drafts.Bases.TryAdd(ProposalId, durable);
            }
        }
        if (when is not null) AttachPreviewSync(when);
        AttachPreviewSync(title);
        AttachPreviewSync(aliases);
        AttachPreviewSync(body);
        // Only changes to the Text property trigger a sync; other property changes are ignored.
        void AttachPreviewSync(TextBox editor) =>
            editor.PropertyChanged += (_, e) =>
            {
                if (e.Property == TextBox.TextProperty) SyncPreview();
            };
        var buttons = new WrapPanel();
        approve = Button("Approve", () => DecideAsync(true)); deny = Button("Deny", () => DecideAsync(false));
        approve.Classes.Add("primary");
        // Approve and deny are added and enabled only for pending proposals. DecideAsync relies on
        // their IsEnabled flags as its guard.
        approve.IsEnabled = deny.IsEnabled = State == "pending";
        if (State == "pending") { buttons.Children.Add(approve); buttons.Children.Add(deny); }
        // Reconsider appears only on dismissed proposals, and only when the library also
        // implements ILocalProposalReviewLibrary.
        if (State == "dismissed" && library is ILocalProposalReviewLibrary authorReview)
        {
            var reconsiderButton = new Button { Content = L10n.T("Reconsider") };
            reconsiderButton.Classes.Add("quiet");
            var reconsider = LiveTranslation.Content(reconsiderButton, () => L10n.T("Reconsider"));
            reconsider.Click += async (_, _) =>
            {
                // Disabling the button while the work runs stops a second click from starting a
                // parallel reconsideration.
                if (!reconsider.IsEnabled || CanAct?.Invoke() == false) return;
                reconsider.IsEnabled = false;
                try
                {
                    if (PrepareSource is not null && !await PrepareSource()) throw new InvalidDataException("The source draft changed or cannot be saved. Request a fresh proposal.");
                    // Only legacy proposals carry an original turn context to check with
                    // PrepareAccept; durable proposals skip this check.
                    var source = legacy is null ? null : (await OriginalAsync()).Context;
                    if (source is not null && PrepareAccept is not null && !await PrepareAccept(source))
                        throw new InvalidDataException("The original source does not match the saved chapter. Save that exact source or request a fresh proposal before reconsidering.");
                    // CanAct is checked again after the awaited preparation. If it now refuses,
                    // the button is re-enabled and nothing is written.
                    if (CanAct?.Invoke() == false) { reconsider.IsEnabled = true; return; }
                    var candidate = durable is not null
                        ? await authorReview.ReconsiderContinuityProposalAsync(durable.Id)
                        : await authorReview.ReconsiderAgentReferenceAsync(legacy!.TurnId, legacy.Proposal.Id);
                    // If the returned candidate is pending, the proposal was reopened. Any other
                    // state means an earlier reconsideration already exists.
                    LiveTranslation.SetText(status, () => L10n.T(candidate.State == "pending"
                        ? "Proposal reopened for review. The earlier denial is kept."
                        : "This proposal was already reconsidered. Review it in Proposals."));
                    StatusChanged?.Invoke(status.Text ?? "");
                    Reconsidered?.Invoke(candidate.State);
                    if (Changed is not null) await Changed();
                }
                catch (Exception error)
                {
                    // Any failure, including the InvalidDataException thrown above, becomes a
                    // translated status message, and the button is re-enabled so the author can
                    // retry.
                    LiveTranslation.SetText(status, () => L10n.Error(error).ToString());
                    StatusChanged?.Invoke(status.Text ?? "");
                    reconsider.IsEnabled = true;
                }
            };
            buttons.Children.Add(reconsider);
        }
        // The saved-reference button is offered once there is either an existing target or an
        // accepted entry to open.
        if (TargetId is not null || AcceptedId is not null)
        {
            buttons.Children.Add(Button("Open saved reference", async () =>
            {
                var entryType = Kind;
                // For reference-source proposals the entry type is read from the target snapshot,
                // defaulting to "lore", and TargetId is opened. Other kinds prefer AcceptedId and
                // fall back to TargetId.
                if (entryType == "reference-source" && durable?.TargetSnapshot is { Length: > 0 } targetSnapshot)
                    entryType = JsonSerializer.Deserialize<LocalBibleEntry>(targetSnapshot)?.EntryType ?? "lore";
                await (OpenReference?.Invoke(Kind == "reference-source" ? TargetId!.Value : AcceptedId ?? TargetId!.Value, entryType) ?? Task.CompletedTask);
            }));
        }
        if ((durable?.BookId ?? legacy?.BookId) is { } book)
        {
            // The label depends on whether a chapter is known. The chapter id, which may be null,
            // is passed on to OpenSource.
            buttons.Children.Add(Button((durable?.ChapterId ?? legacy?.ChapterId) is not null ? "Open source" : "Open book", () =>
            {
                OpenSource?.Invoke(book, durable?.ChapterId ?? legacy?.ChapterId);
                return Task.CompletedTask;
            }));
        }
        stack.Children.Add(buttons); stack.Children.Add(status);
    }
    /// <summary>
    /// Moves the details panel out of the expander and into the same position in the stack, so the
    /// editors show inline. Content is cleared first because a control can have only one visual
    /// parent. If no expander remains, the method returns and does nothing.
    /// </summary>
    public void ShowEditor()
    {
        if (Child is not StackPanel panel) return;
        var expander = panel.Children.OfType<Expander>().SingleOrDefault();
        if (expander is null) return;
        var index = panel.Children.IndexOf(expander);
        expander.Content = null;
        panel.Children.Remove(expander);
        panel.Children.Insert(index, details);
        // Not awaited; RefreshEvidenceAsync catches its own errors and shows them in the freshness
        // line.
        _ = RefreshEvidenceAsync();
    }
    public bool HasDraft => drafts.Edits.ContainsKey(ProposalId);
    /// <summary>
    /// Builds the edit from the editors, turning null text into "". Timeline and source bodies are
    /// serialized again from copies made with `with`; other kinds keep the body as plain text.
    /// </summary>
    private LocalReferenceEdit CurrentEdit()
    {
        var json = timeline is not null ? JsonSerializer.Serialize(timeline with
        {
            Title = title.Text ?? "",
            Notes = body.Text ?? "",
            When = when?.Text ?? "",
        }) : source is not null ? JsonSerializer.Serialize(source with { Note = body.Text ?? "" }) : body.Text ?? "";
        return new(title.Text ?? "", json, aliases.Text ?? "");
    }
    /// <summary>
    /// The English label is the translation key, so LiveTranslation can re-translate the button
    /// content when the language changes.
    /// </summary>
    private static Button Button(string label, Func<Task> action)
    {
        var button = new Button { Content = L10n.T(label), Margin = new(0, 0, 7, 0) };
        button.Classes.Add("quiet");
        var translated = LiveTranslation.Content(button, () => L10n.T(label));
        translated.Click += async (_, _) => await action(); return translated;
    }
    /// <summary>
    /// Reads the legacy agent turn once and caches it in originalTurn. This is reached only when
    /// legacy is set.
    /// </summary>
    private async Task<LocalAgentTurn> OriginalAsync() => originalTurn ??= await ((ILocalAgentProposalLibrary)library).ReadAgentTurnAsync(legacy!.TurnId);
    /// <summary>
    /// Fills three pieces of evidence: the series and book scope, the legacy request text, and the
    /// freshness lines for the source chapter and the target reference.
    /// </summary>
    private async Task RefreshEvidenceAsync()
    {
        try
        {
            var seriesId = durable?.SeriesId ?? legacy!.SeriesId;
            var bookId = durable?.BookId ?? legacy?.BookId;
            var series = (await library.ListSeriesAsync()).SingleOrDefault(s => s.Id == seriesId);
            // A book counts only if it belongs to the proposal's series; otherwise the scope line
            // shows the series alone.
            var book = bookId is { } scopedBook ? (await library.ListBooksAsync()).SingleOrDefault(b => b.Id == scopedBook && b.SeriesId == seriesId) : null;
            LiveTranslation.SetText(provenanceScope, () => L10n.T("Series") + " · " + series?.Title +
                (book is null ? "" : " · " + L10n.T("Book") + " · " + book.Title));
            if (legacy is not null)
            {
                requestProvenance.Text = (await OriginalAsync()).Question;
                requestHeading.IsVisible = requestProvenance.IsVisible = requestProvenance.Text.Length > 0;
            }
            var parts = new List<Func<string>>();
            if ((durable?.ChapterId ?? legacy?.ChapterId) is { } chapterId)
            {
                var chapter = await library.ReadChapterAsync(chapterId);
                // Durable proposals compare the chapter's ContentHash with the stored SourceHash.
                // Legacy proposals compare the chapter body with the original turn's context body.
                var original = durable is not null ? chapter.ContentHash == durable.SourceHash
                    : chapter.BodyMarkdown == (await OriginalAsync()).Context?.Body;
                // The lines are kept as functions so the freshness text re-renders in the current
                // language.
                parts.Add(() => $"{chapter.Title} · {L10n.T(original ? "Source unchanged" : "Source changed — request a fresh proposal.")}");
            }
            else parts.Add(() => L10n.T("Author-requested planning"));
            // The target is fresh only if it still exists and matches what the proposal was made
            // against. If the target is missing, fresh stays false and the warning is added.
            if (TargetId is { } target)
            {
                bool fresh = false;
                if (Kind == "timeline-event" && library is ILocalContinuityLibrary continuity)
                {
                    var events = await continuity.ListTimelineEventsAsync(seriesId);
                    fresh = events.Any(e => e.Id == target &&
                        LocalContinuityRules.PortableHash(e) == durable!.TargetHash);
                }
                else
                {
                    var current = (await library.ListBibleEntriesAsync(seriesId)).SingleOrDefault(e => e.Id == target);
                    if (current is not null)
                    {
                        // Legacy proposals compare content with the stored snapshot when there is
                        // one, and otherwise compare the entry revision with ExpectedRevision.
                        // Durable proposals compare PortableHash with TargetHash.
                        fresh = durable is null
                            ? (legacy!.Proposal.TargetSnapshot is { } old
                                ? LocalAgentRules.SameReferenceContent(current, old)
                                : current.Revision == legacy.Proposal.ExpectedRevision)
                            : LocalContinuityRules.PortableHash(current) == durable.TargetHash;
                    }
                }
                if (!fresh) parts.Add(() => L10n.T("Reference changed — request a fresh proposal."));
            }
            LiveTranslation.SetText(freshness, () => string.Join("\n", parts.Select(render => render())));
        }
        catch (Exception error) { LiveTranslation.SetText(freshness, () => L10n.Error(error).ToString()); }
    }
    /// <summary>
    /// Approves or denies the proposal using the current editor contents, and reports the outcome
    /// through status, StatusChanged, DecisionSaved and Changed.
    /// </summary>
    public async Task DecideAsync(bool accept)
    {
        DecisionSaved = false;
        // Both buttons must be enabled, meaning the proposal is pending and no decision is already
        // running, and CanAct must not refuse.
        if (!approve.IsEnabled || !deny.IsEnabled || CanAct?.Invoke() == false) return;
        approve.IsEnabled = deny.IsEnabled = false;
        try
        {
            // The edit is captured before any await, so the values that get saved are the ones
            // present when the author clicked.
            var edit = CurrentEdit();
            if (accept)
            {
                if (PrepareSource is not null && !await PrepareSource())
                    throw new InvalidDataException("The source draft changed or cannot be saved. Request a fresh proposal.");
                var source = legacy is null ? null : (await OriginalAsync()).Context;
                if (source is not null && PrepareAccept is not null && !await PrepareAccept(source))
                    throw new InvalidDataException("The source draft changed or cannot be saved. Request a fresh proposal.");
            }
            if (CanAct?.Invoke() == false) { approve.IsEnabled = deny.IsEnabled = true; return; }
            // The stored draft is compared with the edit captured at the start. Any difference,
            // such as text typed while the preparation was awaited, blocks approval.
            if (accept && drafts.Edits.TryGetValue(ProposalId, out var current) && current != edit)
                throw new InvalidDataException("This proposal has newer unsaved changes. Reopen it before approving.");
            // Durable approval first stages an edited copy of the proposal, then records the
            // decision with the edit. A denial passes a null edit.
            if (durable is not null)
            {
                var continuity = (ILocalContinuityLibrary)library;
                if (accept)
                    await continuity.StageContinuityProposalAsync(durable with
                    {
                        Title = edit.Title,
                        Body = edit.BodyMarkdown,
                        Aliases = edit.Aliases,
                    });
                await continuity.DecideContinuityProposalAsync(ProposalId, accept, accept ? edit : null);
            }
            else if (accept)
                await ((ILocalAgentLibrary)library).AcceptAgentReferenceAsync(legacy!.TurnId, ProposalId, edit);
            else await ((ILocalAgentLibrary)library).DismissAgentReferenceAsync(legacy!.TurnId, ProposalId);
            // The draft and its base are removed only after the write succeeds, so a failed
            // decision keeps the author's edits.
            DecisionSaved = true;
            drafts.Edits.Remove(ProposalId);
            drafts.Bases.Remove(ProposalId);
            LiveTranslation.SetText(status, () => L10n.T(accept ? "Reference saved. Your manuscript is unchanged." : "Proposal dismissed."));
            StatusChanged?.Invoke(status.Text ?? "");
            if (Changed is not null) await Changed();
        }
        catch (Exception error)
        {
            LiveTranslation.SetText(status, () => L10n.Error(error).ToString());
            StatusChanged?.Invoke(status.Text ?? "");
            // After a failure both buttons are enabled again, so the author can retry or choose
            // the other action.
            approve.IsEnabled = deny.IsEnabled = true;
        }
    }
}
