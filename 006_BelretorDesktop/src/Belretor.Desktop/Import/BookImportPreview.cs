/*
 * Reads an EPUB, PDF or DOCX file into an editable list of chapter drafts and turns the reviewed
 * result into a LocalBookImport request. ReadAsync checks the extension and the size limit. An
 * EPUB first goes through the publication reference reader, and any other file, or an EPUB that
 * gives no reference, goes through the manuscript parser. The user can then rename, move, split,
 * merge or exclude chapters. ToRequest validates the drafts and copies the included ones into the
 * request. When KeepPublicationMatter is set, excluded front and back matter chapters are joined
 * into the publishing settings.
 */
using Belretor.Core.Library;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Publishing;
using Belretor.Domain;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Belretor.Desktop.Import;

/// <summary>Editable result of reading an external book file.</summary>
public sealed class BookImportPreview
{
    /// <summary>
    /// The imported file's bytes, copied on the way in and copied again into each request, so later
    /// changes to the caller's array do not reach them.
    /// </summary>
    private readonly byte[] source;
    /// <summary>
    /// Styling taken from an EPUB publication reference; null for other files, and
    /// HasPublicationStyle depends on it.
    /// </summary>
    private readonly PreparedPublicationImport? publication;
    public bool KeepPublicationMatter { get; set; }
    public bool HasPublicationStyle => publication is not null;
    public string PublicationWarning => publication?.Warning ?? "";
    public string FileName { get; }
    public string Title { get; set; }
    public string Format { get; }
    public ObservableCollection<ImportChapterDraft> Chapters { get; }
    public int ImageCount { get; }
    public IReadOnlyList<int> PagesWithoutText { get; }

    public BookImportPreview(
        string fileName,
        byte[] bytes,
        ImportPlan plan,
        PublicationReference? reference = null)
    {
        FileName = Path.GetFileName(fileName);
        source = bytes.ToArray();
        Title = plan.Title;
        Format = plan.Format;
        ImageCount = plan.Images.Count;
        PagesWithoutText = plan.PagesWithoutText.ToArray();
        publication = reference is null ? null : ReferenceStyleImport.Prepare(reference, Guid.Empty);
        Chapters = new(plan.Chapters.Select(chapter =>
        {
            // A heading in the reference whose title matches, ignoring case, decides the kind;
            // otherwise ChapterKinds.Infer decides it from the title and number.
            var kind = reference?.Headings.FirstOrDefault(h => h.Title.Equals(chapter.Title, StringComparison.OrdinalIgnoreCase))?.Kind
                       ?? ChapterKinds.Infer(chapter.Title, chapter.Number);
            // A matter chapter keeps its title heading unless the reference already has matter of
            // that role. Any role other than front_matter is checked against the back matter.
            return new ImportChapterDraft(chapter.Title, chapter.BodyMarkdown, chapter.Included)
            {
                Number = chapter.Number,
                Kind = kind,
                MatterRole = chapter.Role,
                IncludeMatterTitle = reference is null ||
                    (chapter.Role == "front_matter" ? reference.FrontMatterMarkdown is null : reference.BackMatterMarkdown is null)
            };
        }));
    }

    /// <summary>
    /// Throws InvalidDataException with a localized message for a wrong extension, an oversized
    /// stream, a failed parse, or contents whose format does not match the extension.
    /// </summary>
    public static async Task<BookImportPreview> ReadAsync(
        Stream stream,
        string fileName,
        CancellationToken token = default)
    {
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        if (extension is not (".epub" or ".pdf" or ".docx"))
            throw new InvalidDataException(L10n.T("Choose an EPUB, PDF or DOCX file."));
        using var buffer = new MemoryStream();
        var block = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(block, token)) > 0)
        {
            // The limit is 20,971,520 bytes. It is checked before each block is written, so an
            // oversized file is rejected as soon as it crosses the limit, without reading the
            // rest.
            if (buffer.Length + read > 20L * 1024 * 1024)
                throw new InvalidDataException(L10n.T("Choose a file smaller than 20 MB."));
            buffer.Write(block, 0, read);
        }
        var bytes = buffer.ToArray();
        // An EPUB that yields a reference reuses that reference's plan. If the EPUB yields none,
        // it falls back to ManuscriptImport.Parse like PDF and DOCX.
        var reference = extension == ".epub"
            ? await Task.Run(() => PublicationReferenceImport.ReadEpub(bytes, fileName), token)
            : null;
        var result = reference is null
            ? await Task.Run(() => ManuscriptImport.Parse(bytes, fileName), token)
            : new ImportParseResult(reference.Plan);
        token.ThrowIfCancellationRequested();
        if (!result.Ok || result.Plan is null)
            throw new InvalidDataException(ErrorText(result.ErrorCode));
        // The plan's format must equal the extension without its dot, e.g. ".epub" must give
        // "epub".
        if (result.Plan.Format != extension[1..])
            throw new InvalidDataException(L10n.T("The file contents do not match its file type."));
        return new BookImportPreview(fileName, bytes, result.Plan, reference);
    }

    /// <summary>
    /// Returns the first failing check's message, or null when the drafts can be imported. Titles
    /// are checked first, then whether any included chapter has text, then the 200-chapter limit.
    /// </summary>
    public string? ValidationError()
    {
        if (!ValidTitle(Title) || Chapters.Any(c => c.Included && !ValidTitle(c.Title)))
            return L10n.T("Give the book and each selected chapter a title (up to 500 characters).");
        var selected = Chapters.Where(c => c.Included).ToArray();
        if (selected.Length == 0 || selected.All(c => string.IsNullOrWhiteSpace(c.BodyMarkdown)))
            return L10n.T("Select at least one chapter with text.");
        if (selected.Length > 200) return L10n.T("A book can import up to 200 chapters at once.");
        return null;
    }

    /// <summary>
    /// Only included chapters become chapters in the request, with trimmed titles; excluded ones
    /// can only reach the request as publication matter.
    /// </summary>
    public LocalBookImport ToRequest(Guid? seriesId)
    {
        var error = ValidationError();
        if (error is not null) throw new InvalidDataException(error);
        var request = new LocalBookImport(
            Title.Trim(),
            Chapters.Where(c => c.Included).Select(c => new LocalImportedChapter(c.Title.Trim(), c.BodyMarkdown)
            {
                Number = c.Number,
                Kind = c.Kind
            }).ToArray(),
            seriesId,
            new LocalImportSource(FileName, [.. source]))
        {
            // Without KeepPublicationMatter, both matter fields are set to empty text, replacing
            // whatever the reference settings held.
            PublishingSettings = publication is null ? null : publication.Settings with
            {
                FrontMatterMarkdown = KeepPublicationMatter ? ReviewedMatter("front_matter") : "",
                BackMatterMarkdown = KeepPublicationMatter ? ReviewedMatter("back_matter") : ""
            },
            PublishingFonts = publication?.Fonts ?? [],
            PublishingImages = publication?.Images ?? []
        };
        return request;
    }

    public void Move(ImportChapterDraft chapter, int direction)
    {
        var index = Chapters.IndexOf(chapter);
        var target = index + direction;
        // A direction that would move the chapter past either end, or a chapter not in the list,
        // leaves the order unchanged.
        if (index >= 0 && target >= 0 && target < Chapters.Count) Chapters.Move(index, target);
    }

    /// <summary>Splits a chapter at a text offset into a new chapter that follows it.</summary>
    public ImportChapterDraft? Split(ImportChapterDraft chapter, int offset)
    {
        var index = Chapters.IndexOf(chapter);
        // The offset must leave text on both sides and must not fall between a surrogate pair, so
        // no character is cut in half.
        if (index < 0 || offset <= 0 || offset >= chapter.BodyMarkdown.Length ||
            char.IsHighSurrogate(chapter.BodyMarkdown[offset - 1]) && char.IsLowSurrogate(chapter.BodyMarkdown[offset]))
            return null;
        // The new chapter is named after its one-based position: splitting the third chapter
        // (index 2) gives "Chapter 4". Its Number stays null and it never adds a matter title.
        var newChapter = new ImportChapterDraft(
            L10n.F("Chapter {0}", index + 2),
            chapter.BodyMarkdown[offset..],
            chapter.Included)
        {
            MatterRole = chapter.MatterRole,
            IncludeMatterTitle = false,
            Kind = chapter.Kind
        };
        chapter.BodyMarkdown = chapter.BodyMarkdown[..offset];
        Chapters.Insert(index + 1, newChapter);
        return newChapter;
    }

    /// <summary>
    /// Returns null for the first chapter or one not in the list.
    /// </summary>
    public ImportChapterDraft? MergePrevious(ImportChapterDraft chapter)
    {
        var index = Chapters.IndexOf(chapter);
        if (index <= 0) return null;
        var previous = Chapters[index - 1];
        // The merged chapter's title is kept as a second-level heading between the two bodies.
        previous.BodyMarkdown += "\n\n## " + chapter.Title + "\n\n" + chapter.BodyMarkdown;
        // The merged chapter stays included if either chapter was included.
        previous.Included |= chapter.Included;
        Chapters.RemoveAt(index);
        return previous;
    }

    /// <summary>
    /// A title must not be blank, must be at most 500 characters and must contain no control
    /// characters.
    /// </summary>
    private static bool ValidTitle(string title) => !string.IsNullOrWhiteSpace(title) &&
        title.Length <= 500 &&
        !title.Any(char.IsControl);
    /// <summary>
    /// Joins the excluded chapters of one role in list order, separated by blank lines. A chapter
    /// titled "Preface" with IncludeMatterTitle set adds "# Preface" followed by a blank line
    /// before its body.
    /// </summary>
    private string ReviewedMatter(string role) => string.Join("\n\n",
        Chapters.Where(c => !c.Included && c.MatterRole == role)
            .Select(c => (c.IncludeMatterTitle ? "# " + c.Title + "\n\n" : "") + c.BodyMarkdown));
    /// <summary>
    /// Any code not listed here, including null, gets the generic message about finding no readable
    /// chapters.
    /// </summary>
    private static string ErrorText(string? code) => L10n.T(code switch
    {
        "empty" => "This file is empty.",
        "too_large" => "This file exceeds the import limits. Try exporting a smaller document.",
        "too_complex" => "This document is too complex to import. Try a simpler EPUB or DOCX export.",
        "pdf_no_text" => "This PDF could not be read. Scans need OCR first; password-protected files need an unlocked copy.",
        "docx_no_text" => "This Word file has no readable text. Save it as DOCX and try again.",
        "zip_unsafe" => "This document archive could not be opened safely. Export a fresh copy and try again.",
        _ => "No readable chapters were found. Try a fresh EPUB or DOCX export."
    });
}

/// <summary>
/// The Title, BodyMarkdown and Included setters raise PropertyChanged on every assignment, even
/// when the value is unchanged. The init-only properties never change after creation, so they raise
/// nothing.
/// </summary>
public sealed class ImportChapterDraft(string title, string bodyMarkdown, bool included)
    : INotifyPropertyChanged
{
    private string title = title;
    private string body = bodyMarkdown;
    private bool included = included;
    public int? Number { get; init; }
    public string Kind { get; init; } = "numbered";
    public string MatterRole { get; init; } = "chapter";
    public bool IncludeMatterTitle { get; init; } = true;
    public string Title { get => title; set { title = value; Changed(nameof(Title)); } }
    public string BodyMarkdown { get => body; set { body = value; Changed(nameof(BodyMarkdown)); } }
    public bool Included { get => included; set { included = value; Changed(nameof(Included)); } }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string property) => PropertyChanged?.Invoke(this, new(property));
}
