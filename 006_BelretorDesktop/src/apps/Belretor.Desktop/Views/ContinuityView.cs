/*
 * Edits a series' continuity notes: character and place/lore reference entries, plus an ordered
 * timeline of events. It also handles a selected event's book links, a reference's confirmed
 * sources and review cards for suggested changes. The current area, selection and library decide
 * what is listed, what loads into the editor and what is saved. Most async work snapshots the
 * library, series and area before awaiting and drops its result if any of them changed meanwhile.
 * The Dirty check guards each action that would replace or override unsaved input.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Belretor.AgentTools;
using Belretor.Contract;
using Belretor.Core.Library;
using Belretor.Persistence.Sqlite;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class ContinuityView : UserControl
{
    /// <summary>
    /// Callback the host supplies, taking an id and a piece of analysis evidence and returning a
    /// success flag.
    /// </summary>
    public Func<Guid, LocalAnalysisEvidence, Task<bool>>? OpenKnowledgeSource { get; set; }

    /// <summary>
    /// Unsaved work is any dirty knowledge or proposal draft, any typed source note or quote, or
    /// editor fields that differ from the loaded record. For references the type default matches
    /// the area, so a blank new character form with an empty title counts as clean. For timeline
    /// events, the checked link boxes are compared as sorted id lists against the event's
    /// characters and lore together, so checking order does not matter.
    /// </summary>
    private bool Dirty => knowledgeDrafts.Values.Any(d => d.Dirty) || proposalDrafts.Values.Any(d => d.IsDirty()) || SourceNote.Text?.Length > 0 || SourceQuote.Text?.Length > 0 || (area != "timeline" ? (EntryTitle.Text ?? "") != (reference?.Title ?? "") || (Aliases.Text ?? "") != (reference?.Aliases ?? "") || (Notes.Text ?? "") != (reference?.BodyMarkdown ?? "") || EntryType != (reference?.EntryType ?? (area == "characters" ? "character" : "lore")) : (EntryTitle.Text ?? "") != (timelineEvent?.Title ?? "") || (When.Text ?? "") != (timelineEvent?.When ?? "") || (Notes.Text ?? "") != (timelineEvent?.Notes ?? "") || SelectedBook(EventBook) != timelineEvent?.BookId || SelectedChapter(EventChapter) != timelineEvent?.ChapterId || !linkChecks.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).Order().SequenceEqual(((timelineEvent?.CharacterIds ?? []).Concat(timelineEvent?.LoreIds ?? [])).Order()));

    private async Task ChangeAreaAsync(string destination)
    {
        // Staying in the same area is a no-op, and a cancelled leave prompt keeps the current area
        // and edits.
        if (destination == area || !await CanLeaveAsync()) return;
        // The selection, search text and legacy proposal paging reset before the reload, so
        // nothing from the old area is reselected in the new one.
        await GuardAsync(async () => { legacyProposalPages = 1; area = destination; reference = null; timelineEvent = null; Search.Text = ""; await ReloadAsync(); });
    }

    private Func<bool> CaptureViewOwner()
    {
        // Snapshots library, series, area and the opening counter. The returned check is false
        // once any of them changes, when there was no library, or when the host's OwnsLibrary
        // rejects the captured library.
        var owner = library; var series = seriesId; var destination = area; var version = opening;
        return () => owner is not null && version == opening && ReferenceEquals(owner, library) && series == seriesId && destination == area && (OwnsLibrary?.Invoke(owner) ?? true);
    }

    /// <summary>
    /// Reloads without asking for any particular entry to be reselected.
    /// </summary>
    public Task ReloadAsync() => ReloadAsync(null);
    private void Filter()
    {
        var query = Search.Text?.Trim() ?? "";
        // The previous flag value is restored rather than forced to false, so a caller that
        // already set it keeps it set.
        var oldChange = changing; changing = true;
        // Timeline search matches title plus when; the other areas match title plus aliases,
        // case-insensitively. The characters area lists only "character" entries and every other
        // area lists "place" and "lore". For example "ann" finds a title "Anna".
        Entries.ItemsSource = area == "timeline"
            ? events.Where(e => query.Length == 0 || $"{e.Title} {e.When}".Contains(query, StringComparison.OrdinalIgnoreCase)).Cast<object>().ToArray()
            : references.Where(e => (area == "characters" ? e.EntryType == "character" : e.EntryType is "place" or "lore") && (query.Length == 0 || $"{e.Title} {e.Aliases}".Contains(query, StringComparison.OrdinalIgnoreCase))).Cast<object>().ToArray();
        // Restores the current record as the list selection when it survives the filter.
        Entries.SelectedItem = reference as object ?? timelineEvent; changing = oldChange;
    }

    private async Task LoadSelectionAsync(object? selected)
    {
        if (selected is LocalTimelineEvent ev)
        {
            // The event editor panel shows only in the timeline area, and events never show the
            // source panel.
            reference = null; timelineEvent = ev; EventPanel.IsVisible = area == "timeline"; ActionPanel.IsVisible = true; DeleteEventButton.IsVisible = true; SourcePanel.IsVisible = false;
            // Book and chapter pickers are set while the flag is raised, and chapters load in
            // between because the chapter list depends on the chosen book.
            var was = changing; changing = true;
            EventBook.SelectedItem = EventBook.Items.OfType<SourceChoice>().FirstOrDefault(ForEventBook);
            await LoadChaptersAsync(EventBook, EventChapter);
            EventChapter.SelectedItem = EventChapter.Items.OfType<SourceChoice>().FirstOrDefault(ForEventChapter);
            changing = was;
        }
        else if (selected is LocalBibleEntry entry)
        {
            timelineEvent = null; reference = entry; EventPanel.IsVisible = false; ActionPanel.IsVisible = true; DeleteEventButton.IsVisible = false;
            // Sources can be confirmed only for characters in the characters area, or for
            // non-event, non-source entries in the reference area.
            SourcePanel.IsVisible = (area == "characters" && entry.EntryType == "character") || (area == "reference" && entry.EntryType is not ("event" or "source"));
            await RenderSourcesAsync();
        }
        else { reference = null; timelineEvent = null; EventPanel.IsVisible = false; ActionPanel.IsVisible = false; DeleteEventButton.IsVisible = false; SourcePanel.IsVisible = false; }
        // Fields fill from whichever record is selected; with neither they clear, which is how a
        // new blank entry starts.
        EntryTitle.Text = reference?.Title ?? timelineEvent?.Title ?? ""; Aliases.Text = reference?.Aliases ?? ""; Notes.Text = reference?.BodyMarkdown ?? timelineEvent?.Notes ?? ""; When.Text = timelineEvent?.When ?? "";
        // The type picker selects the item whose Tag equals the entry type, falling back to
        // "character" or "lore" by area, as Dirty does.
        Kind.SelectedItem = Kind.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag as string == (reference?.EntryType ?? (area == "characters" ? "character" : "lore")));
        // Links, knowledge and proposals render after the fields, since each reads the newly
        // selected record.
        await RenderTimelineBookLinksAsync();
        await RenderKnowledgeAsync();
        await RenderProposalsAsync();
    }

    private async Task SaveAsync()
    {
        if (library is null || OwnsLibrary?.Invoke(library) == false) return;
        var title = (EntryTitle.Text ?? "").Trim();
        // The title is trimmed first, so whitespace alone is refused.
        if (title.Length == 0) { Status.Text = L10n.T("A title of reasonable length is required."); return; }
        // Taken before the save await, so a reload is skipped if the user moved elsewhere while it
        // ran.
        var save = CaptureViewOwner();
        if (area == "timeline")
        {
            if (continuity is null) return;
            // A new event gets a fresh id and events.Count as its position, which puts it last.
            // Book and chapter come from the pickers only while the event panel is visible;
            // otherwise the stored values are kept.
            timelineEvent = await continuity.SaveTimelineEventAsync((timelineEvent ?? new LocalTimelineEvent(Guid.NewGuid(), seriesId, "", "", "", events.Count, null, null, [], [])) with
            {
                Title = title, When = When.Text ?? "", Notes = Notes.Text ?? "",
                BookId = EventPanel.IsVisible ? SelectedBook(EventBook) : timelineEvent?.BookId,
                ChapterId = EventPanel.IsVisible ? SelectedChapter(EventChapter) : timelineEvent?.ChapterId
            });
        }
        else reference = await library.SaveBibleEntryAsync(new LocalBibleDraft(reference?.Id, seriesId, area == "characters" ? "character" : EntryType,
            title, Notes.Text ?? "", Aliases.Text ?? "", reference?.Revision ?? 0));
        // The record is already stored here; only the refresh and the status message are dropped
        // when the view changed.
        if (!save()) return;
        // Passing the saved id reselects it after the reload, including a just-created entry.
        await ReloadAsync(reference?.Id ?? timelineEvent?.Id);
        Saved?.Invoke();
        LiveTranslation.SetText(Status, () => L10n.T(area == "timeline" ? "Event saved." : "Reference saved."));
    }

    private async Task ReconcileSavedContextAsync(bool allow)
    {
        // Approval needs the library to also implement the knowledge interface; otherwise nothing
        // happens.
        var data = library as ILocalKnowledgeLibrary;
        if (data is null || reference is null && timelineEvent is null) return;
        // Approval applies to saved content, so unsaved edits block it before any work starts.
        if (Dirty) { LiveTranslation.SetText(Status, () => L10n.T("Save your notes before changing context approval.")); return; }
        var owner = library; var series = seriesId; var savedReference = reference; var savedEvent = timelineEvent;
        var kind = savedReference is not null ? "reference" : "event";
        Guid id = savedReference?.Id ?? savedEvent!.Id;
        // The portable hash identifies the exact saved version being approved or withdrawn.
        var hash = savedReference is not null ? LocalContinuityRules.PortableHash(savedReference) : LocalContinuityRules.PortableHash(savedEvent!);
        // Serializing the whole decision list and hashing it ties the change to the decisions seen
        // at this moment.
        var decisionHash = LocalBookAnalysisRules.Hash(JsonSerializer.Serialize(await data.ListKnowledgeDecisionsAsync(series)));
        // Dirty and the context are checked again after the await; an edit or navigation during
        // the listing cancels the change.
        if (Dirty || !ReferenceEquals(library, owner) || series != seriesId || reference != savedReference || timelineEvent != savedEvent || OwnsLibrary?.Invoke(owner) == false) return;
        await data.ReconcileContinuityContextAsync(series, kind, id, hash, decisionHash, allow);
        if (!ReferenceEquals(library, owner) || series != seriesId) return;
        LiveTranslation.SetText(Status, () => L10n.T(allow ? "Saved notes approved for broad author context." : "Saved notes removed from broad author context."));
        await RenderKnowledgeAsync();
        Saved?.Invoke();
    }

    private async Task DeleteEventAsync()
    {
        // A top-level window is needed for the confirmation dialog; without one the delete does
        // not happen.
        if (continuity is null || timelineEvent is not { } current || (TopLevel.GetTopLevel(this) as Window) is not { } window
            || !await DeskDialogs.ConfirmAsync(window, L10n.T("Remove event"), L10n.F("Remove {0} from the timeline?", current.Title), L10n.T("Remove event"))) return;
        // The loaded revision is passed along with the id.
        await continuity.DeleteTimelineEventAsync(current.Id, current.Revision);
        timelineEvent = null; await ReloadAsync(); Saved?.Invoke();
    }

    private async Task MoveEventAsync(int delta)
    {
        if (continuity is null || timelineEvent is not { } current || !await CanLeaveWhileBusyAsync()) return;
        // For events [A, B, C], moving B with delta +1 gives index 1 and target 2; removing leaves
        // [A, C] and inserting at 2 gives [A, C, B].
        var ordered = events.ToList(); var index = ordered.FindIndex(e => e.Id == current.Id); var target = index + delta;
        // Moving the first event up or the last one down is a no-op.
        if (target < 0 || target >= ordered.Count) return;
        ordered.RemoveAt(index); ordered.Insert(target, current);
        // The whole reordered list is written, not just the one moved event.
        await continuity.ReorderTimelineEventsAsync(seriesId, ordered);
        await ReloadAsync(current.Id); Saved?.Invoke();
    }

    /// <summary>
    /// Proceeds at once when nothing is dirty; otherwise the answer to the discard prompt decides.
    /// </summary>
    private async Task<bool> CanLeaveWhileBusyAsync() => !Dirty || await ConfirmDiscardAsync();
    private async Task<bool> ConfirmDiscardAsync()
    {
        var window = TopLevel.GetTopLevel(this) as Window;
        // With no window the prompt cannot show, so the edits are kept.
        bool discard = window is not null && await DeskDialogs.ConfirmAsync(window, L10n.T("Unsaved reference"), L10n.T("Discard your unsaved changes to this reference?"), L10n.T("Discard changes"));
        if (discard)
        {
            proposalDrafts.Clear();
            knowledgeDrafts.Clear();
            SourceNote.Text = SourceQuote.Text = "";
            // Reloading the saved record overwrites the editor fields, which completes the
            // discard.
            await LoadSelectionAsync(area == "timeline" ? timelineEvent : reference);
        }
        return discard;
    }

    private void RenderTimeline()
    {
        TimelineCards.Children.Clear();
        // One card per event, in stored timeline order.
        foreach (var item in events)
        {
            var content = new StackPanel { Spacing = 10 };
            content.Children.Add(LiveTranslation.Text(new TextBlock { Text = string.IsNullOrWhiteSpace(item.When) ? L10n.T("When unspecified") : item.When, FontSize = 11, TextWrapping = TextWrapping.Wrap }, () => string.IsNullOrWhiteSpace(item.When) ? L10n.T("When unspecified") : item.When));
            content.Children.Add(new TextBlock { Text = item.Title, FontFamily = "Georgia", FontSize = 18, TextWrapping = TextWrapping.Wrap });
            var card = new Button { Content = content, Width = 210, MinHeight = 100, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Top };
            // Gives screen readers "when title"; Trim drops the leading space when "when" is
            // empty.
            AutomationProperties.SetName(card, $"{item.When} {item.Title}".Trim());
            // The list selection changes with the flag raised, and the editor loads only after the
            // leave prompt allows it.
            card.Click += async (_, _) => { if (await CanLeaveAsync()) { changing = true; Entries.SelectedItem = item; changing = false; await LoadSelectionAsync(item); } };
            TimelineCards.Children.Add(card);
        }
        // An empty timeline shows a hint in place of cards.
        if (events.Count == 0)
            TimelineCards.Children.Add(LiveTranslation.Text(new TextBlock { Text = L10n.T("Add the first event. You choose the chronology."), Classes = { "muted" }, Margin = new Thickness(12, 28), TextWrapping = TextWrapping.Wrap }, () => L10n.T("Add the first event. You choose the chronology.")));
    }

    /// <summary>
    /// The "not tied" choice has a null id, so both it and an empty picker read as no selection.
    /// </summary>
    private static Guid? SelectedBook(ComboBox picker) => (picker.SelectedItem as SourceChoice)?.Id;
    private static Guid? SelectedChapter(ComboBox picker) => (picker.SelectedItem as SourceChoice)?.Id;

    private async Task LoadChaptersAsync(ComboBox bookPicker, ComboBox chapterPicker)
    {
        // With no library or no book chosen, the only choice is "not tied", so the chapter can
        // never point into a missing book.
        if (library is null || SelectedBook(bookPicker) is not { } bookId) { chapterPicker.ItemsSource = new[] { new SourceChoice(null, L10n.T("(Not tied to a paragraph)")) }; chapterPicker.SelectedIndex = 0; return; }
        var chapters = await library.ListChaptersAsync(bookId);
        // The null "not tied" choice always stays first, and index 0 is selected; callers reselect
        // a stored chapter afterward.
        chapterPicker.ItemsSource = new[] { new SourceChoice(null, L10n.T("(Not tied to a paragraph)")) }.Concat(chapters.Select(c => new SourceChoice(c.Id, c.Title))).ToArray();
        chapterPicker.SelectedIndex = 0;
    }

    private async Task ConfirmSourceAsync()
    {
        // A book must be chosen; the chapter is optional.
        if (reference is null || continuity is null || library is null || SelectedBook(SourceBook) is not { } bookId) return;
        var chapterId = SelectedChapter(SourceChapter); var quote = SourceQuote.Text ?? "";
        LocalChapter? chapter = chapterId is null ? null : await library.ReadChapterAsync(chapterId.Value);
        // The chapter's content hash is stored only when a quote was entered and a chapter chosen,
        // recording which text the quote came from. Revision 0 marks a new source.
        await continuity.SaveReferenceSourceAsync(new LocalReferenceSource(Guid.NewGuid(), seriesId, reference.Id, bookId, chapterId, SourceNote.Text ?? "",
            quote, !string.IsNullOrEmpty(quote) ? chapter?.ContentHash : null, 0));
        // The inputs clear after saving so Dirty no longer counts them.
        SourceNote.Text = SourceQuote.Text = ""; await RenderSourcesAsync(); Saved?.Invoke(); LiveTranslation.SetText(Status, () => L10n.T("Reference confirmed."));
    }

    private void AddSharedProposal(ProposalReviewCard card)
    {
        // The library, series and area are captured so every card callback can tell whether the
        // user is still where the card was created.
        var sourceLibrary = library;
        var series = seriesId;
        var sourceArea = area;
        card.CanAct = () => CanActOnProposal(sourceLibrary, series, sourceArea, card);
        // Card messages reach the status line only while the captured library is still owned and
        // the area is unchanged.
        card.StatusChanged = message => { if ((OwnsLibrary?.Invoke(sourceLibrary!) ?? true) && area == sourceArea) Status.Text = message; };
        card.PrepareSource = async () =>
        {
            // A changed place stops the review and re-enables the legacy proposals control.
            if (sourceLibrary is null || series != seriesId || area != sourceArea || !(OwnsLibrary?.Invoke(sourceLibrary) ?? true))
            {
                card.StatusChanged?.Invoke(L10n.T("Your place changed before review finished."));
                LegacyProposals.IsEnabled = true;
                return false;
            }
            // Revision is refused over unsaved notes or while the view is busy.
            if (Dirty || busy)
            {
                card.StatusChanged?.Invoke(L10n.T("Save your notes before revising a suggestion."));
                return false;
            }
            return true;
        };
        card.OpenSource = (bookId, chapterId) => OpenSource(sourceLibrary, series, bookId, chapterId);
        card.OpenReference = (id, kind) => OpenProposalSourceAsync(sourceLibrary, series, card, id, kind);
        card.Changed = async () =>
        {
            if (sourceLibrary is null || series != seriesId || area != sourceArea)
            {
                card.StatusChanged?.Invoke(L10n.T("Your place changed before review finished."));
                return;
            }
            // The card's draft is dropped before the reload so Dirty does not keep reporting it.
            proposalDrafts.Remove(card.ProposalId);
            await ReloadAsync();
            Saved?.Invoke();
        };
        card.ShowEditor();
        ProposalCards.Children.Add(card);
    }

    private bool ProposalInArea(LocalContinuityProposal proposal)
    {
        // The timeline area shows only timeline-event suggestions.
        if (area == "timeline") return proposal.Kind == "timeline-event";
        var type = proposal.Kind;
        if (type == "reference-source")
        {
            // A reference-source suggestion takes the type of the entry it targets. If that entry
            // is not loaded, the type is read from the stored snapshot, and an unreadable snapshot
            // leaves the type empty so the suggestion is hidden.
            type = references.FirstOrDefault(e => e.Id == proposal.TargetId)?.EntryType ?? "";
            if (type.Length == 0 && !string.IsNullOrWhiteSpace(proposal.TargetSnapshot))
                try { type = JsonSerializer.Deserialize<LocalBibleEntry>(proposal.TargetSnapshot)?.EntryType ?? ""; } catch (JsonException) { }
        }
        // Other kinds are compared directly, so a "character" suggestion shows under characters
        // and "place" or "lore" elsewhere.
        return area == "characters" ? type == "character" : type is "place" or "lore";
    }

    private IReadOnlyList<LocalTimelineEvent> LikelyDuplicateEvents(LocalContinuityProposal proposal, string title, string when)
    {
        var normalizedTitle = NormalizeTimelineLabel(title);
        var normalizedWhen = NormalizeTimelineLabel(when);
        // A title with no letters or digits matches nothing.
        if (normalizedTitle.Length == 0) return [];
        // The event the suggestion already targets is excluded. A duplicate either has the same
        // normalized title and when, or sits in the same book and chapter with a similar title.
        return events.Where(existing => existing.Id != proposal.TargetId
            && ((NormalizeTimelineLabel(existing.Title) == normalizedTitle
            && NormalizeTimelineLabel(existing.When) == normalizedWhen)
            || (proposal.BookId is not null && existing.BookId == proposal.BookId && existing.ChapterId == proposal.ChapterId
            && SimilarTimelineTitles(existing.Title, title)))).ToArray();
    }

    /// <summary>
    /// Applies NFKC and invariant upper case, then keeps only runs of letters and digits joined by
    /// single spaces. "The  Fall—of Rome!" becomes "THE FALL OF ROME".
    /// </summary>
    private static string NormalizeTimelineLabel(string text) => string.Join(" ",
        System.Text.RegularExpressions.Regex.Matches(text.Normalize(NormalizationForm.FormKC).ToUpperInvariant(), "[\\p{L}\\p{Nd}]+").Select(m => m.Value));

    private static bool SimilarTimelineTitles(string left, string right)
    {
        var a = NormalizeTimelineLabel(left).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        var b = NormalizeTimelineLabel(right).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        // Identical word sets match only when they are non-empty.
        if (a.SetEquals(b)) return a.Count > 0;
        var shared = a.Intersect(b).Count(); var union = a.Union(b).Count();
        // At least two shared words and a 0.6 overlap ratio are required. "Siege of Tarn" against
        // "The Siege of Tarn" shares 3 of 4 words (0.75) and matches; "Fall of Rome" against "Rise
        // of Rome" shares 2 of 4 (0.5) and does not.
        return shared >= 2 && union > 0 && (double)shared / union >= .6;
    }

    // Lists the books linked to the selected event (this body stood as a second RenderTimelineRunsAsync).
    private async Task RenderTimelineBookLinksAsync()
    {
        // Clearing comes first so old rows disappear even when the method returns early.
        Runs.Children.Clear();
        if (continuity is null || library is null || timelineEvent is null) return;
        var captured = timelineEvent; var view = CaptureViewOwner();
        var links = await continuity.ListTimelineBookLinksAsync(captured.Id);
        // Results are dropped if another event was selected or the view changed during the query.
        if (timelineEvent != captured || !view()) return;
        foreach (var link in links)
        {
            var panel = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) }, Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(new TextBlock { Text = Source(link.BookId) ?? L10n.T("A removed book"), Classes = { "muted" }, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            // Jumping leaves the chapter null and asks before leaving unsaved edits.
            var jump = ActionButton(L10n.T("Jump to paragraph"), async () => { if (await CanLeaveAsync()) SourceRequested?.Invoke(link.BookId, null); }); Grid.SetColumn(jump, 1); panel.Children.Add(jump);
            var remove = ActionButton(L10n.T("Remove"), async () =>
            {
                // A concurrency-type failure only shows a message; the list re-renders either way
                // to match storage.
                try { await continuity.DeleteTimelineBookLinkAsync(link.Id, link.Revision); }
                catch (InvalidDataException) { Status.Text = L10n.T("That change was saved elsewhere. It was left untouched."); }
                await RenderTimelineBookLinksAsync(); Saved?.Invoke();
            }); Grid.SetColumn(remove, 2); panel.Children.Add(remove);
            Runs.Children.Add(Card(panel));
        }
    }

    private async Task ChooseTimelineBooksAsync()
    {
        // A panel with top margin 8 is a prompt or picker from an earlier call, so repeated clicks
        // do not stack them.
        if (timelineEvent is null || library is null || Runs.Children.OfType<Panel>().Any(p => p.Margin.Top == 8)) return;
        var books = await library.ListBooksAsync();
        var linkedIds = await continuity!.ListTimelineBookLinksAsync(timelineEvent.Id);
        // An event with no links gets a prompt row offering Close and Link a book, not a
        // checklist.
        if (linkedIds.Count == 0)
        {
            Panel closing = Runs.Children.OfType<Panel>().FirstOrDefault(p => p.Margin.Bottom > 0);
            if (closing is not null) Runs.Children.Remove(closing);
            var prompt = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
                Margin = new Thickness(0, 8, 0, 0)
            };
            prompt.Children.Add(LiveTranslation.Text(new TextBlock
            {
                Text = L10n.T("This event is not linked to any book yet."),
                Classes = { "muted" },
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            }, () => L10n.T("This event is not linked to any book yet.")));
            var link = ActionButton(L10n.T("Link a book"), async () =>
            {
                // Left margin 18 marks an open picker from this prompt, which is replaced and not
                // duplicated.
                if (Runs.Children.OfType<Panel>().FirstOrDefault(p => p.Margin.Left == 18) is { } existing) Runs.Children.Remove(existing);
                var picker = new StackPanel { Spacing = 4, Margin = new Thickness(18, 4, 0, 8) };
                var boxes = new List<CheckBox>();
                foreach (var book in books)
                {
                    var check = new CheckBox { Content = book.Title, IsChecked = false };
                    AutomationProperties.SetName(check, book.Title); boxes.Add(check); picker.Children.Add(check);
                }
                var save = ActionButton(L10n.T("Save new links"), async () =>
                {
                    try
                    {
                        // The checkboxes were built in the same order as books, so a box's index
                        // gives its book.
                        foreach (var id in boxes.Where(c => c.IsChecked == true).Select(c => books[boxes.IndexOf(c)].Id))
                            await continuity.SaveTimelineBookLinkAsync(new LocalTimelineBookLink(Guid.NewGuid(), seriesId, timelineEvent.Id, id));
                        await RenderTimelineBookLinksAsync();
                    }
                    catch (InvalidDataException) { Status.Text = L10n.T("That change was saved elsewhere. It was left untouched."); if (Runs.Children.OfType<Panel>().FirstOrDefault(p => p.Margin.Left == 18) is { } stale) Runs.Children.Remove(stale); }
                    Saved?.Invoke();
                });
                picker.Children.Add(save);
                // The picker goes just above the last child, keeping the prompt row at the bottom.
                var closeIndex = Runs.Children.Count - 1; Runs.Children.Insert(closeIndex, picker);
            }); Grid.SetColumn(link, 2);
            var close = ActionButton(L10n.T("Close"), async () => { await RenderTimelineBookLinksAsync(); }); Grid.SetColumn(close, 1);
            prompt.Children.Add(close);
            Runs.Children.Add(prompt);
            prompt.Children.Add(link);
            return;
        }
        var picker = new StackPanel { Spacing = 4, Margin = new Thickness(0, 8, 0, 4) };
        var boxes = new List<CheckBox>();
        foreach (var book in books)
        {
            // Boxes start checked for books that are already linked.
            var check = new CheckBox { Content = book.Title, IsChecked = linkedIds.Any(link => link.BookId == book.Id) };
            AutomationProperties.SetName(check, book.Title); boxes.Add(check); picker.Children.Add(check);
        }
        var save = ActionButton(L10n.T("Save links"), async () =>
        {
            try
            {
                // Links are read again at save time, so the comparison uses stored state, not the
                // state when the picker opened.
                var linked = (await continuity.ListTimelineBookLinksAsync(timelineEvent.Id)).ToList();
                var selected = boxes.Where(c => c.IsChecked == true).Select(c => books[boxes.IndexOf(c)].Id).ToHashSet();
                // Unchecked links are deleted only when their revision is above zero, and are
                // dropped from the local list either way. With links {A, B} and checks {B, C}, A
                // is deleted and C added.
                foreach (var removed in linked.Where(l => !selected.Contains(l.BookId)).ToArray()) { if (removed.Revision > 0) await continuity.DeleteTimelineBookLinkAsync(removed.Id, removed.Revision); linked.Remove(removed); }
                foreach (var id in selected.Where(id => linked.All(l => l.BookId != id))) await continuity.SaveTimelineBookLinkAsync(new LocalTimelineBookLink(Guid.NewGuid(), seriesId, timelineEvent.Id, id));
                await RenderTimelineBookLinksAsync();
            }
            catch (InvalidDataException) { Status.Text = L10n.T("That change was saved elsewhere. It was left untouched."); if (Runs.Children.OfType<Panel>().LastOrDefault() is { } stale) Runs.Children.Remove(stale); }
            Saved?.Invoke();
        });
        picker.Children.Add(save);
        Panel closing2 = Runs.Children.OfType<Panel>().FirstOrDefault(p => p.Margin.Bottom > 0);
        if (closing2 is null) Runs.Children.Add(picker);
        else { var at = Runs.Children.IndexOf(closing2); Runs.Children.Insert(at, picker); var row = closing2.Children[2] as Button; closing2.Children.Clear(); closing2.Children.Add(new StackPanel()); closing2.Children.Add(save); }
    }

    private static Button ActionButton(string text, Func<Task> action)
    {
        // The label is registered for live translation so it follows language changes.
        var button = new Button { Content = L10n.T(text), Classes = { "quiet", "compact" } };
        LiveTranslation.Content(button, () => L10n.T(text));
        button.Click += async (_, _) => await action();
        return button;
    }

    /// <summary>
    /// Wraps content in the settings card style with 14 units of padding.
    /// </summary>
    private static Border Card(Control content) => new() { Classes = { "settingsCard" }, Padding = new Thickness(14), Child = content };
}
