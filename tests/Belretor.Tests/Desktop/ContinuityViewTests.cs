/*
 * Headless UI tests that start the real main window on a temporary library, open the continuity
 * views by command or shortcut, and drive them through their buttons. DeskAsync prepares the
 * library, disposes it and starts the window, then opens the only book and waits for its chapter.
 * Each test then reads the library again and waits until the stored state matches what the view
 * should have saved. Until, Start and FindJacket come from ShellTests through a static import, and
 * each test closes its window at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Belretor.Core.Library;
using Belretor.Desktop;
using Belretor.Desktop.Continuity;
using Belretor.Desktop.Localization;
using Belretor.Desktop.ViewModels;
using Belretor.Desktop.Views;
using Belretor.Persistence.Sqlite;
using Belretor.Tests.Persistence;
using Xunit;
using static Belretor.Tests.Desktop.ShellTests;

namespace Belretor.Tests.Desktop;

/// <summary>Timeline, sources, the suggestions queue, Pulse and continuity search, opened from the desk as MainWindow opens them.</summary>
[Collection("MainWindow")]
public sealed class ContinuityViewTests
{
    /// <summary>
    /// Lists the window and every window it owns, at every depth, so dialogs and palettes are
    /// searched too.
    /// </summary>
    static IEnumerable<Window> Windows(Window window) => [window, .. window.OwnedWindows.SelectMany(Windows)];

    /// <summary>
    /// Waits for the first control of type T that is effectively visible in any of those windows
    /// and returns it.
    /// </summary>
    static async Task<T> Shown<T>(Window window) where T : Control
    {
        T? found = null;
        await Until(() => (found = Windows(window).SelectMany(w => w.GetVisualDescendants()).OfType<T>().FirstOrDefault(c => c.IsEffectivelyVisible)) is not null);
        return found!;
    }

    // Until what the library now holds says the job is done.
    static async Task Holds(Func<Task<bool>> done)
    {
        // Polls at most 1500 times with 10 ms pauses, about 15 seconds, running dispatcher jobs
        // between checks so the view's saves can progress. The final assert reports a timeout as a
        // test failure.
        for (var i = 0; i < 1500 && !await done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        Assert.True(await done());
    }

    /// <summary>
    /// Raises Click directly, without a pointer, and does not check whether the button is enabled.
    /// </summary>
    static void Press(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    // The first button in this part of the view that carries this label, once it is there.
    static async Task Press(ILogical scope, string label)
    {
        Button? found = null;
        // Labels are compared after localization, and only enabled buttons count, so a button that
        // is still disabled is not pressed.
        await Until(() => (found = scope.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == L10n.T(label) && b.IsEffectivelyEnabled)) is not null);
        Press(found!);
    }

    // Ctrl+Shift+P, the command's name, then "Run command".
    static async Task RunCommandAsync(Window window, string command)
    {
        window.KeyPressQwerty(PhysicalKey.P, RawInputModifiers.Control | RawInputModifiers.Shift);
        await Until(() => window.OwnedWindows.Count > 0);
        // The palette is taken as the last window the main window owns, which is the one the
        // shortcut has just opened.
        var palette = window.OwnedWindows[^1];
        palette.GetVisualDescendants().OfType<TextBox>().First().Text = L10n.T(command);
        Dispatcher.UIThread.RunJobs();
        await Press(palette, "Run command");
    }

    [AvaloniaFact]
    public async Task KeepsTheTimeline()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, library, chapter) = await DeskAsync(temp, "They met at the gate.");
        async Task<string[]> Events() => [.. (await library.ListTimelineEventsAsync(chapter.SeriesId)).OrderBy(e => e.SortOrder).Select(e => e.Title)];
        await RunCommandAsync(window, "Timeline");
        var view = await Shown<ContinuityView>(window);
        // Each save is awaited in the library before the next New, so the two events are stored in
        // the order Arrival, Departure.
        foreach (var title in new[] { "Arrival", "Departure" })
        {
            await Until(() => !view.IsBusy);
            Press(view.FindControl<Button>("NewButton")!);
            view.FindControl<TextBox>("EntryTitle")!.Text = title;
            Press(view.FindControl<Button>("SaveButton")!);
            await Holds(async () => (await Events()).Contains(title) && !view.IsBusy);
        }
        // Earlier acts on the event still open in the form, the last one saved (Departure), so the
        // stored order swaps; Later then restores it.
        Press(view.FindControl<Button>("EarlierButton")!);
        await Holds(async () => (await Events()).SequenceEqual(["Departure", "Arrival"]) && !view.IsBusy);
        Press(view.FindControl<Button>("LaterButton")!);
        await Holds(async () => (await Events()).SequenceEqual(["Arrival", "Departure"]) && !view.IsBusy);

        Press(view.FindControl<Button>("LinkBooksButton")!);
        var runs = view.FindControl<StackPanel>("Runs")!;
        await Press(runs, "Link a book");
        await Until(() => runs.GetLogicalDescendants().OfType<CheckBox>().Any());
        runs.GetLogicalDescendants().OfType<CheckBox>().Single(c => c.Content as string == "Book").IsChecked = true;
        await Press(runs, "Save new links");
        var departure = (await library.ListTimelineEventsAsync(chapter.SeriesId)).Single(e => e.Title == "Departure");
        await Holds(async () => (await library.ListTimelineBookLinksAsync(departure.Id)).SingleOrDefault()?.BookId == chapter.BookId);

        Press(view.FindControl<Button>("DeleteEventButton")!);
        // The delete confirmation is owned by the window that hosts the view, so the test waits
        // for a window that window owns.
        var report = TopLevel.GetTopLevel(view) as Window;
        await Until(() => report!.OwnedWindows.Count > 0);
        await Press(report!.OwnedWindows[^1], "Remove event");
        await Holds(async () => (await Events()).SequenceEqual(["Arrival"]));
        window.Close();
    }

    [AvaloniaFact]
    public async Task OpensTheTimelineEventsSourceInTheEditor()
    {
        await using var temp = await TempLibrary.CreateAsync();
        // A second chapter "Two" and a timeline event pointing at it are staged, so opening the
        // event's source must switch the editor away from chapter One.
        var (window, desk, _, _) = await DeskAsync(temp, "They met at the gate.", async (l, c) =>
        {
            var later = await l.CreateChapterAsync(c.BookId, "Two");
            await l.SaveChapterAsync(new(later.Id, later.Revision, later.ContentHash, "Two", "They parted at dawn.", "save"));
            await l.SaveTimelineEventAsync(new(Guid.NewGuid(), c.SeriesId, "Parting", "", "", 0, c.BookId, later.Id, [], []));
        });
        await RunCommandAsync(window, "Timeline");
        var view = await Shown<ContinuityView>(window);
        await Until(() => !view.IsBusy && view.FindControl<TextBox>("EntryTitle")!.Text == "Parting");
        Press(view.FindControl<Button>("EventOpenSourceButton")!);
        // Success also requires that no owned windows are left open.
        await Until(() => desk.Session?.Current?.Title == "Two" && window.FindControl<AvaloniaEdit.TextEditor>("Editor")!.Text == "They parted at dawn."
            && window.OwnedWindows.Count == 0);
        window.Close();
    }

    // A finished whole-book character extraction (the part the agent does), staged as the library keeps it.
    static async Task StageExtractionAsync(LocalLibrary library, LocalChapter chapter, string claim, string quote)
    {
        var book = (await library.ListBooksAsync()).Single(b => b.Id == chapter.BookId);
        // Plans a characters analysis of the single chapter. Only chunks in the "source" phase get
        // the claim and its quote, and all chunks are then marked complete before the run is.
        var (run, chunks) = Belretor.Desktop.Agents.BookAnalysisService.Plan(book, "characters", [chapter], "", "", "");
        run = await library.SaveBookAnalysisRunAsync(await library.CreateBookAnalysisAsync(run, chunks) with { State = "running" });
        foreach (var chunk in await library.ListBookAnalysisChunksAsync(run.Id))
            await library.SaveBookAnalysisChunkAsync(chunk with
            {
                State = "complete",
                Extracted = chunk.Plan.Phase != "source" ? [] :
                    [new(Guid.NewGuid(), "character", "Mara", "", claim, "world", [new(chunk.Id, chapter.Id, chapter.ContentHash, 0, quote)])]
            });
        await library.SaveBookAnalysisRunAsync((await library.ListBookAnalysisRunsAsync(book.Id)).Single() with { State = "complete" });
    }

    [AvaloniaFact]
    public async Task VerifiesSourcesAndFacts()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, library, chapter) = await DeskAsync(temp, "Mara waited by the gate.", async (l, c) =>
        {
            await l.SaveBibleEntryAsync(new LocalBibleDraft(null, c.SeriesId, "character", "Mara", "A smuggler.", ""));
            await StageExtractionAsync(l, c, "Mara waits at the gate.", "Mara waited by the gate.");
        });
        await RunCommandAsync(window, "Characters");
        var index = await Shown<BookIndexView>(window);
        var entries = index.FindControl<ListBox>("IndexEntries")!;
        await Until(() => entries.Items.OfType<LocalBibleEntry>().Any());
        entries.SelectedItem = entries.Items.OfType<LocalBibleEntry>().Single();
        Press(index.FindControl<Button>("IndexEvidenceButton")!);
        var view = await Shown<ContinuityView>(window);
        await Press(view.FindControl<StackPanel>("DetectedMentions")!, "Confirm reference");
        await Holds(async () => (await library.ListReferenceSourcesAsync(chapter.SeriesId)).SingleOrDefault()?.Quote == "Mara");
        await Press(view.FindControl<StackPanel>("ConfirmedSources")!, "Remove reference");
        await Holds(async () => (await library.ListReferenceSourcesAsync(chapter.SeriesId)).Count == 0);

        var facts = view.FindControl<StackPanel>("ExtractedEvidenceCards")!;
        var knowledge = (ILocalKnowledgeLibrary)library;
        // Reads the current decision on the only knowledge claim, or null before any exists.
        async Task<LocalKnowledgeDecisionEntry?> Decision() => (await knowledge.ListKnowledgeDecisionsAsync(chapter.SeriesId)).SingleOrDefault()?.Current;
        await Press(facts, "Confirm original fact");
        await Holds(async () => (await Decision())?.Decision == "confirmed" && !view.IsBusy);
        // Projects the claim through the knowledge service, to check the confirmed text before the
        // correction.
        var projector = new Belretor.Desktop.Agents.ContinuityKnowledgeService((LocalLibrary)library, knowledge, (LocalLibrary)library);
        var claim = (await knowledge.ListKnowledgeClaimsAsync(chapter.SeriesId)).Single();
        Assert.Equal("Mara waits at the gate.", (await projector.ProjectClaimAsync(await projector.CaptureAsync(chapter.SeriesId), claim.Id))?.Text);
        await Until(() => facts.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Name == "KnowledgeCorrection"));
        facts.GetLogicalDescendants().OfType<TextBox>().Single(t => t.Name == "KnowledgeCorrection").Text = "Mara waits at the north gate.";
        await Press(facts, "Correct fact");
        await Holds(async () => await Decision() is { Decision: "corrected", Correction.Text: "Mara waits at the north gate." } && !view.IsBusy);
        Press(view.FindControl<Button>("ApproveContextButton")!);
        // Approving the context must record one allowed "reference" reconciliation on the
        // decision.
        await Holds(async () => (await Decision())?.Reconciliations?.SingleOrDefault() is { Kind: "reference", Allowed: true } && !view.IsBusy);
        await Press(facts, "Reject fact");
        await Holds(async () => (await Decision())?.Decision == "rejected");
        await Until(() => !view.IsBusy && view.FindControl<StackPanel>("ConfirmedSources")!.Children.OfType<TextBlock>().Any(t => t.Text == L10n.T("No confirmed references yet.")));
        window.Close();
    }

    /// <summary>
    /// A pending character suggestion whose request id is built from its title.
    /// </summary>
    static LocalContinuityProposal Suggestion(Guid series, string title) => new(Guid.NewGuid(), series, null, null, "character", title,
        "Seen at the gate.", "", "", null!, null, null!, "pending", null, "request-" + title, DateTimeOffset.UtcNow);

    [AvaloniaFact]
    public async Task ApprovesWithAnEditDeniesAndReconsidersSuggestions()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, desk, library, chapter) = await DeskAsync(temp, "", async (l, c) =>
        {
            await l.StageContinuityProposalAsync(Suggestion(c.SeriesId, "Mara"));
            await l.StageContinuityProposalAsync(Suggestion(c.SeriesId, "Tomas"));
        });
        async Task<string[]> State(string title) => [.. (await library.ListContinuityProposalsAsync(chapter.SeriesId)).Where(p => p.Title == title).Select(p => p.State)];
        await RunCommandAsync(window, "Characters");
        var index = await Shown<BookIndexView>(window);
        // The queue button's label shows the two staged suggestions before it is pressed.
        await Until(() => index.FindControl<Button>("IndexPendingButton")!.Content as string == L10n.F("{0} suggestions to review", "2"));
        Press(index.FindControl<Button>("IndexPendingButton")!);
        var queue = await Shown<ProposalQueueView>(window);
        await Until(() => queue.Cards.Count == 2);
        var mara = queue.Cards.Single(c => c.TitleEditor.Text == "Mara");
        mara.TitleEditor.Text = "Mara Vell";
        Press(mara.ApproveButton);
        await Holds(async () => desk.Library is { } l && (await l.ListBibleEntriesAsync(chapter.SeriesId)).Any(e => e.Title == "Mara Vell"));
        await Until(() => queue.Cards.Count == 1);
        Press(queue.Cards.Single().DenyButton);
        await Until(() => queue.Cards.Count == 0);
        await Holds(async () => (await State("Tomas")).SequenceEqual(["dismissed"]));

        // Switches the state filter to the selection under which the denied suggestion is listed
        // again.
        queue.StateFilter.SelectedIndex = 2;
        await Until(() => queue.Cards.Count == 1);
        await Press(queue.Cards.Single(), "Reconsider");
        await Holds(async () => (await State("Tomas")).Contains("pending"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task PulseMeasuresTheBookAndKeepsTheAuthorsPoints()
    {
        await using var temp = await TempLibrary.CreateAsync();
        // The body is 9 words, "Run," / she / said. / They / ran / into / the / dark / woods.,
        // split into two scenes by the "* * *" line. A complete Pulse run is staged, so the view
        // opens with a run to attach points to.
        var (window, _, library, chapter) = await DeskAsync(temp, "\"Run,\" she said.\n\n* * *\n\nThey ran into the dark woods.", async (l, c) =>
        {
            var run = await l.CreatePulseAnalysisAsync(new(Guid.NewGuid(), c.SeriesId, c.BookId, "running", "", new Dictionary<Guid, string>(),
                [], [], "", DateTimeOffset.UtcNow), []);
            await l.SavePulseRunAsync(run with { State = "complete" });
        });
        // Ctrl+Shift+U opens Pulse directly.
        window.KeyPressQwerty(PhysicalKey.U, RawInputModifiers.Control | RawInputModifiers.Shift);
        var pulse = await Shown<PulseView>(window);
        await Until(() => pulse.FindControl<TextBlock>("PulseWordCount")!.Text == "9");
        Assert.Equal(["1", "2", L10n.F("{0:P0}", 1 / 3d)], new[] { "PulseChapterCount", "PulseSceneCount", "PulseDialogueShare" }.Select(n => pulse.FindControl<TextBlock>(n)!.Text));

        Press(pulse.FindControl<Button>("PulseAddPointButton")!);
        pulse.FindControl<TextBox>("PointNote")!.Text = "The chase starts.";
        Press(pulse.FindControl<Button>("SavePointButton")!);
        // The saved point must carry the author's note, be marked as coming from the author and
        // sit on the tension track.
        await Holds(async () => (await library.ListPulseRunsAsync(chapter.BookId)).Single().Points.SingleOrDefault() is { Source: "author", Note: "The chase starts.", Track: "tension" });
        window.Close();
    }

    [AvaloniaFact]
    public async Task SearchesContinuityWithoutTheModelAndOpensTheHit()
    {
        await using var temp = await TempLibrary.CreateAsync();
        // "silver key" appears once in each chapter, so an unrestricted search finds two hits.
        var (window, desk, _, _) = await DeskAsync(temp, "Mara hid the silver key under the stairs.", async (l, c) =>
        {
            var later = await l.CreateChapterAsync(c.BookId, "Two");
            await l.SaveChapterAsync(new(later.Id, later.Revision, later.ContentHash, "Two", "Tomas found the silver key.", "save"));
        });
        // Search uses a local embedding model manager under the temporary root with default
        // preferences.
        window.ConfigureContinuitySearch(new LocalEmbeddingModelManager(Path.Combine(temp.Root, "models")), new LocalSemanticSearchPreferences(null));
        await RunCommandAsync(window, "Search continuity");
        var search = await Shown<ContinuitySearchView>(window);
        var results = search.FindControl<StackPanel>("ContinuitySearchResults")!;
        search.FindControl<TextBox>("ContinuitySearchQuery")!.Text = "silver key";
        Button[] Hits() => [.. results.GetLogicalDescendants().OfType<Button>().Where(b => b.Name == "ContinuitySearchOpenSource")];
        await Until(() => search.FindControl<Button>("ContinuitySearchRun")!.IsEnabled);
        Press(search.FindControl<Button>("ContinuitySearchRun")!);
        await Until(() => Hits().Length == 2);

        // The reader knows only chapter One: the later chapter's hit drops out.
        var cutoff = search.ContextPicker.GetLogicalDescendants().OfType<ComboBox>().Single(c => c.Name == "ContextCutoff");
        // Index 2 is the cutoff that, per the comment above, leaves only chapter One known, and
        // Rebuild applies it.
        cutoff.SelectedIndex = 2;
        Press(search.FindControl<Button>("ContinuitySearchRebuild")!);
        await Until(() => Hits().Length == 1);
        Press(Hits()[0]);
        // Opening the remaining hit must show chapter One with the matching text selected.
        await Until(() => window.FindControl<AvaloniaEdit.TextEditor>("Editor")!.SelectedText.Contains("silver key") && desk.Session?.Current?.Title == "One");
        window.Close();
    }

    [AvaloniaFact]
    public async Task ReportsADamagedModelStopsADownloadAndRefusesAMismatchedOne()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var (window, _, _, _) = await DeskAsync(temp, "Mara hid the key.");
        // The download client answers every request with bytes 1, 2, 3 and holds the first request
        // until it is cancelled.
        var models = new LocalEmbeddingModelManager(Path.Combine(temp.Root, "models"), null, new HttpClient(new Serves([1, 2, 3], holdFirst: true)));
        Directory.CreateDirectory(models.ModelDirectory);
        // A one-byte file stands where the manifest's first file belongs, so the model is reported
        // as missing or damaged.
        File.WriteAllBytes(Path.Combine(models.ModelDirectory, models.Manifest.Files[0].Name), [0]);
        window.ConfigureContinuitySearch(models, new LocalSemanticSearchPreferences(null));
        await RunCommandAsync(window, "Search continuity");
        var search = await Shown<ContinuitySearchView>(window);
        await Until(() => search.FindControl<TextBlock>("ContinuityModelStatus")!.Text?.Contains(L10n.T("Missing or damaged; download or retry")) == true);
        await Until(() => search.FindControl<Button>("ContinuityModelDownload")!.IsEnabled);
        Press(search.FindControl<Button>("ContinuityModelDownload")!);
        await Until(() => search.FindControl<Button>("ContinuitySearchCancel")!.IsEnabled);
        // While a download runs, Download is disabled and Cancel is enabled.
        Assert.False(search.FindControl<Button>("ContinuityModelDownload")!.IsEnabled);
        Press(search.FindControl<Button>("ContinuitySearchCancel")!);
        await Until(() => search.FindControl<Button>("ContinuityModelDownload")!.IsEnabled);
        // The second download is not held and receives the three bytes, which do not match the
        // manifest, so the status reports a mismatch.
        Press(search.FindControl<Button>("ContinuityModelDownload")!);
        await Until(() => search.FindControl<TextBlock>("ContinuitySearchStatus")!.Text?.Contains("does not match the pinned model manifest") == true);
        window.Close();
    }

    // With holdFirst, the first request waits until it is cancelled.
    sealed class Serves(byte[] bytes, bool holdFirst = false) : HttpMessageHandler
    {
        /// <summary>
        /// Counts requests across threads, so only the first one is held.
        /// </summary>
        int requests;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The infinite delay ends only when the request is cancelled, and then throws, so the
            // held download fails as cancelled.
            if (holdFirst && Interlocked.Increment(ref requests) == 1) await Task.Delay(Timeout.Infinite, ct);
            return new HttpResponseMessage { Content = new ByteArrayContent(bytes) };
        }
    }

    // The writing desk on a book whose one chapter holds this text, after `stage` has put into the library what an agent would.
    static async Task<(MainWindow Window, DeskViewModel Desk, ILocalContinuityLibrary Library, LocalChapter Chapter)> DeskAsync(
        TempLibrary temp, string body, Func<LocalLibrary, LocalChapter, Task>? stage = null)
    {
        // The chapter is created and any staging runs before the test library is disposed, so the
        // app can open the same folder.
        var chapter = await temp.ChapterAsync(body);
        if (stage is not null) await stage(temp.Library, chapter);
        await temp.Library.DisposeAsync();
        var (window, desk) = Start(temp.Root, "--library", temp.Folder);
        // Waits for the library, an idle desk and a book jacket, then opens the book and waits
        // until a chapter is loaded.
        await Until(() => desk.HasLibrary && !desk.Busy && FindJacket(window) is not null);
        Press(FindJacket(window)!);
        await Until(() => desk.HasChapter && !desk.Busy);
        return (window, desk, (ILocalContinuityLibrary)desk.Library!, chapter);
    }
}
