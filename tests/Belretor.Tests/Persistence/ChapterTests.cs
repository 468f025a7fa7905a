/*
 * Persistence tests on a temporary library for chapter saves guarded by revision and content hash,
 * splitting at a break, revision history and restore, and keeping a passage on the book bench.
 * Each test creates its own TempLibrary and disposes it asynchronously at the end.
 */
using Belretor.Core.Library;
using Xunit;

namespace Belretor.Tests.Persistence;

public class ChapterTests
{
    [Fact]
    public async Task A_save_from_a_stale_revision_is_a_conflict_not_an_overwrite()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var first = await temp.ChapterAsync("First draft.");
        // Saving against the revision and hash just read succeeds and becomes the current chapter.
        var second = (await temp.Library.SaveChapterAsync(new(first.Id, first.Revision, first.ContentHash, "One", "Second draft.", "save"))).Current!;

        // Saving again from the same, now stale, revision must not overwrite the chapter.
        var stale = await temp.Library.SaveChapterAsync(new(first.Id, first.Revision, first.ContentHash, "One", "Stale draft.", "save"));

        // The stale body is written to a separate conflict copy on disk, and the stored chapter is
        // still the second save.
        Assert.Equal((LocalSaveStatus.Conflict, "Stale draft."), (stale.Status, File.ReadAllText(stale.ConflictCopyPath!)));
        Assert.Equal(second, await temp.Library.ReadChapterAsync(first.Id));
    }

    [Fact]
    public async Task A_split_ends_the_chapter_at_its_break_and_continues_in_a_new_chapter_after_it()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var chapter = await temp.ChapterAsync("Before.\n\n* * *\n\nAfter.");
        await temp.Library.CreateChapterAsync(chapter.BookId, "Later");
        // Offset 7 is the end of "Before." (7 characters); the scene-break separator is consumed,
        // and the text after it goes to a new chapter titled "Two".
        var split = new LocalChapterSplit(chapter.Id, chapter.Revision, chapter.ContentHash, 7, "\n\n* * *\n\n", "Two");

        var result = await temp.Library.SplitChapterAsync(split);

        Assert.Equal(("Before.", "After."), (result.Original!.BodyMarkdown, result.Next!.BodyMarkdown));
        // The new chapter is placed straight after the original, ahead of "Later", which already
        // existed.
        Assert.Equal(["One", "Two", "Later"], (await temp.Library.ListChaptersAsync(chapter.BookId)).Select(c => c.Title));
        // Replaying the same split carries the old revision, so it is reported as a conflict.
        Assert.Equal(LocalSaveStatus.Conflict, (await temp.Library.SplitChapterAsync(split)).Status);
    }

    [Fact]
    public async Task Revisions_are_listed_newest_first_and_a_restore_saves_an_old_one_as_the_next()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var first = await temp.ChapterAsync("First.");
        var second = (await temp.Library.SaveChapterAsync(new(first.Id, first.Revision, first.ContentHash, "One", "Second.", "save"))).Current!;
        var revisions = await temp.Library.ListRevisionsAsync(first.Id);
        // Three revisions come back newest first, the oldest with an empty body.
        Assert.Equal(["Second.", "First.", ""], revisions.Select(r => r.BodyMarkdown));

        // revisions[1] is "First."; second.Revision is passed as the revision the restore expects
        // to be current.
        var restored = (await temp.Library.RestoreRevisionAsync(first.Id, revisions[1].Id, second.Revision)).Current!;

        // A restore does not roll back the revision number: the old body is saved as a new
        // revision, one past the second.
        Assert.Equal(("First.", second.Revision + 1), (restored.BodyMarkdown, restored.Revision));
        Assert.Equal("restore", (await temp.Library.ListRevisionsAsync(first.Id))[0].Source);
    }

    [Fact]
    public async Task A_passage_kept_from_the_current_chapter_is_listed_on_the_book_bench()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var chapter = await temp.ChapterAsync("Keep this line. Drop the rest.");

        // Offsets 0 and 15 take the first 15 characters, "Keep this line.".
        var kept = await temp.Library.KeepSavedPassageAsync(chapter.Id, chapter.Revision, chapter.ContentHash, 0, 15);

        Assert.Equal("Keep this line.", kept.BodyMarkdown);
        Assert.Equal([kept], await temp.Library.ListSavedPassagesAsync(chapter.BookId));
        // A revision one behind the current one throws InvalidDataException rather than returning
        // a conflict status.
        await Assert.ThrowsAsync<InvalidDataException>(() => temp.Library.KeepSavedPassageAsync(chapter.Id, chapter.Revision - 1, chapter.ContentHash, 0, 4));
    }
}
