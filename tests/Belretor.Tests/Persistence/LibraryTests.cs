/*
 * Exercises LocalLibrary end to end through TempLibrary, each test building its own library in a
 * fresh temporary folder that is deleted when the await using scope ends. The tests cover
 * reopening with the same identity, series and books with covers, the entries of a zip backup, and
 * carrying sync records from one library into another. They check observable results and the
 * exception type each kind of misuse must raise.
 */
using System.IO.Compression;
using Belretor.Persistence.Sqlite;
using Xunit;

namespace Belretor.Tests.Persistence;

public class LibraryTests
{
    [Fact]
    public async Task A_library_reopens_with_its_identity_and_is_never_created_in_a_used_folder()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var info = temp.Library.Info;
        // Info is captured before ReopenAsync disposes the library and opens it again from the
        // same folder, so equality shows the identity is read back from disk.
        await temp.ReopenAsync();
        Assert.Equal(info, temp.Library.Info);
        // Creating again in a folder that already holds a library must throw IOException, not
        // overwrite it.
        await Assert.ThrowsAsync<IOException>(() => LocalLibrary.CreateAsync(temp.Folder, "Again"));
    }

    [Fact]
    public async Task Series_hold_books_and_a_book_keeps_its_cover()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var library = temp.Library;
        var series = await library.CreateSeriesAsync("Saga");
        var book = await library.CreateSeriesBookAsync(series.Id, "Book one");
        var standalone = await library.CreateBookAsync("Alone");
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        await library.SetBookCoverAsync(book.Id, png);

        // The standalone book gets a series of its own, flagged IsStandalone and listed after
        // Saga, so the test expects creation order for both series and books.
        Assert.Equal([(series.Id, false), (standalone.SeriesId, true)], (await library.ListSeriesAsync()).Select(s => (s.Id, s.IsStandalone)));
        Assert.Equal([book.Id, standalone.Id], (await library.ListBooksAsync()).Select(b => b.Id));
        Assert.Equal(png, await library.ReadBookCoverAsync(book.Id));
        // A standalone book's series refuses further books with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => library.CreateSeriesBookAsync(standalone.SeriesId, "Sequel"));
        // Cover bytes are checked: the png array is accepted and reads back byte for byte, but [1,
        // 2, 3] is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => library.SetBookCoverAsync(book.Id, [1, 2, 3]));
    }

    [Fact]
    public async Task A_backup_holds_the_manifest_database_and_chapters_and_is_written_outside_the_library()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var chapter = await temp.ChapterAsync("Backed up.");
        var zip = Path.Combine(temp.Root, "backup.zip");
        await temp.Library.ExportBackupAsync(zip);

        // Entry names are sorted ordinally so the comparison does not depend on archive order;
        // exactly three entries are expected: the database, the manifest and one Markdown file per
        // chapter, nested by series and book id.
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal([".belretor/library.db", "library.json", $"series/{chapter.SeriesId}/books/{chapter.BookId}/chapters/{chapter.Id}.md"],
                archive.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        // A target inside the library folder is refused, while Root lies outside Folder, so the
        // first export succeeds.
        await Assert.ThrowsAsync<ArgumentException>(() => temp.Library.ExportBackupAsync(Path.Combine(temp.Folder, "inside.zip")));
    }

    [Fact]
    public async Task Sync_records_read_from_one_library_rebuild_it_in_another()
    {
        await using var source = await TempLibrary.CreateAsync();
        await using var target = await TempLibrary.CreateAsync();
        var chapter = await source.ChapterAsync("Synced text.");
        // The bible entry has a null id and sits under the chapter's series, so the records carry
        // more than chapter text.
        await source.Library.SaveBibleEntryAsync(new(null, chapter.SeriesId, "place", "Harbour", "", ""));
        var records = await source.Library.ReadSyncRecordsAsync();

        var result = await target.Library.ApplySyncRecordsAsync(records, new Dictionary<string, string>());

        Assert.Empty(result.Conflicts);
        Assert.Equal("Synced text.", (await target.Library.ReadChapterAsync(chapter.Id)).BodyMarkdown);
        // Reading equal records back from the target shows the whole state was rebuilt, not only
        // the chapter body.
        Assert.Equal(records, await target.Library.ReadSyncRecordsAsync());
    }
}
