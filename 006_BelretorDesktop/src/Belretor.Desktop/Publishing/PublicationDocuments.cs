using Belretor.Domain;

namespace Belretor.Desktop.Publishing;

/// <summary>The export documents of one captured book, built by the domain's styled packs.</summary>
public static class PublicationDocuments
{
    public static byte[] BuildEpub(PublicationContent content) =>
        StyledEpubPack.Build(content.Style, content.Title, content.Subtitle, content.AuthorName, WithMatter(content, false),
            fonts: content.Fonts, cover: content.Cover);

    public static byte[] BuildDocx(PublicationContent content) => StyledDocxPack.Build(content);

    /// <summary>The print HTML the PDF renderer reads; its fonts point at the renderer's staged <c>fonts/</c> files.</summary>
    public static string BuildPrintHtml(PublicationContent content) =>
        StyledPrintHtml.Build(content.Style, content.Title, content.Subtitle, content.AuthorName, WithMatter(content, true),
            fonts: content.Fonts);

    /// <summary>One self-contained HTML page (fonts inline) for the browser preview.</summary>
    public static string BuildEbookHtml(PublicationContent content) =>
        StyledHtmlPack.Build(content.Style, content.Title, content.Subtitle, content.AuthorName, WithMatter(content, false),
            fonts: content.Fonts);

    /// <summary>The Matter tab's front and back matter (the print's own in the PDF) as unnumbered sections around the chapters.</summary>
    private static IReadOnlyList<StyledChapter> WithMatter(PublicationContent content, bool print)
    {
        var (front, back) = print ? StyledDocxPack.PrintMatter(content) : (content.FrontMatterMarkdown, content.BackMatterMarkdown);
        return
        [
            .. Matter(front, ImportChapterRoles.FrontMatter, 0),
            .. content.Chapters,
            .. Matter(back, ImportChapterRoles.BackMatter, content.Chapters.Count + 1),
        ];
    }

    // Titled by its own leading heading ("# Dedication"), else by its role.
    private static IEnumerable<StyledChapter> Matter(string markdown, string role, int sortOrder)
    {
        if (string.IsNullOrWhiteSpace(markdown)) yield break;
        var first = markdown.TrimStart().Split('\n', 2)[0].Trim();
        var title = first.StartsWith('#') ? first.TrimStart('#').Trim() : ImportChapterRoles.Label(role);
        yield return new StyledChapter(sortOrder, title, markdown, null, false, ChapterKinds.Unnumbered);
    }
}
