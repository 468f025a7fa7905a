/*
 * Small nested helper classes hold the state that ContinuityView's event handlers and list filters
 * need: evidence openers, knowledge-decision saves, lazily loaded source chunks, a deferred
 * entry-title reveal, catalogue and search filters, and reference-source actions. Each helper
 * keeps the library, series or entry that was current when it was created. After an await, most of
 * them check that `view.library` is still that same instance and `view.seriesId` still matches
 * before they touch the view. That stops late results from landing in a view that has moved to
 * another library or series. Scopes link into chains, such as ReferenceSourceScope to
 * BookSourceScope to SelectedEntryScope, so an action can reach the view it belongs to.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Belretor.Core.Library;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class ContinuityView : UserControl
{
    private sealed partial class LocalAnalysisEvidenceOpener
    {
        internal bool IsEvidenceChapter(LocalChapterSummary chapter) => chapter.Id == evidence.ChapterId;

        /// <summary>
        /// Async void event handler. `opened` is false either when no OpenKnowledgeSource callback
        /// is set or when the callback returns false, and in both cases the status line explains
        /// that the quotation was kept.
        /// </summary>
        public async void Execute(object? _, RoutedEventArgs args)
        {
            var view = row.claimScope.renderScope.view;
            if (!await view.CanLeaveAsync())
                return;
            bool opened = view.OpenKnowledgeSource is not null &&
                await view.OpenKnowledgeSource.Invoke(row.claimScope.claim.BookId, evidence);
            if (!opened)
                LiveTranslation.SetText(view.Status, () => L10n.T(
                    "This source changed or was removed. The original quotation is retained."));
        }

        internal async void OpenChapter(object? _, RoutedEventArgs args)
        {
            var render = row.claimScope.renderScope;
            var view = render.view;
            // `&&` short-circuits, so CanLeaveAsync is only asked when the view still shows the
            // captured library and series. Otherwise the click does nothing.
            bool leave = ReferenceEquals(view.library, render.owner) && view.seriesId == render.ownerSeries &&
                await view.CanLeaveAsync();
            if (leave)
                view.SourceRequested?.Invoke(row.claimScope.claim.BookId, evidence.ChapterId);
        }
    }

    private sealed class EvidenceSourceCaption
    {
        public string chapterTitle = "";
        public LocalAnalysisEvidenceOpener opener = null!;

        /// <summary>
        /// Caption text made from the chapter title, the evidence offset (labelled UTF16) and its
        /// source hash.
        /// </summary>
        internal string Describe() => L10n.F("Original source: {0} · UTF16 {1} · {2}",
            chapterTitle, opener.evidence.Offset, opener.evidence.SourceHash);
    }

    private sealed class KnowledgeDecisionSave
    {
        public string choice = "";
        public LocalKnowledgeAssertion? correction;
        public KnowledgeRowScope row = null!;

        internal async Task SaveKnowledgeAsync()
        {
            var render = row.claimScope.renderScope;
            var view = render.view;
            // OwnsLibrary only blocks the save when it returns false. If the callback is null, `==
            // false` is false and the save goes ahead.
            if (!ReferenceEquals(view.library, render.owner) || view.seriesId != render.ownerSeries ||
                view.OwnsLibrary?.Invoke(render.owner) == false)
                return;
            // A missing note becomes an empty string. Revision 0 is sent when no earlier decision
            // exists.
            await render.data.DecideKnowledgeAsync(row.claimScope.claim.Id, choice, correction,
                row.draft.Note.Text ?? "", row.decision?.Revision ?? 0);
            // Checked again because the user may have switched library or series while the save
            // was awaited. In that case the stale draft and view are left alone.
            if (!ReferenceEquals(view.library, render.owner) || view.seriesId != render.ownerSeries)
                return;
            // The draft is dropped only after a successful save, so a failed save keeps the typed
            // note.
            view.knowledgeDrafts.Remove(row.claimScope.claim.Id);
            await view.RenderKnowledgeAsync();
            LiveTranslation.SetText(view.Status, () => L10n.T("Author knowledge decision saved."));
            view.Saved?.Invoke();
        }
    }

    private sealed class SourceChunkSurface(ContinuityView view, ILocalLibrary? owner, System.Guid series,
        LocalTimelineRun run, Expander disclosure, ILocalContinuityLibrary? store)
    {
        /// <summary>
        /// Fills the expander the first time it runs. Once Content is set, later calls return at
        /// once, and nothing loads without both an owner and a continuity store.
        /// </summary>
        public async void Load(object? _, CancelRoutedEventArgs __)
        {
            if (disclosure.Content is not null || owner is null || store is null) return;
            try
            {
                // Chunks are keyed by Id so that the run's Plan order decides the display order.
                var sources = (await store.ListContinuitySourceChunksAsync(series, run.Id))
                .ToDictionary(chunk => chunk.Id);
                // The view also has to still be on the timeline area, not just the same library
                // and series.
                if (!ReferenceEquals(view.library, owner) || view.seriesId != series || view.area != "timeline") return;
                var panel = new StackPanel { Spacing = 8 };
                var index = 0;
                // Renders the next batch of up to 20 plan entries. For a 45-entry plan, the first
                // call shows 20 (index 20), the next click 20 more (index 40), and the last click
                // 5 (index 45). At that point no button is added.
                void RenderMore()
                {
                    foreach (var id in run.Plan.Skip(index).Take(20))
                    {
                        var source = sources[id];
                        var item = new StackPanel { Spacing = 5 };
                        item.Children.Add(LiveTranslation.Text(new TextBlock { Text = source.ChapterTitle + " · " +
                            L10n.T(source.Complete ? "Analysis saved" : "Awaiting result"), TextWrapping = TextWrapping.Wrap }, () => source.ChapterTitle + " · " +
                            L10n.T(source.Complete ? "Analysis saved" : "Awaiting result")));
                        item.Children.Add(new SelectableTextBlock { Text = source.Text, TextWrapping = TextWrapping.Wrap, MaxHeight = 220 });
                        if (source.Summary.Length > 0)
                            item.Children.Add(new TextBlock { Text = source.Summary, TextWrapping = TextWrapping.Wrap });
                        panel.Children.Add(new Expander { Header = source.ChapterTitle, Content = item,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch });
                    }
                    index += Math.Min(20, run.Plan.Count - index);
                    if (index < run.Plan.Count)
                    {
                        var more = LiveTranslation.Content(new Button { Content = L10n.T("Load earlier passages") }, () => L10n.T("Load earlier passages"));
                        // The button is removed before rendering, so the next batch and any new
                        // button go to the end of the panel.
                        more.Click += (_, _) => { panel.Children.Remove(more); RenderMore(); };
                        panel.Children.Add(more);
                    }
                }
                RenderMore();
                disclosure.Content = panel;
            }
            catch (Exception error)
            {
                // Errors are only reported while the view still shows the library and series the
                // load began for.
                if (ReferenceEquals(view.library, owner) && view.seriesId == series)
                    LiveTranslation.SetText(view.Status, () => L10n.Error(error).ToString());
            }
        }
    }

    /// <summary>
    /// Listens for layout passes until the entry title can be focused and scrolled into view, or
    /// until the request is stale.
    /// </summary>
    private sealed class EntryTitleReveal
    {
        public ContinuityView view = null!;
        public EventHandler? reveal;
        public Window? owner;
        public long version;
        public ILocalLibrary requestedLibrary = null!;
        public Guid requestedSeries;
        public string requestedArea = "";
        public Guid id;

        internal void OwnerClosed(object? sender, EventArgs args) => Retire();

        /// <summary>
        /// Unhooks both the layout and the window-closed handlers and clears the view's cancel
        /// slot, so Reveal cannot run again.
        /// </summary>
        internal void Retire()
        {
            view.LayoutUpdated -= reveal;
            if (owner is not null) owner.Closed -= OwnerClosed;
            view.cancelEntryReveal = null;
        }

        internal void Reveal(object? sender, EventArgs args)
        {
            // The request is stale if another opening has started (the version changed) or if the
            // library, series, area, selected entry or event, or ownership no longer match.
            if (version != view.opening || !ReferenceEquals(view.library, requestedLibrary) ||
                view.seriesId != requestedSeries || view.area != requestedArea ||
                (view.reference?.Id ?? view.timelineEvent?.Id) != id || view.OwnsLibrary?.Invoke(requestedLibrary) == false)
            {
                Retire(); return;
            }
            if (owner is not null && !ReferenceEquals(TopLevel.GetTopLevel(view), owner)) { Retire(); return; }
            // Not yet shown or arranged. It returns without retiring, so the next LayoutUpdated
            // tries again.
            if (!view.IsEffectivelyVisible || TopLevel.GetTopLevel(view) is not Window visibleWindow ||
                !visibleWindow.IsVisible || !view.EntryTitle.IsArrangeValid) return;
            Retire();
            view.EntryTitle.Focus();
            // Scrolls so the top of the title lines up with the top of the scroll viewer, and
            // keeps the horizontal offset.
            if (view.ContinuityScroll.Content is Visual content &&
                view.EntryTitle.TranslatePoint(new Point(), content) is { } target)
                view.ContinuityScroll.Offset = new Vector(view.ContinuityScroll.Offset.X, target.Y);
        }
    }

    private sealed class CatalogueScope
    {
        public Guid series;
        public ContinuityView view = null!;
        public Guid? selectId;

        internal bool InSeries(LocalBook book) => book.SeriesId == series;

        /// <summary>
        /// Any area other than timeline or lore is titled Characters.
        /// </summary>
        internal string AreaTitle() => L10n.T(view.area switch
        {
            "timeline" => "Timeline",
            "lore" => "Lore",
            _ => "Characters"
        });

        internal string SearchPlaceholder() => L10n.T(view.area == "timeline" ? "Search events" : "Search references");

        internal object NewLabel() => L10n.T(view.area == "timeline" ? "New event" : "New reference");

        internal object SaveLabel() => L10n.T(view.area == "timeline" ? "Save event" : "Save reference");

        /// <summary>
        /// When selectId is null, no item is selected, because a Guid never equals null.
        /// </summary>
        internal bool IsSelected(object item) =>
            item is LocalBibleEntry entry && entry.Id == selectId ||
            item is LocalTimelineEvent timelineEvent && timelineEvent.Id == selectId;
    }

    private sealed class SearchScope
    {
        public string query = "";
        public ContinuityView view = null!;

        /// <summary>
        /// Case-insensitive match in the current culture. An empty query matches every title.
        /// </summary>
        internal bool MatchesEvent(LocalTimelineEvent item) =>
            item.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase);

        internal bool MatchesEntry(LocalBibleEntry entry)
        {
            // The characters area keeps character entries. Any other area keeps place and lore
            // entries.
            bool inArea = view.area == "characters"
                ? entry.EntryType == "character"
                : entry.EntryType is "place" or "lore";
            return inArea && (entry.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                entry.Aliases.Contains(query, StringComparison.CurrentCultureIgnoreCase));
        }
    }

    private sealed class ErrorText
    {
        public Exception error = null!;

        internal string Describe() => L10n.Error(error).ToString();
    }

    private sealed class LinkSelection
    {
        public HashSet<Guid> selectedLinks = null!;

        /// <summary>
        /// Splits the linked entries into characters and all other entry types.
        /// </summary>
        internal bool IsLinkedCharacter(LocalBibleEntry entry) =>
            selectedLinks.Contains(entry.Id) && entry.EntryType == "character";

        internal bool IsLinkedObject(LocalBibleEntry entry) =>
            selectedLinks.Contains(entry.Id) && entry.EntryType != "character";
    }

    private sealed class SelectedEntryScope
    {
        public LocalBibleEntry captured = null!;
        public ContinuityView view = null!;

        internal bool IsOwnSource(LocalReferenceSource source) => source.EntryId == captured.Id;

        internal bool IsOwnMention(ReferenceMention mention) => mention.Entry.Id == captured.Id;
    }

    private sealed class BookSourceScope
    {
        public LocalBook book = null!;
        public SelectedEntryScope entryScope = null!;

        internal bool IsBookSource(LocalReferenceSource source) => source.BookId == book.Id;
    }

    private sealed class ReferenceSourceScope
    {
        public LocalReferenceSource source = null!;
        public BookSourceScope bookScope = null!;

        internal async Task OpenAsync()
        {
            var view = bookScope.entryScope.view;
            if (await view.CanLeaveAsync())
                view.SourceRequested?.Invoke(source.BookId, source.ChapterId);
        }

        /// <summary>
        /// Runs the delete through the view's GuardAsync wrapper instead of calling DeleteAsync
        /// directly.
        /// </summary>
        internal Task DeleteGuardedAsync() => bookScope.entryScope.view.GuardAsync(DeleteAsync);

        internal async Task DeleteAsync()
        {
            var view = bookScope.entryScope.view;
            // The source's revision is passed along with its Id. After that, the sources list is
            // re-rendered and Saved is raised.
            await view.continuity.DeleteReferenceSourceAsync(source.Id, source.Revision);
            await view.RenderSourcesAsync();
            view.Saved?.Invoke();
        }
    }

    private sealed partial class ChapterSourceScope
    {
        public LocalChapter chapter = null!;
        public ReferenceSourceScope sourceScope = null!;
    }
}
