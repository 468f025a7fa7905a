namespace Belretor.Domain;

/// <summary>How a bible character matched a token surface (<c>bible_profiles.current_snapshot.nameMatch</c>).</summary>
public static class BibleNameMatchKinds
{
    public const string Exact = "exact";
    public const string Alias = "alias";
    public const string NamePart = "name_part";
}
