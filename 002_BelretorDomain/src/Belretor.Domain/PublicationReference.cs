namespace Belretor.Domain;
/// <summary>
/// Represents publication reference behaviour.
/// </summary>
public sealed record PublicationReference(
    ImportPlan Plan,
    string EbookCss,
    string AuthorName,
    IReadOnlyList<PublicationReferenceHeading> Headings,
    IReadOnlyDictionary<string, PublicationImage> Images,
    EpubCover Cover)
{
/// <summary>
/// Gets or sets the front matter markdown.
/// </summary>
    public string FrontMatterMarkdown { get; init; }
/// <summary>
/// Gets or sets the back matter markdown.
/// </summary>
    public string BackMatterMarkdown { get; init; }
/// <summary>
/// Gets or sets the font families.
/// </summary>
    public IReadOnlyDictionary<string, string> FontFamilies { get; init; }

        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
/// <summary>
/// Represents publication reference heading behaviour.
/// </summary>
/// <param name="Title">The title.</param>
/// <param name="Kind">The kind.</param>
/// <param name="Number">The number.</param>
public sealed record PublicationReferenceHeading(
    string Title,
    string Kind,
    int? Number);
