/*
 * Packs a manuscript (numbered markdown chapters, series bible entries, book and author metadata,
 * cover wrap, portraits and stored images) into a zip, and reads such a zip back into an
 * ImportPlan. Every write goes through Write or WriteBytes, which reserve the entry path in a
 * per-archive set of used names, so a clash gets a numbered suffix instead of a duplicate entry.
 * The sync Build methods wrap the async writers. The WriteLibraryAsync overloads write to a
 * caller's stream and can fetch bodies and images from an IManuscriptStore, limited to keys owned
 * by ownerId when one is given. TryReadPlan reverses the layout: folder "chapters" for chapters,
 * "/bible/" for entries, book.md and author.md for metadata, author/portrait.* for the photo.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;

namespace Belretor.Domain;

/// <summary>
/// Assembles a local working copy archive: the manuscript as markdown, not a watermarked export.
/// This is not EPUB or PDF.
/// </summary>
public static class LocalCopyArchive
{
    public static string FileName(string bookTitle) => LocalCopyNames.FileName(bookTitle);

    public static string LibraryFileName() => LocalCopyNames.LibraryFileName();

    /// <summary>
    /// Placed at each book root as README.md by WriteBookHeader; the raw string's indentation is
    /// dropped up to the closing quotes.
    /// </summary>
    public static string Readme(string seriesTitle, string bookTitle) =>
        $"""
        # Local working copy

        Series: {seriesTitle}
        Book: {bookTitle}

        The manuscript is yours. Download a local working copy of the live draft (markdown chapters + bible) whenever you like — including during the trial, after it ends, and if your subscription is paused. That zip is not the watermarked EPUB/PDF pack.

        These files are the live draft as markdown — numbered chapters and series bible entries.
        This is not an EPUB or PDF. Belretor does not watermark this copy.

        v1 is the Belretor web desk (SaaS). A desktop sync client may come later.
        """;

    /// <summary>Zip from in-memory bodies (tests, small inline copies).</summary>
    public static byte[] Build(
        string seriesTitle,
        string bookTitle,
        IReadOnlyList<LocalCopyChapter> chapters,
        IReadOnlyList<LocalCopyBibleEntry> bible,
        AuthorAbout? author = null,
        string? subtitle = null,
        BookIdentifiers? identifiers = null)
    {
        // Passes a null store, so only inline image and portrait bytes reach the zip and nothing
        // is read from storage.
        return BuildAsync(seriesTitle, bookTitle, chapters, bible, null, CancellationToken.None, author, subtitle, identifiers).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Builds the manuscript zip. When <paramref name="store" /> is set, images, portraits and book assets
    /// are read from it.
    /// </summary>
    public static async Task<byte[]> BuildAsync(
        string seriesTitle,
        string bookTitle,
        IReadOnlyList<LocalCopyChapter> chapters,
        IReadOnlyList<LocalCopyBibleEntry> bible,
        IManuscriptStore? store = null,
        CancellationToken cancellationToken = default,
        AuthorAbout? author = null,
        string? subtitle = null,
        BookIdentifiers? identifiers = null,
        Guid? ownerId = null,
        IReadOnlyList<StoredCopyAsset>? assets = null,
        Entities.BookCoverWrap? coverWrap = null)
    {
        using var stream = new MemoryStream();
        // The inner block disposes the archive before ToArray, because the zip's central directory
        // is only written on dispose; leaveOpen keeps the MemoryStream readable afterwards.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            await WriteBookAsync(zip, new LocalCopyBook(seriesTitle, bookTitle, chapters, bible, author, subtitle, identifiers, assets, coverWrap), store, cancellationToken, ownerId);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Written once at the library root, while each book folder gets its own Readme.
    /// </summary>
    public static string LibraryReadme() =>
        $"""
        # Local working copy

        The manuscript is yours. Download a local working copy of the live draft (markdown chapters + bible) whenever you like — including during the trial, after it ends, and if your subscription is paused. That zip is not the watermarked EPUB/PDF pack.

        Series folders contain the bible and one folder per book with numbered chapter markdown.
        Account About the author is also included at the library root.
        This is not an EPUB or PDF. Belretor does not watermark this copy.
        """;

    /// <summary>Zip from in-memory books (tests).</summary>
    public static byte[] BuildLibrary(IReadOnlyList<LocalCopyBook> books)
    {
        // Blocks on the async writer with no store, so only in-memory bodies and inline bytes are
        // packed.
        return BuildLibraryAsync(books).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Builds a zip of every series and book. When <paramref name="store" /> is set, images, portraits
    /// and book assets are read from it.
    /// </summary>
    public static async Task<byte[]> BuildLibraryAsync(IReadOnlyList<LocalCopyBook> books,
        IManuscriptStore? store = null, CancellationToken cancellationToken = default, Guid? ownerId = null)
    {
        using var stream = new MemoryStream();
        await WriteLibraryAsync(stream, books, store, cancellationToken, ownerId);
        return stream.ToArray();
    }

    public static async Task WriteLibraryAsync(Stream destination, IReadOnlyList<LocalCopyBook> books,
        IManuscriptStore? store = null, CancellationToken cancellationToken = default, Guid? ownerId = null)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(books);
        // The archive is disposed when the method returns, which finishes the zip; leaveOpen
        // leaves closing the destination to the caller.
        using var zip = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        Write(zip, "README.md", LibraryReadme());
        // The library-wide author file comes from the first book that has an author; books whose
        // author differs still get their own author.md inside their folder.
        var author = books.FirstOrDefault(book => book.Author is not null)?.Author;
        if (author is not null)
        {
            Write(zip, "author.md", AuthorFile(author));
            // An empty root makes the path "/author/portrait.ext", and ReserveFile trims the
            // leading slash, so the portrait lands at "author/portrait.ext" beside the root
            // author.md.
            await WriteAuthorPortraitAsync(zip, "", author, store, cancellationToken, ownerId);
        }

        foreach (var book in books)
        {
            await WriteBookAsync(zip, book, store, cancellationToken, ownerId);
        }
    }

    /// <summary>Writes zip bytes to <paramref name="destination" /> as data arrives — no full zip in RAM.</summary>
    public static async Task WriteLibraryAsync(Stream destination, IReadOnlyList<StoredCopyBook> books,
        IManuscriptStore store, CancellationToken cancellationToken = default, Guid? ownerId = null,
        AuthorAbout? author = null)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(books);
        ArgumentNullException.ThrowIfNull(store);
        using var zip = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        Write(zip, "README.md", LibraryReadme());
        // An explicit author argument wins; only when it is null does the first book's author
        // stand in.
        author ??= books.FirstOrDefault(book => book.Author is not null)?.Author;
        if (author is not null)
        {
            Write(zip, "author.md", AuthorFile(author));
            await WriteAuthorPortraitAsync(zip, "", author, store, cancellationToken, ownerId);
        }

        foreach (var book in books)
        {
            await WriteStoredBookAsync(zip, book, store, cancellationToken, ownerId);
        }
    }

    /// <summary>Same archive shape, grouped by series.</summary>
    public static async Task WriteLibraryAsync(
        Stream destination,
        IReadOnlyList<StoredCopySeries> series,
        IManuscriptStore store,
        CancellationToken cancellationToken = default,
        AuthorAbout? author = null,
        Guid? ownerId = null)
    {
        // Unlike the other overloads this one takes its arguments without null checks, and the
        // author comes only from the parameter, never from the books.
        using var zip = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        Write(zip, "README.md", LibraryReadme());

        if (author is not null)
        {
            Write(zip, "author.md", AuthorFile(author));
            await WriteAuthorPortraitAsync(zip, "", author, store, cancellationToken, ownerId);
        }

        foreach (var workspace in series)
        {
            // ReserveRoot makes the series folder unique, so two series whose titles give the same
            // slug become "slug" and "slug-2".
            var root = ReserveRoot(zip, Slug(workspace.Title));
            Write(zip, $"{root}/series.md", $"# {workspace.Title}\n");
            // The returned name is discarded; the call only claims "{root}/bible" so that a book
            // whose title slugs to "bible" is pushed to "bible-2" rather than sharing the series
            // bible folder.
            ReserveRoot(zip, $"{root}/bible");
            // Entries are sorted by type and then title, so the bible order stays stable from one
            // export to the next.
            foreach (var entry in workspace.Bible.OrderBy(e => e.EntryType).ThenBy(e => e.Title))
            {
                // Each body is read through ManuscriptBodies with the entry's cached body passed
                // along, then merged into a live bible entry before rendering.
                var bodies = await ManuscriptBodies.ReadAsync(store, entry.StorageKey, entry.CachedBody, cancellationToken, ownerId);
                var liveEntry = ManuscriptBodies.ToLiveBible(entry, bodies);
                Write(zip, $"{root}/bible/{Slug(entry.EntryType)}-{Slug(entry.Title)}.md", BibleFile(liveEntry));
                await WriteImageAsync(zip, root, liveEntry, store, cancellationToken, ownerId);
            }

            foreach (var book in workspace.Books)
            {
                // The requested root is reserved again inside WriteBookHeader, so two books with
                // the same title slug in one series get distinct folders.
                await WriteStoredBookAsync(zip, book, store, cancellationToken, ownerId,
                    requestedRoot: $"{root}/{Slug(book.BookTitle)}");
            }
        }
    }

    /// <summary>
    /// Uses the literal fallback title whenever no usable title can be taken from the chapter path.
    /// </summary>
    public static bool TryReadPlan(byte[] zipBytes, out ImportPlan? plan) =>
        TryReadPlan(zipBytes, "Imported manuscript", out plan);

    /// <summary>Read a zip produced by <see cref="Build" /> (or any markdown zip) into an ImportPlan.</summary>
    public static bool TryReadPlan(byte[] zipBytes, string fallbackTitle, out ImportPlan? plan)
    {
        plan = null;
        IReadOnlyDictionary<string, string> entries;
        try
        {
            // Any exception while reading the zip, whatever its cause, turns into a false result
            // rather than escaping to the caller.
            entries = ZipImport.ReadSafeTextEntries(zipBytes);
        }
        catch (Exception)
        {
            return false;
        }

        // Chapter order comes from ManuscriptChapterSplit.ComparePaths, not from the order of
        // entries in the zip.
        var chapterFiles = entries
            .Where(f => ManuscriptChapterSplit.IsChapterPath(f.Key))
            .OrderBy(f => f.Key, Comparer<string>.Create(ManuscriptChapterSplit.ComparePaths))
            .ToList();
        // A zip with no chapter paths is not treated as a manuscript, even when it has bible or
        // metadata files.
        if (chapterFiles.Count == 0)
        {
            return false;
        }

        var chapters = new List<ImportChapter>();
        var number = 1;
        // Numbers are given from 1 in sorted path order, so they follow file order, not any number
        // written inside the file names.
        foreach (var (path, raw) in chapterFiles)
        {
            chapters.Add(ManuscriptChapterSplit.FromDraft(number, path, raw));
            number++;
        }

        var bible = new List<ImportBibleEntry>();
        // A bible file needs a folder named bible with something before it and a .md ending,
        // compared without regard to case; a top-level "bible/x.md" does not match "/bible/".
        foreach (var (path, raw) in entries
                     .Where(f => f.Key.Contains("/bible/", StringComparison.OrdinalIgnoreCase) &&
                                 f.Key.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // The type is the first known entry type whose name plus a hyphen starts the file
            // name; files matching no type are skipped, not imported under a default.
            var type = BibleEntryTypes.All
                .FirstOrDefault(t => name.StartsWith($"{t}-", StringComparison.OrdinalIgnoreCase));
            if (type is null)
            {
                continue;
            }

            // The title is whatever follows "type-" in the file name, so for a type t the file
            // "t-rest.md" hands "rest" to TitleFromFileName.
            var titleFromFile = ManuscriptImport.TitleFromFileName(name[(type.Length + 1)..]);
            BibleProfileMarkdown.Split(raw, out var body, out var aliases, out var role, out var region, out var climate, out var voice, out var quotes, out var profile, out var place);
            // If that title fails validation, the type name itself becomes the title, so the entry
            // is still imported.
            if (TitleRules.Validate(titleFromFile) is not null)
            {
                titleFromFile = type;
            }

            bible.Add(new ImportBibleEntry(type, TitleRules.Normalise(titleFromFile), body, aliases, role, region, climate, voice,
                quotes, profile, place));
        }

        // Backslashes are turned into slashes so zips built on Windows split the same way; only
        // the first sorted chapter path decides the book title.
        var firstPath = chapterFiles[0].Key.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var chaptersIdx = Array.FindIndex(firstPath, part => part.Equals("chapters", StringComparison.OrdinalIgnoreCase));
        string title;
        // The folder just above "chapters" names the book, so "series/my-book/chapters/01.md"
        // gives "my-book"; with "chapters" first or absent the fallback is used.
        if (chaptersIdx >= 1)
        {
            title = ManuscriptImport.TitleFromFileName(firstPath[chaptersIdx - 1]);
        }
        else
        {
            title = fallbackTitle;
        }

        // A title that fails validation, or that is the word "chapters" itself, falls back as
        // well.
        if (TitleRules.Validate(title) is not null ||
            title.Equals("chapters", StringComparison.OrdinalIgnoreCase) ||
            title.Equals("Chapters", StringComparison.OrdinalIgnoreCase))
        {
            title = fallbackTitle;
        }

        string? ebook = null;
        string? print = null;
        // A missing match yields a default pair whose Key is null, which the IsNullOrEmpty check
        // below catches; when several book.md files exist, one of them is taken.
        var bookFile = entries.FirstOrDefault(f =>
            f.Key.Replace('\\', '/').EndsWith("/book.md", StringComparison.OrdinalIgnoreCase) ||
            f.Key.Equals("book.md", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(bookFile.Key))
        {
            ParseBookFile(bookFile.Value, out _, out ebook, out print);
        }

        string? authorBio = null;
        string? authorWebsite = null;
        var authorFile = entries.FirstOrDefault(f =>
            f.Key.Replace('\\', '/').EndsWith("/author.md", StringComparison.OrdinalIgnoreCase) ||
            f.Key.Equals("author.md", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(authorFile.Key))
        {
            var author = ParseAuthorFile(authorFile.Value);
            authorBio = author?.Bio;
            authorWebsite = author?.Website;
        }

        // Finish builds the plan from title, chapters and bible; a null plan means the import was
        // rejected, so nothing else is read.
        var result = ManuscriptImport.Finish(title, chapters, bible, "zip");
        if (result.Plan is null)
        {
            plan = null;
            return false;
        }

        byte[]? photo = null;
        string? photoContentType = null;
        // The portrait is only sought when an author.md exists, because its folder anchors where
        // the image is expected.
        if (!string.IsNullOrEmpty(authorFile.Key))
        {
            TryReadAuthorPortrait(zipBytes, authorFile.Key, out photo, out photoContentType);
        }

        // The metadata parsed from book.md and author.md is layered onto the finished plan; all of
        // it stays null when those files are missing.
        plan = result.Plan with
        {
            IsbnEbook = ebook,
            IsbnPrint = print,
            AuthorBio = authorBio,
            AuthorWebsite = authorWebsite,
            AuthorPhoto = photo,
            AuthorPhotoContentType = photoContentType
        };
        return true;
    }

    public static void TryReadAuthorPortrait(byte[] zipBytes, string authorMdPath,
        out byte[]? bytes, out string? contentType)
    {
        bytes = null;
        contentType = null;
        IReadOnlyDictionary<string, byte[]> entries;
        try
        {
            // The zip is read again as binary entries, and a failure here only leaves bytes and
            // content type null.
            entries = ZipImport.ReadSafeBinaryEntries(zipBytes);
        }
        catch (Exception)
        {
            return;
        }

        var normalised = authorMdPath.Replace('\\', '/');
        var lastSlash = normalised.LastIndexOf('/');
        // The prefix mirrors where WriteAuthorPortraitAsync puts the image beside author.md:
        // "s/b/author.md" gives "s/b/author/portrait.", and a root "author.md" gives
        // "author/portrait.".
        string prefix = lastSlash < 0
            ? "author/portrait."
            : normalised[..lastSlash] + "/author/portrait.";

        // The match is by prefix, so a portrait with any extension is found; the first match wins.
        var hit = entries.FirstOrDefault(f =>
            f.Key.Replace('\\', '/').StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        // An empty or missing portrait leaves both outputs null rather than yielding a zero-length
        // image.
        if (string.IsNullOrEmpty(hit.Key) || hit.Value is null || hit.Value.Length == 0)
        {
            return;
        }

        bytes = hit.Value;
        contentType = CoverRules.DetectContentType(hit.Value, hit.Key);
    }

    internal static void SplitVoiceNotes(string raw, out string body, out string voice) =>
        BibleProfileMarkdown.SplitVoiceNotes(raw, out body, out voice);

    public static IReadOnlyDictionary<string, string> ReadEntries(byte[] zipBytes)
    {
        using var input = new MemoryStream(zipBytes);
        using var zip = new ZipArchive(input, ZipArchiveMode.Read);
        var entries = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in zip.Entries)
        {
            // Directory entries have an empty Name and carry no text.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }

            // Keys use forward slashes; two entries that differ only in slash style end up under
            // one key, and the later one overwrites the earlier.
            var name = entry.FullName.Replace('\\', '/');
            if (name.Contains("/bible/assets/", StringComparison.OrdinalIgnoreCase))
            {
                continue; // binary portraits are not text manuscript
            }

            using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
            entries[name] = reader.ReadToEnd();
        }

        return entries;
    }

    public static string BookFile(LocalCopyBook book)
    {
        var sb = new StringBuilder();
        // The title line is written for readers but ParseBookFile ignores it; only the labelled
        // lines below are read back.
        sb.Append("# ").Append(book.BookTitle).Append('\n');
        if (!string.IsNullOrWhiteSpace(book.Subtitle))
        {
            sb.Append("Subtitle: ").Append(book.Subtitle.Trim()).Append('\n');
        }

        if (!string.IsNullOrWhiteSpace(book.Identifiers?.EbookIsbn))
        {
            sb.Append("Ebook ISBN: ").Append(book.Identifiers.EbookIsbn.Trim()).Append('\n');
        }

        if (!string.IsNullOrWhiteSpace(book.Identifiers?.PrintIsbn))
        {
            sb.Append("Print ISBN: ").Append(book.Identifiers.PrintIsbn.Trim()).Append('\n');
        }

        // Trimming and appending one newline leaves exactly one trailing newline whichever
        // optional lines were written.
        return sb.ToString().TrimEnd() + "\n";
    }

    public static string AuthorFile(AuthorAbout author)
    {
        var sb = new StringBuilder();
        sb.Append("# About the author\n\n");
        sb.Append("Pen name: ").Append(author.Name).Append('\n');
        if (!string.IsNullOrWhiteSpace(author.Website))
        {
            sb.Append("Website: ").Append(author.Website.Trim()).Append('\n');
        }

        // The line records the portrait's relative path; the extension comes from the stored
        // content type, with PNG assumed when none is set.
        if (author.HasPortrait || !string.IsNullOrWhiteSpace(author.PortraitStorageKey))
        {
            var ext = CoverRules.Extension(author.PortraitContentType ?? "image/png");
            sb.Append("Portrait: author/portrait.").Append(ext).Append('\n');
        }

        if (!string.IsNullOrWhiteSpace(author.Bio))
        {
            sb.Append('\n').Append(author.Bio.Trim()).Append('\n');
        }

        return sb.ToString();
    }

    public static void ParseBookFile(string raw, out string? subtitle, out string? isbnEbook, out string? isbnPrint)
    {
        subtitle = null;
        isbnEbook = null;
        isbnPrint = null;
        // Line endings are normalised first; when a label repeats, the last value wins, and
        // unlabelled lines are ignored.
        foreach (var line in raw.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var t = line.Trim();
            if (t.StartsWith("Subtitle:", StringComparison.OrdinalIgnoreCase))
            {
                subtitle = t["Subtitle:".Length..].Trim();
            }
            else if (t.StartsWith("Ebook ISBN:", StringComparison.OrdinalIgnoreCase))
            {
                isbnEbook = t["Ebook ISBN:".Length..].Trim();
            }
            else if (t.StartsWith("Print ISBN:", StringComparison.OrdinalIgnoreCase))
            {
                isbnPrint = t["Print ISBN:".Length..].Trim();
            }
        }
    }

    public static AuthorAbout? ParseAuthorFile(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // A leading "# " heading, such as the one AuthorFile writes, is dropped together with the
        // blank lines after it.
        var normalised = raw.Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
        if (normalised.StartsWith("# ", StringComparison.Ordinal))
        {
            var nl = normalised.IndexOf('\n');
            normalised = nl < 0 ? "" : normalised[(nl + 1)..].TrimStart();
        }

        string? name = null;
        string? website = null;
        var bio = new StringBuilder();
        foreach (var line in normalised.Split('\n'))
        {
            // Only the first Pen name and Website lines are taken as fields; later repeats fall
            // through into the bio.
            if (name is null && line.StartsWith("Pen name:", StringComparison.OrdinalIgnoreCase))
            {
                name = line["Pen name:".Length..].Trim();
            }
            else if (website is null && line.StartsWith("Website:", StringComparison.OrdinalIgnoreCase))
            {
                website = line["Website:".Length..].Trim();
            }
            else if (!line.StartsWith("Portrait:", StringComparison.OrdinalIgnoreCase))
            {
                // Every line that is not a field or a Portrait line, blank ones included, becomes
                // bio text before normalisation.
                bio.Append(line).Append('\n');
            }
        }

        var bioText = AuthorAbout.NormaliseBio(bio.ToString());
        website = AuthorAbout.NormaliseWebsite(website);
        // A file with no bio, no website and no name counts as no author at all, and null is
        // returned.
        if (bioText is null && website is null && string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // A file with a bio or website but no pen name still gives an author, named "Author".
        return new AuthorAbout(string.IsNullOrWhiteSpace(name) ? "Author" : name!, bioText, website);
    }

    public static string BibleFile(LocalCopyBibleEntry entry) =>
        BibleProfileMarkdown.Render(entry.BodyMarkdown, entry.VoiceNotes, entry.Role, entry.Aliases, entry.Region,
            entry.Climate, entry.Quotes, entry.Profile, entry.Place);

    private static async Task WriteBookAsync(
        ZipArchive zip,
        LocalCopyBook book,
        IManuscriptStore? store,
        CancellationToken cancellationToken,
        Guid? ownerId)
    {
        // The order matters for naming: header, assets and portrait claim their paths before
        // chapters and bible, so any clash renames the later file.
        var root = WriteBookHeader(zip, book);
        await WriteBookAssetsAsync(zip, root, book.Assets, book.CoverWrap, store, cancellationToken, ownerId);
        if (book.Author is not null)
        {
            await WriteAuthorPortraitAsync(zip, root, book.Author, store, cancellationToken, ownerId);
        }

        // Chapter stems are made unique per book with an ordinal set, and ReserveFile then also
        // checks the archive-wide case-insensitive set; two "Intro" stems give "intro" and
        // "intro-2".
        var usedChapterNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var chapter in book.Chapters.OrderBy(c => c.SortOrder).ThenBy(c => c.Title))
        {
            var stem = ChapterHeading.FileStem(chapter.Kind, chapter.Number, chapter.SortOrder, chapter.Title);
            var file = UniqueName(usedChapterNames, stem) + ".md";
            // A null chapter body is written as an empty file, so the chapter still appears in the
            // zip.
            Write(zip, $"{root}/chapters/{file}", chapter.BodyMarkdown ?? "");
        }

        foreach (var entry in book.Bible.OrderBy(e => e.EntryType).ThenBy(e => e.Title))
        {
            var file = $"{Slug(entry.EntryType)}-{Slug(entry.Title)}.md";
            Write(zip, $"{root}/bible/{file}", BibleFile(entry));
            await WriteImageAsync(zip, root, entry, store, cancellationToken, ownerId);
        }
    }

    private static async Task WriteStoredBookAsync(
        ZipArchive zip,
        StoredCopyBook book,
        IManuscriptStore store,
        CancellationToken cancellationToken,
        Guid? ownerId,
        string? requestedRoot = null)
    {
        // The header book carries only title, author and identifiers; chapters and bible are left
        // empty because stored bodies are streamed one at a time below.
        var header = new LocalCopyBook(
            book.SeriesTitle,
            book.BookTitle,
            Array.Empty<LocalCopyChapter>(),
            Array.Empty<LocalCopyBibleEntry>(),
            book.Author,
            book.Subtitle,
            book.Identifiers,
            null,
            null);
        var root = WriteBookHeader(zip, header, requestedRoot);
        await WriteBookAssetsAsync(zip, root, book.Assets, book.CoverWrap, store, cancellationToken, ownerId);
        if (book.Author is not null)
        {
            await WriteAuthorPortraitAsync(zip, root, book.Author, store, cancellationToken, ownerId);
        }

        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var chapter in book.Chapters.OrderBy(c => c.SortOrder).ThenBy(c => c.Title))
        {
            // Each chapter body is fetched only when its turn comes, so only one body is held at a
            // time, not the whole book.
            var body = await ManuscriptBodies.ReadAsync(store, chapter.StorageKey, chapter.CachedBody, cancellationToken, ownerId);
            var stem = ChapterHeading.FileStem(chapter.Kind, chapter.Number, chapter.SortOrder, chapter.Title);
            var file = UniqueName(used, stem) + ".md";
            Write(zip, $"{root}/chapters/{file}", body);
        }

        foreach (var entry in book.Bible.OrderBy(e => e.EntryType).ThenBy(e => e.Title))
        {
            var body = await ManuscriptBodies.ReadAsync(store, entry.StorageKey, entry.CachedBody, cancellationToken, ownerId);
            var live = ManuscriptBodies.ToLiveBible(entry, body);
            var file = $"{Slug(entry.EntryType)}-{Slug(entry.Title)}.md";
            Write(zip, $"{root}/bible/{file}", BibleFile(live));
            await WriteImageAsync(zip, root, live, store, cancellationToken, ownerId);
        }
    }

    private static string WriteBookHeader(ZipArchive zip, LocalCopyBook book, string? requestedRoot = null)
    {
        // Without a requested root the folder is "series-slug/book-slug", made unique within the
        // archive.
        var root = ReserveRoot(zip, requestedRoot ?? $"{Slug(book.SeriesTitle)}/{Slug(book.BookTitle)}");
        Write(zip, $"{root}/README.md", Readme(book.SeriesTitle, book.BookTitle));
        Write(zip, $"{root}/book.md", BookFile(book));
        if (book.Author is not null)
        {
            Write(zip, $"{root}/author.md", AuthorFile(book.Author));
        }

        return root;
    }

    private static async Task WriteBookAssetsAsync(
        ZipArchive zip,
        string root,
        IReadOnlyList<StoredCopyAsset> assets,
        Entities.BookCoverWrap? coverWrap,
        IManuscriptStore? store,
        CancellationToken cancellationToken,
        Guid? ownerId)
    {
        if (coverWrap is not null)
        {
            // The cover wrap is written as JSON even without a store, since it needs no stored
            // bytes.
            Write(zip, $"{root}/cover/wrap.json", System.Text.Json.JsonSerializer.Serialize(coverWrap));
        }

        // Without a store no asset bytes can be fetched, so stored assets are left out.
        if (store is null)
        {
            return;
        }

        foreach (var asset in assets ?? Array.Empty<StoredCopyAsset>())
        {
            var path = asset.RelativePath.Replace('\\', '/');
            // Assets whose relative path is blank, absolute, or has ".", "..", a colon or an empty
            // segment (as in "a//b" or a trailing slash) are skipped, so every asset lands inside
            // the book root.
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith('/') ||
                path.Split('/', StringSplitOptions.None).Any(part =>
                    part == ".." || part == "." || part.Contains(':') || part.Length == 0))
            {
                continue;
            }

            // Reads through the owner check, so keys not owned by ownerId give null and are left
            // out.
            var bytes = await ReadOwnedBytesAsync(store, ownerId, asset.StorageKey, cancellationToken);
            if (bytes is { Length: > 0 })
            {
                WriteBytes(zip, $"{root}/{path}", bytes);
            }
        }
    }

    private static async Task WriteAuthorPortraitAsync(
        ZipArchive zip,
        string root,
        AuthorAbout author,
        IManuscriptStore? store,
        CancellationToken cancellationToken,
        Guid? ownerId)
    {
        // Inline portrait bytes take precedence; the store is only asked when none are held in
        // memory.
        var bytes = author.PortraitBytes is { Length: > 0 } inline ? inline : null;
        if (bytes is null && store is not null && !string.IsNullOrWhiteSpace(author.PortraitStorageKey))
        {
            bytes = await ReadOwnedBytesAsync(store, ownerId, author.PortraitStorageKey, cancellationToken);
        }

        if (bytes is not { Length: > 0 })
        {
            return;
        }

        // The extension comes from the stated content type, then from sniffing the bytes, then PNG
        // as a last resort.
        var ext = CoverRules.Extension(author.PortraitContentType ?? CoverRules.DetectContentType(bytes) ?? "image/png");
        WriteBytes(zip, $"{root}/author/portrait.{ext}", bytes);
    }

    private static async Task WriteImageAsync(
        ZipArchive zip,
        string root,
        LocalCopyBibleEntry entry,
        IManuscriptStore? store,
        CancellationToken cancellationToken,
        Guid? ownerId)
    {
        // Inline bytes take precedence over the stored image key, as with portraits.
        if (entry.Image is { Bytes: { Length: > 0 } bytes })
        {
            // Only the file name of the inline RelativePath is used, so any folders in it are
            // dropped and the image sits directly in bible/assets.
            WriteBytes(zip, $"{root}/bible/assets/{Path.GetFileName(entry.Image.RelativePath)}", entry.Image.Bytes);
        }
        else if (store is not null && !string.IsNullOrWhiteSpace(entry.ImageStorageKey))
        {
            var fromBlob = await ReadOwnedBytesAsync(store, ownerId, entry.ImageStorageKey, cancellationToken);
            if (fromBlob is { Length: > 0 })
            {
                // A stored image is named after the entry's type and title slugs, matching the
                // entry's markdown file name.
                var ext = CoverRules.Extension(entry.ImageContentType ?? "image/png");
                var relativeName = $"{Slug(entry.EntryType)}-{Slug(entry.Title)}.{ext}";
                WriteBytes(zip, $"{root}/bible/assets/{relativeName}", fromBlob);
            }
        }

        // Extra images always come from the store, so they are skipped without one even when the
        // main image was inline.
        if (store is null || entry.ExtraImages is null)
        {
            return;
        }

        // Numbering starts at 2 because the main image takes the unnumbered name; the counter only
        // rises when an image is written, so skipped extras leave no gaps.
        var index = 2;
        foreach (var extra in entry.ExtraImages)
        {
            // An extra with the same key as the main image is skipped so the same picture is not
            // packed twice.
            if (string.IsNullOrWhiteSpace(extra.StorageKey) ||
                string.Equals(extra.StorageKey, entry.ImageStorageKey, StringComparison.Ordinal))
            {
                continue;
            }

            var extraBytes = await ReadOwnedBytesAsync(store, ownerId, extra.StorageKey, cancellationToken);
            if (extraBytes is { Length: > 0 })
            {
                var ext = CoverRules.Extension(extra.ContentType ?? "image/png");
                WriteBytes(zip, $"{root}/bible/assets/{Slug(entry.EntryType)}-{Slug(entry.Title)}-{index}.{ext}", extraBytes);
                index++;
            }
        }
    }

    private static async Task<byte[]?> ReadOwnedBytesAsync(IManuscriptStore store, Guid? ownerId, string storageKey,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(storageKey))
        {
            return null;
        }

        // With an owner id, keys that ManuscriptStorageKeys does not attribute to that owner are
        // refused; with no owner id every non-blank key is read.
        if (ownerId is { } id && !ManuscriptStorageKeys.IsOwnedBy(id, storageKey))
        {
            return null;
        }

        return await store.GetBytesAsync(storageKey, cancellationToken);
    }

    /// <summary>
    /// Keyed weakly by archive, so each archive has its own used-path set, shared by roots and
    /// files, and the set goes away with the archive without any cleanup call.
    /// </summary>
    private static readonly ConditionalWeakTable<ZipArchive, HashSet<string>> Paths = new();

    private static string ReserveRoot(ZipArchive zip, string root)
    {
        // Case-insensitive, so "Book" and "book" count as the same folder and the second becomes
        // "book-2".
        var used = Paths.GetValue(zip, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        return UniqueName(used, root);
    }

    private static string ReserveFile(ZipArchive zip, string path)
    {
        // Leading slashes are trimmed before reserving, so "/author/portrait.png" and
        // "author/portrait.png" count as one path.
        path = path.TrimStart('/');
        var ext = Path.GetExtension(path);
        // The suffix goes before the extension: "bible/x.md" in use gives "bible/x-2.md", then
        // "bible/x-3.md"; a path without an extension just gets the suffix at its end.
        var stem = path[..^ext.Length];
        var used = Paths.GetValue(zip, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        var candidate = path;
        var i = 2;
        while (!used.Add(candidate))
        {
            candidate = $"{stem}-{i}{ext}";
            i++;
        }

        return candidate;
    }

    private static void Write(ZipArchive zip, string path, string content)
    {
        var entry = zip.CreateEntry(ReserveFile(zip, path), CompressionLevel.Fastest);
        // UTF-8 without a byte-order mark, so the markdown files start directly with their text.
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(content);
    }

    private static void WriteBytes(ZipArchive zip, string path, byte[] bytes)
    {
        var entry = zip.CreateEntry(ReserveFile(zip, path), CompressionLevel.Fastest);
        using var stream = entry.Open();
        stream.Write(bytes);
    }

    internal static string Slug(string value) => FileSlug.From(value);

    private static string UniqueName(HashSet<string> used, string stem)
    {
        var candidate = stem;
        var i = 2;
        // HashSet.Add returns false when the name is taken, so the loop tries "stem-2", "stem-3"
        // and so on, and the name it returns is already recorded as used.
        while (!used.Add(candidate))
        {
            candidate = string.Create(CultureInfo.InvariantCulture, $"{stem}-{i}");
            i++;
        }

        return candidate;
    }
}
