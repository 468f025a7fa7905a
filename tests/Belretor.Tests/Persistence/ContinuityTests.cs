/*
 * Persistence tests for series reference material: bible entries, series guidance, timeline events
 * and their book links, pulse and timeline analysis runs, and continuity proposals. Saves carry
 * the revision they were read at, and whenever the library refuses a save, link or chunk
 * completion, the tests expect InvalidDataException. Some tests reopen the library, or sync its
 * records into a second library, so that they read what was actually stored rather than what is
 * held in memory.
 */
using Belretor.Core.Library;
using Xunit;

namespace Belretor.Tests.Persistence;

public class ContinuityTests
{
    [Fact]
    public async Task A_reference_entry_is_saved_and_updated_but_never_from_a_stale_revision()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var series = await temp.Library.CreateSeriesAsync("Saga");
        // A null first argument creates a new entry; the update passes the entry's id together
        // with the revision it was read at.
        var entry = await temp.Library.SaveBibleEntryAsync(new(null, series.Id, "character", "Ann", "Tall.", "Annie"));

        var updated = await temp.Library.SaveBibleEntryAsync(new(entry.Id, series.Id, "character", "Ann", "Very tall.", "Annie", entry.Revision));

        // The update replaces the entry: the list holds one entry, not two.
        Assert.Equal([updated], await temp.Library.ListBibleEntriesAsync(series.Id));
        // entry.Revision is older than the update's, so reusing it is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => temp.Library.SaveBibleEntryAsync(new(entry.Id, series.Id, "character", "Ann", "Short.", "Annie", entry.Revision)));
    }

    [Fact]
    public async Task Series_guidance_starts_empty_and_saves_against_its_revision()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var series = await temp.Library.CreateSeriesAsync("Saga");
        // A new series already has guidance, with empty text.
        var empty = (await temp.Library.GetSeriesGuidanceAsync(series.Id))!;

        var saved = await temp.Library.SaveSeriesGuidanceAsync(empty with { Text = "Keep it dry." });

        // The first save of the guidance gives revision 1.
        Assert.Equal(("", 1L), (empty.Text, saved.Revision));
        Assert.Equal(saved, await temp.Library.GetSeriesGuidanceAsync(series.Id));
        // empty still carries the revision from before the save, so saving from it again is
        // refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => temp.Library.SaveSeriesGuidanceAsync(empty with { Text = "Stale." }));
    }

    [Fact]
    public async Task Timeline_events_are_saved_reordered_and_deleted()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var series = await temp.Library.CreateSeriesAsync("Saga");
        var dawn = await temp.Library.SaveTimelineEventAsync(new(Guid.NewGuid(), series.Id, "Dawn", "", "", 0, null, null, [], []));
        var dusk = await temp.Library.SaveTimelineEventAsync(new(Guid.NewGuid(), series.Id, "Dusk", "", "", 1, null, null, [], []));

        // The events are passed in their new order, Dusk before Dawn.
        await temp.Library.ReorderTimelineEventsAsync(series.Id, [dusk, dawn]);
        var ordered = await temp.Library.ListTimelineEventsAsync(series.Id);
        // The first listed event, Dusk, is deleted using the id and revision from the list just
        // read.
        await temp.Library.DeleteTimelineEventAsync(ordered[0].Id, ordered[0].Revision);

        Assert.Equal(["Dusk", "Dawn"], ordered.Select(e => e.Title));
        Assert.Equal(["Dawn"], (await temp.Library.ListTimelineEventsAsync(series.Id)).Select(e => e.Title));
    }

    [Fact]
    public async Task A_timeline_event_is_linked_to_a_book_once_listed_after_reopening_and_unlinked()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var series = await temp.Library.CreateSeriesAsync("Saga");
        var book = await temp.Library.CreateSeriesBookAsync(series.Id, "Two");
        var dawn = await temp.Library.SaveTimelineEventAsync(new(Guid.NewGuid(), series.Id, "Dawn", "", "", 0, null, null, [], []));
        var link = await temp.Library.SaveTimelineBookLinkAsync(new(Guid.NewGuid(), series.Id, dawn.Id, book.Id));

        // A second link for the same event and book is refused, even under a new id.
        await Assert.ThrowsAsync<InvalidDataException>(() => temp.Library.SaveTimelineBookLinkAsync(new(Guid.NewGuid(), series.Id, dawn.Id, book.Id)));
        // Reopening reads from disk, so the list that follows shows what was stored.
        await temp.ReopenAsync();
        Assert.Equal([link], await temp.Library.ListTimelineBookLinksAsync(dawn.Id));
        await temp.Library.DeleteTimelineBookLinkAsync(link.Id, link.Revision);
        Assert.Empty(await temp.Library.ListTimelineBookLinksAsync(dawn.Id));
    }

    [Fact]
    public async Task Removing_an_event_removes_its_book_links_so_the_library_still_syncs()
    {
        await using var temp = await TempLibrary.CreateAsync();
        // An empty second library that receives the first library's sync records.
        await using var target = await TempLibrary.CreateAsync();
        var series = await temp.Library.CreateSeriesAsync("Saga");
        var book = await temp.Library.CreateSeriesBookAsync(series.Id, "Two");
        var dawn = await temp.Library.SaveTimelineEventAsync(new(Guid.NewGuid(), series.Id, "Dawn", "", "", 0, null, null, [], []));
        var dusk = await temp.Library.SaveTimelineEventAsync(new(Guid.NewGuid(), series.Id, "Dusk", "", "", 1, null, null, [], []));
        await temp.Library.SaveTimelineBookLinkAsync(new(Guid.NewGuid(), series.Id, dawn.Id, book.Id));
        var kept = await temp.Library.SaveTimelineBookLinkAsync(new(Guid.NewGuid(), series.Id, dusk.Id, book.Id));

        // Deleting Dawn also removes its book link, while Dusk's link stays.
        await temp.Library.DeleteTimelineEventAsync(dawn.Id, dawn.Revision);
        // No conflicts means no synced link points at an event that no longer exists.
        var result = await target.Library.ApplySyncRecordsAsync(await temp.Library.ReadSyncRecordsAsync(), new Dictionary<string, string>());

        Assert.Empty(result.Conflicts);
        Assert.Empty(await temp.Library.ListTimelineBookLinksAsync(dawn.Id));
        Assert.Equal([kept], await target.Library.ListTimelineBookLinksAsync(dusk.Id));
    }

    [Fact]
    public async Task A_pulse_run_keeps_the_points_of_each_analysed_passage_and_completes_once_all_are_read()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var chapter = await temp.ChapterAsync("Mara lit the lamp.");
        var (runId, chunkId) = (Guid.NewGuid(), Guid.NewGuid());
        // A running pulse run whose plan holds one chunk covering the whole chapter, with the
        // chapter pinned to its current content hash.
        var run = await temp.Library.CreatePulseAnalysisAsync(new(runId, chapter.SeriesId, chapter.BookId, "running", "",
            new Dictionary<Guid, string> { [chapter.Id] = chapter.ContentHash }, [], [], "", DateTimeOffset.UtcNow) { Plan = [chunkId] },
            [new(chunkId, runId, chapter.SeriesId, chapter.BookId, chapter.Id, "One", chapter.ContentHash, 0, 0, chapter.BodyMarkdown, "pulse")]);
        // The run cannot be marked complete while a planned chunk is still unread.
        await Assert.ThrowsAsync<InvalidDataException>(() => temp.Library.SavePulseRunAsync(run with { State = "complete" }));

        // Completing the chunk stores the summary "Calm." and one tension point of value 7, whose
        // evidence quotes "Mara lit" at offset 0 in the chunk.
        await temp.Library.CompleteContinuitySourceChunkAsync(chapter.SeriesId, runId, chunkId, "Calm.",
            [new(Guid.NewGuid(), chapter.Id, "tension", 7, 0, "Before the storm") { SourceHash = chapter.ContentHash,
                Evidence = new(chunkId, chapter.Id, chapter.ContentHash, 0, "Mara lit") }], []);
        // The run is read again so that the completing save uses its current state and revision.
        var read = Assert.Single(await temp.Library.ListPulseRunsAsync(chapter.BookId));
        await temp.Library.SavePulseRunAsync(read with { State = "complete" });

        var complete = Assert.Single(await temp.Library.ListPulseRunsAsync(chapter.BookId));
        Assert.Equal(("complete", 7), (complete.State, Assert.Single(complete.Points).Value));
        // The chapter counts as completed once every planned chunk of the run has been read.
        Assert.Equal([chapter.Id], complete.CompletedChapters);
    }

    [Fact]
    public async Task A_timeline_run_completes_a_passage_only_with_proposals_quoted_from_it()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var chapter = await temp.ChapterAsync("Mara lit the lamp.");
        var (runId, chunkId) = (Guid.NewGuid(), Guid.NewGuid());
        await temp.Library.CreateTimelineAnalysisAsync(new(runId, chapter.SeriesId, [chapter.BookId], "running",
            new Dictionary<Guid, string> { [chapter.Id] = chapter.ContentHash }, [], "", DateTimeOffset.UtcNow) { Plan = [chunkId] },
            [new(chunkId, runId, chapter.SeriesId, chapter.BookId, chapter.Id, "One", chapter.ContentHash, 0, 0, chapter.BodyMarkdown, "timeline")]);
        // The proposed event is serialised to JSON as the proposal's payload.
        var lamp = new LocalTimelineEvent(Guid.NewGuid(), chapter.SeriesId, "The lamp is lit", "", "", 0, chapter.BookId, chapter.Id, [], []);
        // "Mara " is 5 characters, so SourceOffset 5 is where the quote "lit the lamp" starts; the
        // proposal is tied to the planned chunk.
        var proposal = await temp.Library.StageContinuityProposalAsync(new(Guid.NewGuid(), chapter.SeriesId, chapter.BookId, chapter.Id,
            "timeline-event", lamp.Title, System.Text.Json.JsonSerializer.Serialize(lamp), "", "lit the lamp", chapter.ContentHash, null, null,
            "pending", null, "run", DateTimeOffset.UtcNow) { SourceChunkId = chunkId, SourceOffset = 5 });

        // Completing the chunk with a proposal id that was never staged is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => temp.Library.CompleteContinuitySourceChunkAsync(chapter.SeriesId, runId, chunkId, "", [], [Guid.NewGuid()]));
        await temp.Library.CompleteContinuitySourceChunkAsync(chapter.SeriesId, runId, chunkId, "A lamp.", [], [proposal.Id]);
        var read = Assert.Single(await temp.Library.ListTimelineRunsAsync(chapter.SeriesId));
        var complete = await temp.Library.SaveTimelineRunAsync(read with { State = "complete" });

        // The completed run lists the one chunk as completed.
        Assert.Equal(("complete", 1), (complete.State, complete.CompletedChunks.Count));
        // The stored chunk keeps the ids of the proposals drawn from it.
        Assert.Equal([proposal.Id], Assert.Single(await temp.Library.ListContinuitySourceChunksAsync(chapter.SeriesId, runId)).ProposalIds);
    }

    [Fact]
    public async Task An_accepted_continuity_proposal_becomes_a_reference_with_its_source()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var chapter = await temp.ChapterAsync("Mara lit the lamp.");
        var proposal = await temp.Library.StageContinuityProposalAsync(new(Guid.NewGuid(), chapter.SeriesId, chapter.BookId, chapter.Id,
            "character", "Mara", "Lights lamps.", "", "Mara lit", chapter.ContentHash, null, null, "pending", null, "request", DateTimeOffset.UtcNow));

        // true accepts the proposal.
        var accepted = await temp.Library.DecideContinuityProposalAsync(proposal.Id, true);

        // The accepted proposal is marked "accepted" and its AcceptedId equals the proposal's own
        // id.
        Assert.Equal(("accepted", proposal.Id), (accepted.State, accepted.AcceptedId));
        Assert.Equal("Mara", Assert.Single(await temp.Library.ListBibleEntriesAsync(chapter.SeriesId)).Title);
        // The proposal's quote is kept as the reference source of the new entry.
        Assert.Equal("Mara lit", Assert.Single(await temp.Library.ListReferenceSourcesAsync(chapter.SeriesId)).Quote);
    }
}
