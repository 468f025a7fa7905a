/*
 * Wraps a LocalLibrary kept in a library subfolder of a new temporary directory, leaving Root free
 * for files outside it such as backups. Instances must come from CreateAsync, because Library
 * stays null until it is set there. ReopenAsync and DisposeAsync both dispose the current library
 * before opening it again or deleting the folder.
 */
using Belretor.Core.Library;
using Belretor.Persistence.Sqlite;

namespace Belretor.Tests.Persistence;

/// <summary>A new library in its own temporary folder, deleted afterwards.</summary>
public sealed class TempLibrary : IAsyncDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("belretor-test-").FullName;
    public string Folder => Path.Combine(Root, "library");
    /// <summary>
    /// null! only silences the nullable warning; CreateAsync assigns the real instance.
    /// </summary>
    public LocalLibrary Library { get; private set; } = null!;

    public static async Task<TempLibrary> CreateAsync()
    {
        var temp = new TempLibrary();
        temp.Library = await LocalLibrary.CreateAsync(temp.Folder, "Test library");
        return temp;
    }

    /// <summary>A chapter titled "One" in a new standalone book, saved with this body.</summary>
    public async Task<LocalChapter> ChapterAsync(string body)
    {
        var book = await Library.CreateBookAsync("Book");
        var chapter = await Library.CreateChapterAsync(book.Id, "One");
        // The save passes the revision and hash that CreateChapterAsync just returned, and Current
        // of the result is returned.
        return (await Library.SaveChapterAsync(new(chapter.Id, chapter.Revision, chapter.ContentHash, "One", body, "save"))).Current!;
    }

    public async Task ReopenAsync()
    {
        // Disposed before OpenAsync, so only one instance is open on the folder at a time.
        await Library.DisposeAsync();
        Library = await LocalLibrary.OpenAsync(Folder);
    }

    public async ValueTask DisposeAsync()
    {
        await Library.DisposeAsync();
        // The recursive delete also removes anything written under Root, such as backup zips.
        Directory.Delete(Root, true);
    }
}
