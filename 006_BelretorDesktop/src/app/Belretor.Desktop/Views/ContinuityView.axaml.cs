/*
 * Renders two parts of the continuity panel: the evidence for the selected reference entry, and
 * the history of timeline runs. RenderSourcesAsync lists confirmed sources book by book, then
 * scans the remaining chapters for detected mentions. Its confirm and remove actions persist the
 * change, re-render the list and raise Saved. RenderTimelineRunsAsync lists runs newest first and
 * adds retry buttons for failed, cancelled or interrupted runs, collecting them in
 * timelineRetryButtons. After each await, both methods check the captured view owner and return
 * early if it fails; RenderSourcesAsync also returns if the selected reference has changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Belretor.Contract;
using Belretor.Core.Library;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class ContinuityView : UserControl
{
    private async Task RenderSourcesAsync()
    {
        // Clearing happens before the guard, so the panels end up empty when nothing is selected
        // or the timeline area is shown.
        ConfirmedSources.Children.Clear();
        DetectedMentions.Children.Clear();
        if (reference is null || continuity is null || library is null || area == "timeline") return;
        // This snapshot is compared with the live field after every await; a mismatch means
        // another entry was selected meanwhile, and this render stops.
        var captured = reference;
        Func<bool> view = CaptureViewOwner();
        IReadOnlyList<LocalReferenceSource> all = await continuity.ListReferenceSourcesAsync(seriesId);
        // The negated All keeps a source only when its BookId matches one of the loaded books,
        // which is equivalent to Any with equality.
        LocalReferenceSource[] confirmed = all.Where(source =>
            source.EntryId == captured.Id
            && !books.All(book => book.Id != source.BookId)).ToArray();
        if (reference != captured || !view()) return;
        foreach (LocalBook book in books)
        {
            IReadOnlyList<LocalChapterSummary> chapterSummaries = await library.ListChaptersAsync(book.Id);
            if (reference != captured || !view()) return;
            foreach (LocalReferenceSource source in confirmed.Where(source => source.BookId == book.Id))
            {
                // A chapter is read only if its id is still among this book's summaries; otherwise
                // chapter stays null and the heading drops the chapter title.
                LocalChapter? chapter = source.ChapterId is Guid chapterId && chapterSummaries.Any(c => c.Id == chapterId) ? await library.ReadChapterAsync(chapterId) : null;
                if (reference != captured || !view()) return;
                var stack = new StackPanel { Spacing = 5 };
                stack.Children.Add(LiveTranslation.Text(new TextBlock
                {
                    Text = book.Title + (chapter is null ? "" : " · " + chapter.Title) + " · " + L10n.T("Confirmed reference"),
                    FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap
                }, () => book.Title + (chapter is null ? "" : " · " + chapter.Title) + " · " + L10n.T("Confirmed reference")));
                if (source.Note.Length > 0) stack.Children.Add(new TextBlock { Text = source.Note, TextWrapping = TextWrapping.Wrap });
                if (source.Quote.Length > 0) stack.Children.Add(new TextBlock { Text = "“" + source.Quote + "”", TextWrapping = TextWrapping.Wrap });
                // When chapter is null the comparison is against null, so any stored hash raises
                // the changed-source notice.
                if (source.SourceHash is not null && source.SourceHash != chapter?.ContentHash)
                    stack.Children.Add(LiveTranslation.Text(new TextBlock { Text = L10n.T("Source changed — review this quotation."), Classes = { "muted" }, TextWrapping = TextWrapping.Wrap }, () => L10n.T("Source changed — review this quotation.")));
                var actions = new WrapPanel { Classes = { "actions" } };
                Button open = ActionButton("Open source", async () => { if (await CanLeaveAsync()) SourceRequested?.Invoke(book.Id, source.ChapterId); });
                Button remove = ActionButton("Remove reference", async () =>
                {
                    // The source's Revision is passed along with its Id, and the list is rebuilt
                    // from the store afterwards.
                    await continuity.DeleteReferenceSourceAsync(source.Id, source.Revision);
                    await RenderSourcesAsync(); Saved?.Invoke();
                });
                actions.Children.Add(open); actions.Children.Add(remove);
                stack.Children.Add(actions);
                ConfirmedSources.Children.Add(Card(stack));
            }
            // A matcher is built once per book over the references collection, using fixed editor
            // options.
            ReferenceMentions mentions = new(references, new EditorOptions(true, true, true, true, true, false, "en-GB", false, "off", 60, "novel", 1.4, 0d, 0d, 18d, "Georgia", 656d));
            foreach (LocalChapterSummary summary in chapterSummaries)
            {
                // Chapters that already have a confirmed source for this entry are skipped, so a
                // chapter is never listed both as confirmed and as detected.
                if (confirmed.Any(source => source.ChapterId == summary.Id)) continue;
                LocalChapter? chapter = await library.ReadChapterAsync(summary.Id);
                if (reference != captured || !view()) return;
                // Only the first mention of the captured entry in a chapter becomes a suggestion.
                ReferenceMention? mention = mentions.Find(chapter.BodyMarkdown).FirstOrDefault(item => item.Entry.Id == captured.Id);
                if (mention is null) continue;
                var stack = new StackPanel { Spacing = 6 };
                stack.Children.Add(LiveTranslation.Text(new TextBlock { Text = L10n.T("Mention found") + " · " + book.Title + " · " + chapter.Title, TextWrapping = TextWrapping.Wrap }, () => L10n.T("Mention found") + " · " + book.Title + " · " + chapter.Title));
                stack.Children.Add(ActionButton("Confirm reference", async () =>
                {
                    // The quote is cut from the body at the mention's Start and Length. Storing
                    // the chapter's current ContentHash makes later edits trigger the
                    // changed-source notice above.
                    await continuity.SaveReferenceSourceAsync(new LocalReferenceSource(Guid.NewGuid(), seriesId, captured.Id, book.Id, chapter.Id, "", chapter.BodyMarkdown.Substring(mention.Start, mention.Length), chapter.ContentHash));
                    await RenderSourcesAsync(); Saved?.Invoke();
                }));
                DetectedMentions.Children.Add(Card(stack));
            }
        }
        // This notice is reached only if no early return happened, i.e. after every book was
        // processed.
        if (confirmed.Length == 0)
            ConfirmedSources.Children.Add(LiveTranslation.Text(new TextBlock { Text = L10n.T("No confirmed references yet."), Classes = { "muted" } }, () => L10n.T("No confirmed references yet.")));
    }

    private async Task RenderTimelineRunsAsync()
    {
        TimelineRuns.Children.Clear();
        // Reset together with the panel so the list holds only buttons that are currently shown.
        timelineRetryButtons.Clear();
        if (continuity is null || area != "timeline") return;
        Func<bool> view = CaptureViewOwner();
        IReadOnlyList<LocalTimelineRun> runs = await continuity.ListTimelineRunsAsync(seriesId);
        if (!view()) return;
        foreach (LocalTimelineRun run in runs.OrderByDescending(r => r.CreatedAt))
        {
            // Book ids that Source cannot resolve become empty strings and are filtered out; with
            // one known and one unknown book, scope is just the known title.
            string scope = string.Join(", ", run.BookIds.Select(id => Source(id) ?? "").Where(title => title.Length > 0));
            TimelineRuns.Children.Add(LiveTranslation.Text(new TextBlock
            {
                Text = run.Plan.Count > 0
                    ? L10n.F("{0:g} · {1} · Passages analysed: {2}/{3} · {4}", run.CreatedAt.LocalDateTime,
                        L10n.T(run.State), run.CompletedChunks.Count, run.Plan.Count, scope)
                    : L10n.F("{0:g} · {1} · passages analysed: {2}", run.CreatedAt.LocalDateTime, L10n.T(run.State), run.CompletedChunks.Count) + " · " + scope,
                TextWrapping = TextWrapping.Wrap, Classes = { "muted" }, FontSize = 12
            }, () => L10n.F("{0:g} · {1} · Passages analysed: {2}/{3} · {4}", run.CreatedAt.LocalDateTime, L10n.T(run.State), run.CompletedChunks.Count, run.Plan.Count, scope)));
            if (run.Plan.Count > 0) TimelineRuns.Children.Add(TimelineSourceHistory(run));
            if (!string.IsNullOrEmpty(run.Error)) TimelineRuns.Children.Add(new TextBlock { Text = run.Error, TextWrapping = TextWrapping.Wrap, FontSize = 12 });
            if (run.State is "failed" or "cancelled" or "interrupted")
            {
                // Visibility and enabled state are taken from agentAvailable and analysisRunning
                // at render time.
                Button retry = new() { Content = L10n.T("Retry"), IsVisible = agentAvailable, IsEnabled = !analysisRunning, Classes = { "quiet", "compact" }, HorizontalAlignment = HorizontalAlignment.Left };
                Button button = LiveTranslation.Content(retry, () => L10n.T("Retry"));
                button.Click += (_, _) => ContinueTimelineRun(run);
                timelineRetryButtons.Add(button);
                TimelineRuns.Children.Add(button);
            }
        }
    }

    private void ContinueTimelineRun(LocalTimelineRun run)
    {
        // Both conditions are checked again at click time, because they can change after the
        // button was rendered.
        if (agentAvailable && !analysisRunning) TimelineRetryRequested?.Invoke(run.SeriesId, run.BookIds, run.Id);
    }
}
