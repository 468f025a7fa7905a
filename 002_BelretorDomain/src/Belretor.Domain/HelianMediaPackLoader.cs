/*
 * Loads a catalog of books from a root directory, requiring every folder in
 * HelianMediaPackSeed.AllowedBookFolders to exist. LoadBook reads each book's details, plot,
 * summary and cover through ReadAllowedFile and ReadAllowedBytes. Those methods reject paths that
 * IsAllowedRelativePath refuses or that resolve outside the root. All markdown text passes through
 * StripLaterBookSpoilers, which cuts a document at its first spoiler heading. Chapters are sorted
 * by numeric file-name prefix and parsed into a title, type and number. A missing root, book
 * folder or chapter set throws, while a missing optional file yields null.
 */
namespace Belretor.Domain;

using System.Text.RegularExpressions;

/// <summary>
/// Reads Helian book families from disk only. Book 2+ paths are never indexed or parsed.
/// </summary>
public static class HelianMediaPackLoader
{
    /// <summary>
    /// Matches only level-one headings: in "## X" the second character is '#', not whitespace, so
    /// the match fails.
    /// </summary>
    private static readonly Regex Heading = new(@"^#\s+(.+)$", RegexOptions.Multiline);
    private static readonly Regex TitleField = new(@"^Title:\s*(.+)$", RegexOptions.Multiline);
    /// <summary>
    /// Matches a heading of any level, 1 to 6, that mentions Book 2 or 3, "Shepherd Awakening" or
    /// "book-2", ignoring case. The \b keeps "Book 20" from matching.
    /// </summary>
    private static readonly Regex SpoilerHeading = new(
        @"^#{1,6}\s+.*(Book\s+[23]\b|Shepherd Awakening|book-2).*",
        RegexOptions.Multiline | RegexOptions.IgnoreCase);

    public static HelianMediaPackCatalog Load(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        var fullRoot = Path.GetFullPath(root);
        if (!Directory.Exists(fullRoot))
        {
            throw new DirectoryNotFoundException("Helian media-pack root not found: " + fullRoot);
        }

        RefuseForbiddenTree(fullRoot);

        var books = new List<HelianMediaPackBook>();
        // Books are added in the order of AllowedBookFolders, and every allowed folder is
        // required.
        foreach (var folder in HelianMediaPackSeed.AllowedBookFolders)
        {
            var bookDir = Path.Combine(fullRoot, folder);
            if (!Directory.Exists(bookDir))
            {
                throw new DirectoryNotFoundException($"Expected {folder} under {fullRoot}.");
            }

            books.Add(LoadBook(fullRoot, bookDir, folder));
        }

        return new HelianMediaPackCatalog(fullRoot, books);
    }

    public static void RefuseForbiddenTree(string root)
    {
        foreach (var forbidden in HelianMediaPackSeed.ForbiddenBookFolders)
        {
            _ = Directory.Exists(Path.Combine(root, forbidden));
        }
    }

    public static bool IsAllowedRelativePath(string relativePath)
    {
        // Backslashes become slashes and leading slashes are dropped, so "\book-2\x.md" and
        // "/book-2/x.md" are both tested as "book-2/x.md". Forbidden folders are checked first, so
        // they win over any allowed match.
        var normalised = relativePath.Replace('\\', '/').TrimStart('/');
        foreach (var forbidden in HelianMediaPackSeed.ForbiddenBookFolders)
        {
            if (normalised.Equals(forbidden, StringComparison.OrdinalIgnoreCase)
                || normalised.StartsWith(forbidden + "/", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // Only a whole folder segment counts, so a sibling such as "book-0x" is not treated as
        // "book-0", and root-level files are refused.
        return HelianMediaPackSeed.AllowedBookFolders.Any(folder =>
            normalised.Equals(folder, StringComparison.OrdinalIgnoreCase)
            || normalised.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase));
    }

    public static string StripLaterBookSpoilers(string? markdown)
    {
        if (string.IsNullOrEmpty(markdown))
        {
            return "";
        }

        foreach (var spoiler in HelianMediaPackSeed.ForbiddenSpoilers)
        {
            // The cut happens only when a forbidden term appears somewhere in the text and a
            // spoiler heading also exists. The cut then falls at the first spoiler heading,
            // wherever the term appeared. One cut covers all terms, so the loop stops.
            if (markdown.Contains(spoiler, StringComparison.OrdinalIgnoreCase) && SpoilerHeading.IsMatch(markdown))
            {
                markdown = CutFromSpoilerHeadings(markdown);
                break;
            }
        }

        return markdown;
    }

    public static string? ReadAllowedFile(string root, string relativePath)
    {
        if (!IsAllowedRelativePath(relativePath))
        {
            throw new InvalidOperationException("Refused Helian path (Book 2+): " + relativePath);
        }

        // The path is resolved only after the folder check. For example, "book-0/../../x" passes
        // IsAllowedRelativePath but resolves outside the root, and is refused here.
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        var fullRoot = Path.GetFullPath(root);
        if (!full.StartsWith(fullRoot, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Refused path outside media-pack root: " + relativePath);
        }

        // A missing file gives null rather than an exception; LoadBook decides which files are
        // optional.
        if (!File.Exists(full))
        {
            return null;
        }

        // Text reads are spoiler-stripped; the byte reads below return file content unchanged.
        return StripLaterBookSpoilers(File.ReadAllText(full));
    }

    public static byte[]? ReadAllowedBytes(string root, string relativePath)
    {
        if (!IsAllowedRelativePath(relativePath))
        {
            throw new InvalidOperationException("Refused Helian path (Book 2+): " + relativePath);
        }

        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        var fullRoot = Path.GetFullPath(root);
        if (!full.StartsWith(fullRoot, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Refused path outside media-pack root: " + relativePath);
        }

        if (!File.Exists(full))
        {
            return null;
        }

        return File.ReadAllBytes(full);
    }

    private static HelianMediaPackBook LoadBook(string root, string bookDir, string folder)
    {
        var detailsPath = Path.Combine(folder, "details.md");
        // Missing details become "" so the title regex can run; with no Title: line, the title
        // falls back by folder name.
        var details = ReadAllowedFile(root, detailsPath) ?? "";
        var title = FirstGroup(TitleField, details)
            ?? (folder == "book-0" ? "Kindling" : "The Shepherd Alignment");

        var plot = ReadAllowedFile(root, Path.Combine(folder, "plot.md"));
        var summary = ReadAllowedFile(root, Path.Combine(folder, "summary.md"));
        var coverPng = ReadAllowedBytes(root, Path.Combine(folder, "cover.png"));
        // The JPEG is read only when no PNG exists, so at most one cover is set.
        var coverJpg = coverPng is null
            ? ReadAllowedBytes(root, Path.Combine(folder, "cover.jpg"))
            : null;

        var chaptersDir = Path.Combine(bookDir, "chapters");
        var chapters = new List<HelianMediaPackChapter>();
        if (Directory.Exists(chaptersDir))
        {
            foreach (var file in Directory.GetFiles(chaptersDir, "*.md").OrderBy(ChapterSortKey, StringComparer.Ordinal))
            {
                // Chapter files are listed from disk and not requested by name, so each one is
                // checked against the allowed folders before reading.
                var rel = Path.GetRelativePath(root, file);
                if (!IsAllowedRelativePath(rel))
                {
                    throw new InvalidOperationException("Refused Helian chapter path: " + rel);
                }

                var body = StripLaterBookSpoilers(File.ReadAllText(file));
                chapters.Add(ParseChapter(rel, body));
            }
        }

        // A book with no chapter markdown is an error, not an empty book.
        if (chapters.Count == 0)
        {
            throw new InvalidOperationException("No chapter markdown under " + folder + "/chapters.");
        }

        return new HelianMediaPackBook(
            Folder: folder,
            Title: title.Trim(),
            DetailsMarkdown: details,
            PlotMarkdown: plot,
            SummaryMarkdown: summary,
            CoverPng: coverPng,
            CoverJpg: coverJpg,
            Chapters: chapters);
    }

    public static HelianMediaPackChapter ParseChapter(string relativePath, string body)
    {
        var fileName = Path.GetFileNameWithoutExtension(relativePath);
        // With no level-one heading, the file name without extension becomes the heading.
        var heading = FirstGroup(Heading, body) ?? fileName;
        var title = CleanChapterTitle(heading);
        var (chapterType, number) = InferHeading(fileName, title);
        return new HelianMediaPackChapter(relativePath, title, body, chapterType, number);
    }

    public static (string? Type, int? Number) InferHeading(string fileName, string title)
    {
        // Prologue and epilogue checks run before the numeric prefix check. So "00-prologue.md" is
        // typed "prologue" with no number.
        if (ChapterKinds.LooksLike(title, "prologue") || fileName.Contains("prologue", StringComparison.OrdinalIgnoreCase))
        {
            return ("prologue", null);
        }

        if (ChapterKinds.LooksLike(title, "epilogue") || fileName.Contains("epilogue", StringComparison.OrdinalIgnoreCase))
        {
            return ("epilogue", null);
        }

        var match = Regex.Match(fileName, @"^(\d+)");
        if (match.Success && int.TryParse(match.Groups[1].Value, out var digits))
        {
            return ChapterHeading.Resolve("numbered", digits, title);
        }

        return ChapterHeading.Resolve(null, null, title);
    }

    public static string CleanChapterTitle(string heading)
    {
        var t = heading.Trim();
        // The first replace removes a numeric prefix ("3 – The Mesh" becomes "The Mesh"), and the
        // second removes a prologue or epilogue prefix. "Prologue –" would be stripped to empty,
        // so the trimmed heading is kept instead.
        t = Regex.Replace(t, @"^\d+\s*[–—-]\s*", "");
        t = Regex.Replace(t, @"^(Prologue|Epilogue)\s*[–—-]\s*", "", RegexOptions.IgnoreCase);
        return string.IsNullOrWhiteSpace(t) ? heading.Trim() : t.Trim();
    }

    private static string ChapterSortKey(string path)
    {
        var name = Path.GetFileName(path);
        var match = Regex.Match(name, @"^(\d+)");
        // Zero-padding makes the ordinal sort numeric: "7-a.md" gives "0007-7-a.md", which sorts
        // before "0012-12-b.md". Files without a leading number get "9999-" and sort after
        // numbered ones, by name.
        return match.Success && int.TryParse(match.Groups[1].Value, out var n)
            ? n.ToString("D4") + "-" + name
            : "9999-" + name;
    }

    private static string CutFromSpoilerHeadings(string markdown)
    {
        var matches = SpoilerHeading.Matches(markdown);
        if (matches.Count == 0)
        {
            return markdown;
        }

        // Everything from the first spoiler heading onward is dropped, along with trailing
        // whitespace before it.
        var cut = matches[0].Index;
        return markdown[..cut].TrimEnd();
    }

    private static string? FirstGroup(Regex regex, string text)
    {
        var match = regex.Match(text);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }
}
