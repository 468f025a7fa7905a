/*
 * Fixes the set of style role keys as lowercase, underscore-separated string constants, lists them
 * in All, and gives each a display name through Label. IsValid and Label both work from these
 * constants. A new role therefore needs an entry in All to pass validation and a Label arm to get
 * a readable name.
 */
namespace Belretor.Domain;

/// <summary>
/// Document element types (Word paragraph/character styles).
/// The stored role value is the underscore form (h1, blockquote, book_title).
/// </summary>
public static class BookStyleRoles
{
    // Block roles.
    public const string Body = "body";
    /// <summary>
    /// These strings are compared ordinally by IsValid. Changing a value changes which stored role
    /// keys are accepted.
    /// </summary>
    public const string H1 = "h1";
    public const string H2 = "h2";
    public const string H3 = "h3";
    public const string H4 = "h4";
    public const string Blockquote = "blockquote";
    public const string Code = "code";
    public const string ChapterNumber = "chapter_number";
    public const string ChapterTitle = "chapter_title";
    public const string SceneBreak = "scene_break";
    public const string DropCap = "drop_cap";
    public const string Running = "running";

    // New block / character roles (Word-shaped ladder).
    public const string H5 = "h5";
    public const string H6 = "h6";
    public const string FirstParagraph = "first_paragraph";
    public const string Message = "message";
    public const string Status = "status";
    public const string Dateline = "dateline";
    public const string InlineCode = "inline_code";
    public const string Emphasis = "emphasis";
    public const string Strong = "strong";
    public const string Link = "link";
    public const string List = "list";
    public const string Table = "table";
    public const string TableHeading = "table_heading";
    public const string TableCell = "table_cell";
    public const string Image = "image";
    public const string Caption = "caption";
    public const string BookTitle = "book_title";
    public const string Subtitle = "subtitle";
    public const string Byline = "byline";
    public const string Contents = "contents";
    public const string FrontMatter = "front_matter";
    public const string BackMatter = "back_matter";

    /// <summary>
    /// All holds all 34 constants: the twelve block roles first, then the 22 added ones. IsValid
    /// checks only this list, so a constant left out of it would be rejected.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Body,
        H1,
        H2,
        H3,
        H4,
        Blockquote,
        Code,
        ChapterNumber,
        ChapterTitle,
        SceneBreak,
        DropCap,
        Running,
        H5,
        H6,
        FirstParagraph,
        Message,
        Status,
        Dateline,
        InlineCode,
        Emphasis,
        Strong,
        Link,
        List,
        Table,
        TableHeading,
        TableCell,
        Image,
        Caption,
        BookTitle,
        Subtitle,
        Byline,
        Contents,
        FrontMatter,
        BackMatter,
    ];

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "h1" passes while "H1" and " h1" fail. Null or
    /// blank input fails before the lookup.
    /// </summary>
    public static bool IsValid(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        All.Contains(value, StringComparer.Ordinal);

    /// <summary>
    /// Each of the 34 constants has its own arm. An unknown value comes back as its own label, so
    /// "sidebar" gives "sidebar". Null matches no constant, falls to the discard arm and yields an
    /// empty string.
    /// </summary>
    public static string Label(string value) =>
        value switch
        {
            Body => "Body",
            H1 => "Heading 1",
            H2 => "Heading 2",
            H3 => "Heading 3",
            H4 => "Heading 4",
            H5 => "Heading 5",
            H6 => "Heading 6",
            FirstParagraph => "First body paragraph",
            Blockquote => "Block quote",
            Code => "Code",
            Message => "Message panel",
            Status => "Status panel",
            ChapterNumber => "Chapter number",
            ChapterTitle => "Chapter title",
            SceneBreak => "Scene break",
            DropCap => "Drop cap",
            Dateline => "Chapter dateline",
            InlineCode => "Inline code",
            Emphasis => "Emphasis",
            Strong => "Strong text",
            Link => "Link",
            List => "Lists",
            Table => "Table",
            TableHeading => "Table heading",
            TableCell => "Table cell",
            Image => "Image",
            Caption => "Caption",
            BookTitle => "Book title",
            Subtitle => "Book subtitle",
            Byline => "Byline",
            Contents => "Contents entry",
            FrontMatter => "Front matter",
            BackMatter => "Back matter",
            Running => "Running header / footer",
            _ => value ?? "",
        };
}
