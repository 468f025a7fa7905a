/*
 * Shows and edits pulse points, removes them, opens their source passages and pages through
 * retained source passages, decision history and per-chapter structure bands. LoadPoint fills the
 * point editor and FocusPointEditor moves focus into it once layout has run. RemovePointAsync
 * replaces the shared run with the one continuity returns and then renders again.
 * StructureSnapshot feeds both the summary counts and the chapter bands, which are built only when
 * the disclosure first expands. Long lists grow in blocks of 20 behind a "load more" button.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Belretor.Core.Library;
using Belretor.Domain;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class PulseView : UserControl
{
    /// <summary>
    /// A null point hides the editor and resets the fields to defaults: first chapter, "tension"
    /// track, value 5, offset 0 and an empty note. The re-anchor button shows only when the point's
    /// chapter has a current hash that differs from the hash the point was made from.
    /// </summary>
    void LoadPoint(LocalPulsePoint? point)
    {
        PointEditor.IsVisible = point is not null;
        editingPoint = point;
        // Cleared on every load so a re-anchor request for one point never carries over to the
        // next.
        reanchorPoint = false;
        ReanchorPointButton.IsVisible = point is not null
            && currentChapterHashes.TryGetValue(point.ChapterId, out var currentHash)
            && point.SourceHash != currentHash;
        ReanchorPointButton.IsEnabled = true;
        // A point whose chapter is no longer listed gets a placeholder "Removed chapter" choice
        // appended, so its chapter can still be selected; book must be set because the placeholder
        // carries book.Id.
        if (point is not null && !PointChapter.Items.OfType<ChapterChoice>().Any(c => c.Chapter.Id == point.ChapterId) && book is not null)
            PointChapter.ItemsSource = PointChapter.Items.OfType<ChapterChoice>().Append(new ChapterChoice(new LocalChapterSummary(point.ChapterId, book.Id, L10n.T("Removed chapter"), int.MaxValue, 0, 0))).ToArray();
        PointChapter.SelectedItem = PointChapter.Items.OfType<ChapterChoice>().FirstOrDefault(c => c.Chapter.Id == point?.ChapterId) ?? PointChapter.Items.OfType<ChapterChoice>().FirstOrDefault();
        PointTrack.SelectedItem = PointTrack.Items.OfType<TrackChoice>().FirstOrDefault(t => t.Id == (point?.Track ?? "tension"));
        PointValue.Value = point?.Value ?? 5;
        PointOffset.Value = point?.OffsetWords ?? 0;
        PointNote.Text = point?.Note ?? "";
        // Focus moves only for a real point; the add button calls FocusPointEditor itself after
        // LoadPoint(null).
        if (point is not null)
            FocusPointEditor();
    }

    /// <summary>
    /// Focus is posted at Loaded priority so the expanded disclosure has been laid out before
    /// BringIntoView. The captured book and point ids make the callback do nothing if the user
    /// switched book or point before it runs.
    /// </summary>
    void FocusPointEditor()
    {
        PointEditor.IsVisible = true;
        PulseInterpretationDisclosure.IsExpanded = true;
        var requestedBook = book?.Id;
        var requestedPoint = editingPoint?.Id;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (book?.Id != requestedBook || editingPoint?.Id != requestedPoint || !PulseInterpretationDisclosure.IsVisible)
                return;
            PulseInterpretationDisclosure.BringIntoView();
            // Focus goes to the first enabled control in editor order, ending with the re-anchor
            // button.
            if (PointChapter.IsEnabled)
                PointChapter.Focus();
            else if (PointTrack.IsEnabled)
                PointTrack.Focus();
            else if (PointValue.IsEnabled)
                PointValue.Focus();
            else if (PointOffset.IsEnabled)
                PointOffset.Focus();
            else if (PointNote.IsEnabled)
                PointNote.Focus();
            else if (ReanchorPointButton.IsVisible && ReanchorPointButton.IsEnabled)
                ReanchorPointButton.Focus();
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Does nothing while another operation holds busy, without a run or continuity service, or
    /// when CanLeaveAsync refuses. The current run revision and the matching decision revision are
    /// sent with the request. Any error is shown in PulseStatus, and busy is always released in
    /// finally.
    /// </summary>
    async Task RemovePointAsync(LocalPulsePoint point)
    {
        if (busy || run is null || continuity is null || !await CanLeaveAsync()) return;
        busy = true;
        try
        {
            var runId = run.Id;
            var updated = await continuity.DecidePulsePointAsync(runId, point.Id, run.Revision, DecisionRevision(point), null);
            // The run returned by continuity replaces the shared one before the editor is cleared
            // and the view is rendered again.
            this.run = updated;
            LoadPoint(null);
            await RenderAsync();
        }
        catch (Exception error)
        {
            LiveTranslation.SetText(PulseStatus, () => L10n.Error(error).ToString());
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Matches a decision by the point's DecisionId or by its fingerprint, and returns 0 when no
    /// decision matches.
    /// </summary>
    long DecisionRevision(LocalPulsePoint point)
        => authorDecisions.FirstOrDefault(d => d.Id == point.DecisionId
            || d.Fingerprint == Belretor.Core.Library.LocalContinuityAnalysisRules.PointFingerprint(point))?.Revision ?? 0;

    async Task OpenRetainedPositionAsync(Guid bookId, Guid chapterId, int offset, IReadOnlyList<LocalContinuitySourceChunk> sources)
    {
        if (!await CanLeaveAsync()) return;
        // Finds the chunk whose half-open range [Offset, Offset + Text.Length) holds the offset.
        var chunk = sources.FirstOrDefault(c => c.ChapterId == chapterId && offset >= c.Offset && offset < c.Offset + c.Text.Length);
        if (chunk is not null && OpenExactSource is not null)
        {
            // The excerpt is at most 80 characters and is cut at the chunk end: for a chunk at
            // Offset 100 with 150 characters and offset 220, it starts at index 120 and takes
            // min(80, 30) = 30 characters.
            var excerpt = chunk.Text.Substring(offset - chunk.Offset, Math.Min(80, chunk.Text.Length - offset + chunk.Offset));
            if (!await OpenExactSource(bookId, new LocalAnalysisEvidence(chunk.Id, chapterId, chunk.SourceHash, offset, excerpt)))
                LiveTranslation.SetText(PulseStatus, () => L10n.T("This source changed or was removed. The original quotation is retained."));
        }
        else
        {
            // With no matching chunk or no OpenExactSource handler, only the raw position is
            // raised.
            SourcePositionRequested?.Invoke(bookId, chapterId, offset);
        }
    }

    async Task OpenPointSourceAsync(Guid bookId, LocalPulsePoint point, LocalChapter? analysedChapter)
    {
        if (!await CanLeaveAsync()) return;
        // Stored evidence takes priority; the chapter and hash checks below apply only to points
        // without evidence.
        if (point.Evidence is { } evidence && OpenExactSource is not null)
        {
            if (!await OpenExactSource(bookId, evidence))
                LiveTranslation.SetText(PulseStatus, () => L10n.T("This source changed or was removed. The original quotation is retained."));
            return;
        }
        if (library is null || !(await library.ListChaptersAsync(bookId)).Any(c => c.Id == point.ChapterId))
        {
            LiveTranslation.SetText(PulseStatus, () => L10n.T("This source changed or was removed. The original quotation is retained."));
            return;
        }
        var chapter = await library.ReadChapterAsync(point.ChapterId);
        // A point without a SourceHash skips the hash comparison and opens the chapter as it is
        // now.
        if (point.SourceHash is not null && chapter.ContentHash != point.SourceHash)
        {
            LiveTranslation.SetText(PulseStatus, () => L10n.T("This source changed or was removed. The original quotation is retained."));
            return;
        }
        SourceRequested?.Invoke(bookId, point.ChapterId);
    }

    /// <summary>
    /// originalSourcePage counts sources already shown, not pages. With 45 sources it moves 0 → 20
    /// → 40 → 45, and the button appears after the first two loads only.
    /// </summary>
    void LoadOriginalOutputPage()
    {
        foreach (var source in originalSources.Skip(originalSourcePage).Take(20))
            PulseOriginalOutput.Children.Add(LiveTranslation.Text(new SelectableTextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap }, () => source.ChapterTitle + "\n" + source.Summary + "\n" + string.Join("\n", (run?.Points ?? []).Where(p => p.Evidence?.ChunkId == source.Id).Select(p => L10n.T(char.ToUpperInvariant(p.Track[0]) + p.Track[1..]) + " · " + p.Value + "/10 · " + p.Note))));
        originalSourcePage += Math.Min(20, originalSources.Count - originalSourcePage);
        if (originalSourcePage < originalSources.Count)
        {
            var more = LiveTranslation.Content(new Button { Content = L10n.T("Load more passages") }, () => L10n.T("Load more passages"));
            // The button removes itself before the next block is appended, so only one button is
            // ever at the end.
            more.Click += (_, _) => { PulseOriginalOutput.Children.Remove(more); LoadOriginalOutputPage(); };
            PulseOriginalOutput.Children.Add(more);
        }
    }

    /// <summary>
    /// Flattens the history of every decision, newest first. Unlike the passage list, each render
    /// clears the panel and shows a single page of 20.
    /// </summary>
    void RenderDecisionHistory()
    {
        var entries = authorDecisions.SelectMany(d => d.History)
            .OrderByDescending(h => h.At)
            .ToArray();
        const int size = 20;
        var page = 0;
        void render()
        {
            PulseDecisionHistory.Children.Clear();
            foreach (var entry in entries.Skip(page * size).Take(size))
            PulseDecisionHistory.Children.Add(LiveTranslation.Text(new TextBlock
            {
                TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "muted" }
            }, () => entry.At.LocalDateTime.ToString("g") + " · " + L10n.T(entry.Action == "remove" ? "Remove point" : "Your interpretation") + " · "
                + L10n.T(char.ToUpperInvariant(entry.Point.Track[0]) + entry.Point.Track[1..]) + " " + entry.Point.Value + "/10\n" + entry.Point.Note));
            // With 45 entries, pages 0 and 1 show the button and page 2 (entries 40–44) does not.
            if (page * size + size < entries.Length)
            {
                var more = LiveTranslation.Content(new Button { Content = L10n.T("Load more") }, () => L10n.T("Load more"));
                more.Click += (_, _) => { page++; render(); };
                PulseDecisionHistory.Children.Add(more);
            }
        }
        render();
    }

    /// <summary>
    /// Set privately; RefreshStructurePresentation and RenderStructureBands return early while it
    /// is null.
    /// </summary>
    public LocalPulseStructureSnapshot? StructureSnapshot { get; private set; }

    void InitialiseStructure()
    {
        LiveTranslation.SetText(PulseWordsLabel, () => L10n.T("Words"));
        LiveTranslation.SetText(PulseChaptersLabel, () => L10n.T("Chapters"));
        LiveTranslation.SetText(PulseScenesLabel, () => L10n.T("Scenes"));
        LiveTranslation.SetText(PulseDialogueLabel, () => L10n.T("Estimated dialogue share"));
        LiveTranslation.SetText(PulseMeasurementSource, () => L10n.T("Measurements from saved text. Unsaved writing stays in the editor."));
        LiveTranslation.Header(PulseMethodDisclosure, () => L10n.T("How this estimate works"));
        LiveTranslation.SetText(PulseMethodCopy, () => L10n.T("An estimate based on how dialogue paragraphs are punctuated. Mixed paragraphs and other dialogue styles can affect it."));
        LiveTranslation.Header(PulseStructureDisclosure, () => L10n.T("Chapters and scenes"));
        LiveTranslation.Header(PulseInterpretationDisclosure, () => L10n.T("Interpretation"));
        LiveTranslation.Header(PulseHistoryDisclosure, () => L10n.T("History and details"));
        LiveTranslation.SetContent(PulseRefreshStructureButton, () => L10n.T("Refresh saved text"));
        LiveTranslation.SetText(PulseAgentRequired, () => L10n.T("An agent is needed for a new interpretation."));
        LiveTranslation.SetContent(PulseAnalyseButton, () => L10n.T("Run interpretation"));
        PulseRefreshStructureButton.Click += async (_, _) => await LoadStructureAsync();
        // Chapter bands are built on the first expansion only, and only if the panel is still
        // empty.
        PulseStructureDisclosure.Expanding += (_, _) => { if (PulseStructureBands.Children.Count == 0) RenderStructureBands(); };
        PulseAddPointButton.Click += async (_, _) =>
        {
            if (await CanLeaveAsync())
            {
                LoadPoint(null);
                FocusPointEditor();
            }
        };
        // Cancels any structure read still in flight once the view leaves the visual tree.
        DetachedFromVisualTree += (_, _) => structureRead?.Cancel();
        // Registers RefreshStructurePresentation with LiveTranslation so the counts are formatted
        // again through L10n.F, not just once.
        LiveTranslation.Observe(this, RefreshStructurePresentation);
    }

    void RefreshStructurePresentation()
    {
        var snapshot = StructureSnapshot;
        if (snapshot is null) return;
        // N0 adds group separators and P0 rounds to a whole percent, so 0.275 shows as 28% in a
        // culture such as en-US.
        PulseWordCount.Text = L10n.F("{0:N0}", snapshot.Structure.WordCount);
        PulseChapterCount.Text = L10n.F("{0:N0}", snapshot.Structure.Chapters.Count);
        PulseSceneCount.Text = L10n.F("{0:N0}", snapshot.SceneCount);
        PulseDialogueShare.Text = L10n.F("{0:P0}", snapshot.DialogueShare);
    }

    static string DialogueLabel(double share) => L10n.T("Estimated dialogue share") + ": " + L10n.F("{0:P0}", share);
    /// <summary>
    /// Needs both a snapshot and a library. Adds up to 20 chapter bands starting at offset, each
    /// filling its scene rows only when first expanded.
    /// </summary>
    void RenderStructureBands(int offset = 0)
    {
        if (StructureSnapshot is not { } saved || library is not { } owner) return;
        foreach (var chapter in saved.Structure.Chapters.Skip(offset).Take(20))
        {
            // Scenes with no words are left out, so scene numbers count only non-empty scenes,
            // while the header still counts all scenes.
            var scenes = chapter.Scenes.Where(s => s.WordCount > 0).ToArray();
            var rows = new StackPanel { Spacing = 6 };
            Expander band = null!;
            band = new Expander { Content = rows, HorizontalContentAlignment = HorizontalAlignment.Stretch, Header = LiveTranslation.Text(new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap }, () => L10n.F("{0} - {1:N0} words - {2:N0} scenes - {3:P0}", chapter.Title, chapter.WordCount, chapter.Scenes.Count, chapter.DialogueShare)) };
            LiveTranslation.Name(band, () => L10n.F("{0} - {1:N0} words - {2:N0} scenes - {3:P0}", chapter.Title, chapter.WordCount, chapter.Scenes.Count, chapter.DialogueShare));
            band.Expanding += async (_, _) =>
            {
                if (rows.Children.Count > 0) return;
                try
                {
                    foreach (var (scene, index) in scenes.Select((s, i) => (s, i)))
                    {
                        rows.Children.Add(new TextBlock
                        {
                            Text = L10n.F("Scene {0} · {1:N0} words", index + 1, scene.WordCount) + " · " + DialogueLabel(saved.SceneDialogueShares[(chapter.Id, scene.StartChar)]),
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "muted" }
                        });
                    }
                }
                catch (Exception error)
                {
                    rows.Children.Add(new TextBlock { Text = L10n.Error(error).ToString(), TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "muted" } });
                }
            };
            PulseStructureBands.Children.Add(band);
        }
        // The button asks for the next 20 chapters and removes itself first, so bands and button
        // stay in order.
        if (offset + 20 < saved.Structure.Chapters.Count)
        {
            var more = LiveTranslation.Content(new Button { Classes = { "quiet" } }, () => L10n.T("Load more chapters"));
            more.Click += (_, _) =>
            {
                PulseStructureBands.Children.Remove(more);
                RenderStructureBands(offset + 20);
            };
            PulseStructureBands.Children.Add(more);
        }
    }
}
