/*
 * Builds the pulse timeline and point list for the current run, book and library, then fills the
 * view's panels from the results. RenderAsync first copies the shared fields into locals and bumps
 * a generation counter. It then awaits chapter bodies, source chunks and author decisions, and
 * checks that nothing changed in the meantime before touching the UI. Chapter widths come from one
 * formula reused by the chapter rail, the scene row and each track lane, so their columns line up.
 * Click handlers capture the run and book as rendered here, not the fields as they stand later.
 */
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Belretor.Core.Library;
using Belretor.Desktop.ViewModels;
using Belretor.Domain;
using Avalonia.Interactivity;
using Avalonia.Media;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class PulseView : UserControl
{
    async Task RenderAsync()
    {
        // Each call increments the counter, so an older call that resumes after a newer one has
        // started sees a mismatch at the post-await check and returns without drawing.
        int generation = ++renderGeneration;
        var renderRun = run;
        var owner = library;
        var renderBook = book;
        var currentChapters = chapters;
        // Without a run, library or book there is nothing to draw, so the results are hidden and
        // both generated panels are emptied.
        if (renderRun is null || owner is null || renderBook is null)
        {
            UpdateRetry();
            PulseResults.IsVisible = false;
            PulsePoints.Children.Clear();
            PulseCanvas.Children.Clear();
            return;
        }
        // Bodies are read one chapter at a time and keyed by chapter id; their content hashes
        // drive the freshness checks below.
        Dictionary<Guid, LocalChapter> currentBodies = [];
        foreach (var chapter in currentChapters)
            currentBodies[chapter.Id] = await owner.ReadChapterAsync(chapter.Id);
        // A null continuity service yields empty source and decision lists, so the timeline falls
        // back to the live chapters and shows no evidence passages.
        var sources = continuity is null
            ? []
            : await continuity.ListContinuitySourceChunksAsync(renderRun.SeriesId, renderRun.Id);
        var decisions = continuity is null
            ? []
            : await continuity.ListPulseDecisionsAsync(renderBook.Id);
        // Aborts if a newer render began, the library, book or run was swapped, or the view is
        // Dirty while awaiting; drawing then would overwrite newer state or pending edits.
        if (generation != renderGeneration || library != owner
            || book?.Id != renderBook.Id || run?.Id != renderRun.Id || Dirty) return;
        // Author decisions are applied over the run's stored points before anything is drawn, so
        // the lanes and the list show the overlaid values.
        renderRun = renderRun with { Points = LocalContinuityAnalysisRules.Overlay(renderRun.Points, decisions) };
        authorDecisions = decisions;
        PulseDecisionHistory.Children.Clear();
        // The history is always cleared but only rebuilt while its disclosure is open.
        if (PulseDecisionDisclosure.IsExpanded) RenderDecisionHistory();
        currentChapterHashes = currentBodies.ToDictionary(entry => entry.Key, entry => entry.Value.ContentHash);
        var map = sources.ToDictionary(source => source.Id);
        // Plan ids with no matching chunk are dropped, keeping the plan's order for those that
        // remain.
        var ordered = renderRun.Plan.Where(map.ContainsKey).Select(id => map[id]).ToArray();
        var chapterBodies = currentBodies.ToDictionary();
        // The chapter rail and chronological tracks share this axis. When the stored
        // plan is still usable, show only chapters that contributed passages in their
        // reading order; otherwise fall back to the live chapters so analysis, retry,
        // and deletion-recovery controls remain available.
        var renderChapters = currentChapters;
        if (ordered.Length > 0)
        {
            // GroupBy keeps first-appearance order, so chapters follow the plan's passage order
            // rather than SortOrder.
            renderChapters = ordered.GroupBy(source => source.ChapterId).Select(group =>
            {
                var first = group.First();
                var live = currentChapters.FirstOrDefault(candidate => candidate.Id == group.Key);
                // A chapter that no longer exists gets its word count by splitting its chunks on
                // whitespace, e.g. "a b  c" counts as 3 words.
                int wordCount = live?.WordCount ?? group.Sum(source => source.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length);
                return new LocalChapterSummary(
                    first.ChapterId,
                    chapterBodies.GetValueOrDefault(group.Key)?.BookId ?? renderBook.Id,
                    live?.Title ?? L10n.T("Removed chapter"),
                    live?.SortOrder ?? int.MaxValue,
                    live?.Revision ?? 0,
                    wordCount);
            }).ToArray();
        }
        var liveIds = currentChapters.Select(chapter => chapter.Id);
        // The run is outdated if the stored hash count differs from the live chapter count (3
        // hashes vs 2 chapters), if a surviving chapter's hash changed, or if the plan's distinct
        // chapter order differs from the live order.
        bool changed = renderRun.SourceHashes.Count != liveIds.Count()
            || renderRun.SourceHashes.Any(pair =>
                currentChapterHashes.TryGetValue(pair.Key, out var hash) && hash != pair.Value)
            || (ordered.Length > 0 && !ordered.Select(source => source.ChapterId).Distinct().SequenceEqual(liveIds));
        UpdateRetry();
        PulseResults.IsVisible = true;
        PulsePoints.Children.Clear();
        PulseCanvas.Children.Clear();
        // The interpretation disclosure is opened automatically only on the first successful
        // render; later renders leave the user's choice alone.
        if (!interpretationShown)
        {
            interpretationShown = true;
            PulseInterpretationDisclosure.IsExpanded = true;
        }
        LiveTranslation.SetText(PulseInterpretationDate, () =>
            renderRun.CreatedAt is { } time
                ? L10n.F("Last rendered {0}", time.ToLocalTime().ToString("g", CultureInfo.CurrentCulture))
                : L10n.T("Not rendered yet"));
        PulseOriginalOutput.Children.Clear();
        // Only "pulse" chunks feed the paged original output, and paging restarts at the first
        // page, loaded now only if that section is open.
        var originalOrdered = ordered.Where(source => source.Kind == "pulse").ToArray();
        originalSources = originalOrdered;
        originalSourcePage = 0;
        if (PulseOriginalDisclosure.IsExpanded) LoadOriginalOutputPage();
        var latestChapters = ordered.Where(source => source.Kind == "pulse").ToArray();
        // A chapter title is named in the summary heading only when exactly one pulse passage
        // exists.
        var latestPassage = latestChapters.Length == 1 ? latestChapters[0] : null;
        LiveTranslation.SetText(PulseSummarySource, () => latestPassage is not null
            ? L10n.F("Summary of {0}", latestPassage.ChapterTitle)
            : L10n.T("Summary"));
        PulseSummarySource.IsVisible = renderRun.Summary.Length > 0;
        PulseSummary.Text = renderRun.Summary;
        // Word coverage sums whitespace-split words of the planned chunks whose Key is in
        // CompletedChunks, formatted with group separators.
        LiveTranslation.SetText(PulseCoverage, () => L10n.F("{0} passage analyses · {1} words",
            renderRun.CompletedChunks.Count, ordered.Where(source => renderRun.CompletedChunks.Contains(source.Key)).Sum(source => source.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length).ToString("N0", CultureInfo.CurrentCulture)));
        // A running run shows as queued even if sources changed; otherwise a change marks it
        // outdated.
        LiveTranslation.SetText(PulseFreshness, () => renderRun.State == "running" ? L10n.T("Status: queued")
            : changed ? L10n.T("Status: outdated")
            : L10n.T("Status: current"));
        if (renderRun.Error.Length > 0)
            PulseStatus.Text = renderRun.Error;
        // Floor of 1 avoids dividing by zero. Widths scale to 1200 units with a 150 minimum, e.g.
        // 1000/2000/3000 words give 200/400/600, while 100 of 6000 words gives 20, raised to 150.
        int total = Math.Max(1, renderChapters.Sum(chapter => chapter.WordCount));
        var chapterTrack = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        foreach (var chapter in renderChapters)
        {
            double width = Math.Max(150, chapter.WordCount * 1200.0 / total);
            var button = new Button { Content = new TextBlock { Text = chapter.Title, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, Width = width, MinHeight = 52 };
            // Navigation happens only when CanLeaveAsync returns true.
            button.Click += async (_, _) => { if (await CanLeaveAsync()) SourceRequested?.Invoke(renderBook.Id, chapter.Id); };
            chapterTrack.Children.Add(button);
        }
        PulseCanvas.Children.Add(chapterTrack);
        var sceneTrack = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        foreach (var chapter in renderChapters)
        {
            double width = Math.Max(150, chapter.WordCount * 1200.0 / total);
            var row = new Canvas { Width = width, Height = 28 };
            // The first scene returned gets no marker, so markers appear only at later scene
            // starts. A marker sits at offset × width ÷ words, clamped to keep its 22-unit width
            // inside the row, e.g. offset 500 of 1000 words at width 300 gives 150.
            foreach (var scene in PulseStructure.SplitScenes(chapterBodies.GetValueOrDefault(chapter.Id)?.BodyMarkdown ?? string.Empty).Skip(1))
            {
                var marker = new Button { Content = "│", Width = 22, Height = 26,
                    Padding = new Avalonia.Thickness(0), Classes = { "quiet" } };
                LiveTranslation.Tip(marker, () => L10n.T("Open this scene in the manuscript"));
                LiveTranslation.Name(marker, () => L10n.F("Open scene at {0}", scene.OffsetWords));
                Canvas.SetLeft(marker, Math.Clamp(scene.OffsetWords * width / Math.Max(1, chapter.WordCount), 0, width - 22));
                marker.Click += async (_, _) => { if (await CanLeaveAsync()) SourcePositionRequested?.Invoke(renderBook.Id, chapter.Id, scene.OffsetWords); };
                row.Children.Add(marker);
            }
            sceneTrack.Children.Add(row);
        }
        PulseCanvas.Children.Add(sceneTrack);
        // Each track gets a capitalized label row, then one lane per chapter with the same widths
        // as the rails above.
        foreach (var track in Tracks)
        {
            PulseCanvas.Children.Add(LiveTranslation.Text(new TextBlock
            {
                Text = L10n.T(char.ToUpperInvariant(track[0]) + track[1..]),
                FontSize = 11,
                FontWeight = Avalonia.Media.FontWeight.SemiBold
            }, () => L10n.T(char.ToUpperInvariant(track[0]) + track[1..])));
            var rowLane = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
            foreach (var chapter in renderChapters)
            {
                double width = Math.Max(150, chapter.WordCount * 1200.0 / total);
                // Points are matched to this lane by chapter id and track name and ordered by word
                // offset.
                var points = renderRun.Points.Where(point => point.ChapterId == chapter.Id && point.Track == track).OrderBy(point => point.OffsetWords).ToArray();
                var lane = new Canvas { Width = width, Height = 86, Background = Avalonia.Media.Brushes.Transparent };
                lane.Children.Add(new Border { Width = width, Height = 1, Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#718277")), Margin = new Avalonia.Thickness(0, 80, 0, 0) });
                foreach (var point in points)
                {
                    var marker = new Button { Content = point.Value.ToString(), Width = 30, Height = 28,
                        Padding = new Avalonia.Thickness(0), FontSize = 11 };
                    // Horizontal position uses width minus the 30-unit button, so a point at the
                    // chapter's end stays inside the lane.
                    Canvas.SetLeft(marker, Math.Clamp(point.OffsetWords / (double)Math.Max(1, chapter.WordCount) * (width - 30), 0, width - 30));
                    // Higher values sit higher, above the line drawn at 80: value 10 gives top 4,
                    // value 5 gives 30, value 0 gives 56.
                    Canvas.SetTop(marker, 56 - point.Value * 5.2);
                    ToolTip.SetTip(marker, point.Note);
                    LiveTranslation.Name(marker, () => L10n.F("Pulse {0}: {1}/10", L10n.T(
                            char.ToUpperInvariant(point.Track[0]) + point.Track[1..]), point.Value));
                    marker.Click += async (_, _) => await OpenPointSourceAsync(renderBook.Id, point, chapterBodies.GetValueOrDefault(point.ChapterId));
                    lane.Children.Add(marker);
                }
                rowLane.Children.Add(lane);
            }
            PulseCanvas.Children.Add(rowLane);
        }
        // The list follows the timeline's chapter order, then offset. Points whose chapter is not
        // in renderChapters get index -1 and sort first.
        foreach (var point in renderRun.Points.OrderBy(point => renderChapters.Select(chapter => chapter.Id).ToList().IndexOf(point.ChapterId))
            .ThenBy(point => point.OffsetWords))
        {
            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(LiveTranslation.Text(new TextBlock
            {
                Text = $"{renderChapters.FirstOrDefault(chapter => chapter.Id == point.ChapterId)?.Title ?? currentChapters.FirstOrDefault(chapter => chapter.Id == point.ChapterId)?.Title ?? L10n.T("Removed chapter")} · {L10n.T(char.ToUpperInvariant(point.Track[0]) + point.Track[1..])} {point.Value}/10 · {L10n.T(point.Source == "author" ? "Your interpretation" : "Agent interpretation")}",
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            }, () => $"{renderChapters.FirstOrDefault(chapter => chapter.Id == point.ChapterId)?.Title ?? currentChapters.FirstOrDefault(chapter => chapter.Id == point.ChapterId)?.Title ?? L10n.T("Removed chapter")} · {L10n.T(char.ToUpperInvariant(point.Track[0]) + point.Track[1..])} {point.Value}/10 · {L10n.T(point.Source == "author" ? "Your interpretation" : "Agent interpretation")}"));
            panel.Children.Add(new TextBlock { Text = point.Note, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            // Evidence is shown only when its chunk is among the loaded sources.
            if (point.Evidence is { } evidence && map.TryGetValue(evidence.ChunkId, out var chunk))
            {
                var evidencePanel = new Expander { Header = L10n.T("Analysed passage"), HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, Content = new SelectableTextBlock { Text = chunk.Text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxHeight = 220 } };
                panel.Children.Add(LiveTranslation.Header(evidencePanel, () => L10n.T("Analysed passage")));
            }
            // The note appears when the point's recorded hash differs from the current body hash,
            // including when the chapter body is absent.
            if (point.SourceHash is not null
                && currentBodies.GetValueOrDefault(point.ChapterId)?.ContentHash != point.SourceHash)
                panel.Children.Add(LiveTranslation.Text(new TextBlock
                {
                    Text = L10n.T("Out of date — the manuscript has changed since this analysis."), Classes = { "muted" },
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                }, () => L10n.T("Out of date — the manuscript has changed since this analysis.")));
            var actions = new WrapPanel { Classes = { "actions" } };
            var edit = LiveTranslation.Content(new Button { Content = L10n.T("Edit point"), Classes = { "quiet", "compact" } }, () => L10n.T("Edit point"));
            // Editing loads the point into the editor only after CanLeaveAsync allows it.
            edit.Click += async (_, _) => { if (await CanLeaveAsync()) LoadPoint(point); };
            actions.Children.Add(edit);
            var source = LiveTranslation.Content(new Button { Content = L10n.T("Open source"), Classes = { "quiet", "compact" } }, () => L10n.T("Open source"));
            source.Click += async (_, _) => await OpenPointSourceAsync(renderBook.Id, point, chapterBodies.GetValueOrDefault(point.ChapterId));
            actions.Children.Add(source);
            var remove = LiveTranslation.Content(new Button { Content = L10n.T("Remove point"), Classes = { "quiet", "compact" } }, () => L10n.T("Remove point"));
            remove.Click += async (_, _) => await RemovePointAsync(point);
            actions.Children.Add(remove);
            panel.Children.Add(actions);
            PulsePoints.Children.Add(new Border { Classes = { "settingsCard" }, Padding = new Avalonia.Thickness(14), Child = panel });
        }
    }
}
