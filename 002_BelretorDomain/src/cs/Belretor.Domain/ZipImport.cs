/*
 * Turns an uploaded ZIP into an import result, and supplies the entry readers it and EPUB import
 * use. Parse first tries the archive as a local copy; if that fails, it reads text entries, picks
 * chapter or draft files, orders them and numbers them from 1. The three readers share one
 * screening loop. It normalises backslashes, skips directory and __MACOSX entries and throws on
 * paths holding ".." or a root. It then filters by extension and reads under one running byte
 * budget per archive, with entry count and size limits enforced through ImportComplexity. Parse
 * maps the readers' exceptions to failure codes; callers of the readers receive them as thrown.
 */
namespace Belretor.Domain;

/// <summary>
/// Reads a ZIP a writer hands back: a Belretor local copy, or one draft .md/.txt per
/// chapter. Chapters are ordered and split via <see cref="ManuscriptChapterSplit"/>.
/// The safe entry readers are shared with EPUB import.
/// </summary>
static class ZipImport
{
    public static ImportParseResult Parse(byte[] bytes, string fallbackTitle)
    {
        // A local copy plan, when readable and non-null, wins outright; only otherwise is the
        // archive treated as loose drafts.
        if (LocalCopyArchive.TryReadPlan(bytes, fallbackTitle, out var plan) && plan != null)
            return ImportParseResult.Success(plan);

        Dictionary<string, string> text;
        // InvalidDataException covers both the zip slip throw in the reader and an archive that
        // ZipArchive cannot open, so both become "zip_unsafe".
        try { text = ReadSafeTextEntries(bytes); }
        catch (ImportTooComplexException) { return ImportParseResult.Fail("too_complex"); }
        catch (InvalidDataException) { return ImportParseResult.Fail("zip_unsafe"); }

        // If any entry counts as a chapter path, only chapter paths are used and any other .md or
        // .txt entries are ignored; if none does, every draft file is taken.
        var hasChapterFolder = text.Keys.Any(ManuscriptChapterSplit.IsChapterPath);
        var pick = text
            .Where(f => hasChapterFolder ? ManuscriptChapterSplit.IsChapterPath(f.Key) : IsDraftFile(f.Key))
            .OrderBy(f => f.Key, Comparer<string>.Create(ManuscriptChapterSplit.ComparePaths))
            .ToList();

        var chapters = new List<ImportChapter>();
        int sort = 1;
        // Blank entries are skipped without using a sort number, so numbering stays contiguous:
        // three files with an empty middle one give sort 1 and 2.
        foreach (var (path, t) in pick)
        {
            if (string.IsNullOrWhiteSpace(t)) continue;
            chapters.Add(ManuscriptChapterSplit.FromDraft(sort, path, t));
            sort++;
        }
        // ZIP drafts carry no bible entries, so an empty list is passed with the "zip" source tag.
        return ManuscriptImport.Finish(fallbackTitle, chapters, new List<ImportBibleEntry>(), "zip", null, null);
    }

    // Binary read path (shared with EPUB). Image bytes are capped via ImportComplexity.
    internal static Dictionary<string, byte[]> ReadSafeBinaryEntries(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes, false);
        using var zip = new System.IO.Compression.ZipArchive(ms,
            System.IO.Compression.ZipArchiveMode.Read);
        // The entry count is checked before any entry is read.
        ImportComplexity.EnsureZipEntryCount(zip.Entries.Count);
        // The budget runs across all entries of the archive, so the cap limits the total, not each
        // entry.
        long budget = 0;
        var map = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            var p = entry.FullName.Replace('\\', '/');
            // An empty Name marks a directory entry.
            if (string.IsNullOrEmpty(entry.Name)) continue;
            // The path check runs before the extension filter, so one unsafe path aborts the whole
            // read even if that entry would have been skipped.
            if (p.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(p))
                throw new InvalidDataException("zip slip");
            if (p.Contains("__MACOSX", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!IsImageEntry(p)) continue;
            // Zero or negative declared lengths add nothing to the budget here.
            var declared = entry.Length > 0 ? entry.Length : 0;
            ImportComplexity.AddUncompressed(ref budget, declared);
            // Keys compare case-insensitively, so a later entry whose path differs only in case
            // replaces the earlier one.
            map[p] = ImportComplexity.ReadBoundedBytes(entry, ref budget);
        }
        return map;
    }

    internal static Dictionary<string, string> ReadSafeTextEntries(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes, false);
        using var zip = new System.IO.Compression.ZipArchive(ms,
            System.IO.Compression.ZipArchiveMode.Read);
        ImportComplexity.EnsureZipEntryCount(zip.Entries.Count);
        long budget = 0;
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            var p = entry.FullName.Replace('\\', '/');
            if (string.IsNullOrEmpty(entry.Name)) continue;
            if (p.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(p))
                throw new InvalidDataException("zip slip");
            if (p.Contains("__MACOSX", StringComparison.OrdinalIgnoreCase))
                continue;
            var declared = entry.Length > 0 ? entry.Length : 0;
            ImportComplexity.AddUncompressed(ref budget, declared);
            // Declared sizes are added before filtering, so images and other unread entries still
            // use up the text budget.
            if (!IsReadableEntry(p)) continue;
            map[p] = ImportComplexity.ReadBoundedText(entry, ref budget);
        }
        return map;
    }

    /// <summary>
    /// Draft files are .md or .txt entries other than README.md.
    /// </summary>
    private static bool IsDraftFile(string path)
    {
        var name = Path.GetFileName(path);
        if (name.Equals("README.md", StringComparison.OrdinalIgnoreCase)) return false;
        if (name.Equals("mimetype", StringComparison.OrdinalIgnoreCase)) return false;
        return path.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsImageEntry(string path) =>
        path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);

    private static bool IsReadableEntry(string path)
    {
        var name = Path.GetFileName(path);
        // mimetype has no extension, so it is matched by file name.
        if (name.Equals("mimetype", StringComparison.OrdinalIgnoreCase)) return true;
        return path.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".htm", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".opf", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".ncx", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".css", StringComparison.OrdinalIgnoreCase);
    }

    // Font bytes (.ttf/.otf), capped the same way as images.
    internal static Dictionary<string, byte[]> ReadSafeFontEntries(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes, false);
        using var zip = new System.IO.Compression.ZipArchive(ms,
            System.IO.Compression.ZipArchiveMode.Read);
        ImportComplexity.EnsureZipEntryCount(zip.Entries.Count);
        long budget = 0;
        var map = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            var p = entry.FullName.Replace('\\', '/');
            if (string.IsNullOrEmpty(entry.Name)) continue;
            if (p.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(p))
                throw new InvalidDataException("zip slip");
            if (p.Contains("__MACOSX", StringComparison.OrdinalIgnoreCase)) continue;
            // Unlike the text reader, fonts are filtered before their sizes are added, so only
            // font entries count toward this budget.
            if (!IsFontEntry(p)) continue;
            var declared = entry.Length > 0 ? entry.Length : 0;
            ImportComplexity.AddUncompressed(ref budget, declared);
            map[p] = ImportComplexity.ReadBoundedBytes(entry, ref budget);
        }
        return map;
    }

    private static bool IsFontEntry(string path) =>
        path.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".otf", StringComparison.OrdinalIgnoreCase);
}
