using Belretor.Domain;

namespace Belretor.Desktop.Publishing;

/// <summary>The export documents of one captured book, built by the domain's styled packs.</summary>
public static class PublicationDocuments
{
    public static byte[] BuildEpub(PublicationContent content) =>
        StyledEpubPack.Build(content.Style, content.Title, content.Subtitle, content.AuthorName, content.Chapters,
            fonts: content.Fonts, cover: content.Cover);

    public static byte[] BuildDocx(PublicationContent content) => StyledDocxPack.Build(content);

    /// <summary>The print HTML the PDF renderer reads; its fonts point at the renderer's staged <c>fonts/</c> files.</summary>
    public static string BuildPrintHtml(PublicationContent content) =>
        StyledPrintHtml.Build(content.Style, content.Title, content.Subtitle, content.AuthorName, content.Chapters,
            fonts: content.Fonts);

    /// <summary>One self-contained HTML page (fonts inline) for the browser preview.</summary>
    public static string BuildEbookHtml(PublicationContent content) =>
        StyledHtmlPack.Build(content.Style, content.Title, content.Subtitle, content.AuthorName, content.Chapters,
            fonts: content.Fonts);
}
