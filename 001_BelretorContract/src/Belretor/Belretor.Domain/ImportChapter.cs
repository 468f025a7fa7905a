namespace Belretor.Domain;

public sealed record ImportChapter(
    int SortOrder,
    string Title,
    string BodyMarkdown,
    int? Number = null,
    string Role = ImportChapterRoles.Chapter,
    // The author can leave a detected chapter out of the apply step
    // without abandoning the import file.
    bool Included = true);

public static class ImportChapterRoles
{
    public const string Chapter = "chapter";
    public const string FrontMatter = "front_matter";
    public const string BackMatter = "back_matter";

    // The plain-text label shown for a role; anything else reads as "Chapter".
    public static string Label(string role) => role switch
    {
        FrontMatter => "Front matter",
        BackMatter => "Back matter",
        _ => "Chapter",
    };

    public static bool IsMatter(string role) =>
        role is FrontMatter or BackMatter;
}
