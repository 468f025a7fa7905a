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
        var entry = await temp.Library.SaveBibleEntryAsync(new(null, series.Id, "character", "Ann", "Tall.", "Annie"));

        var updated = await temp.Library.SaveBibleEntryAsync(new(entry.Id, series.Id, "character", "Ann", "Very tall.", "Annie", entry.Revision));

        Assert.Equal([updated], await temp.Library.ListBibleEntriesAsync(series.Id));
        await Assert.ThrowsAsync<InvalidDataException>(() => temp.Library.SaveBibleEntryAsync(new(entry.Id, series.Id, "character", "Ann", "Short.", "Annie", entry.Revision)));
    }

    [Fact]
    public async Task Series_guidance_starts_empty_and_saves_against_its_revision()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var series = await temp.Library.CreateSeriesAsync("Saga");
        var empty = (await temp.Library.GetSeriesGuidanceAsync(series.Id))!;

        var saved = await temp.Library.SaveSeriesGuidanceAsync(empty with { Text = "Keep it dry." });

        Assert.Equal(("", 1L), (empty.Text, saved.Revision));
        Assert.Equal(saved, await temp.Library.GetSeriesGuidanceAsync(series.Id));
        await Assert.ThrowsAsync<InvalidDataException>(() => temp.Library.SaveSeriesGuidanceAsync(empty with { Text = "Stale." }));
    }

    [Fact]
    public async Task Timeline_events_are_saved_reordered_and_deleted()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var series = await temp.Library.CreateSeriesAsync("Saga");
        var dawn = await temp.Library.SaveTimelineEventAsync(new(Guid.NewGuid(), series.Id, "Dawn", "", "", 0, null, null, [], []));
        var dusk = await temp.Library.SaveTimelineEventAsync(new(Guid.NewGuid(), series.Id, "Dusk", "", "", 1, null, null, [], []));

        await temp.Library.ReorderTimelineEventsAsync(series.Id, [dusk, dawn]);
        var ordered = await temp.Library.ListTimelineEventsAsync(series.Id);
        await temp.Library.DeleteTimelineEventAsync(ordered[0].Id, ordered[0].Revision);

        Assert.Equal(["Dusk", "Dawn"], ordered.Select(e => e.Title));
        Assert.Equal(["Dawn"], (await temp.Library.ListTimelineEventsAsync(series.Id)).Select(e => e.Title));
    }

    [Fact]
    public async Task An_accepted_continuity_proposal_becomes_a_reference_with_its_source()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var chapter = await temp.ChapterAsync("Mara lit the lamp.");
        var proposal = await temp.Library.StageContinuityProposalAsync(new(Guid.NewGuid(), chapter.SeriesId, chapter.BookId, chapter.Id,
            "character", "Mara", "Lights lamps.", "", "Mara lit", chapter.ContentHash, null, null, "pending", null, "request", DateTimeOffset.UtcNow));

        var accepted = await temp.Library.DecideContinuityProposalAsync(proposal.Id, true);

        Assert.Equal(("accepted", proposal.Id), (accepted.State, accepted.AcceptedId));
        Assert.Equal("Mara", Assert.Single(await temp.Library.ListBibleEntriesAsync(chapter.SeriesId)).Title);
        Assert.Equal("Mara lit", Assert.Single(await temp.Library.ListReferenceSourcesAsync(chapter.SeriesId)).Quote);
    }
}
