/*
 * Names the review passes and maps each to the bible slices it may see and the label an author is
 * shown. Only the whole-book pass counts as valid for new calls, while the other names still get
 * slices and labels.
 */
namespace Belretor.Domain;

/// The reasoning pass a manuscript review ran against.
public static class ReviewAgents
{
    public const string Book = "book";
    public const string Plot = "plot";
    public const string Character = "character";
    public const string World = "world";

    /// <summary>
    /// Only Book is listed, so IsValid and AllowsScope reject "plot", "character" and "world" even
    /// though BibleTypes and DisplayName handle them.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        new[] { Book }, StringComparer.Ordinal);

    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    /// New review calls only run whole-book.
    public static bool AllowsScope(string agent, string scope) => IsValid(agent) && scope == ReviewScopes.Book;

    /// Bible slices each pass is allowed to see.
    public static IReadOnlySet<string> BibleTypes(string agent) => agent switch
    {
        Book => new HashSet<string>(new[] { Plot, Character, "place", "lore" }, StringComparer.Ordinal),
        Plot => new HashSet<string>(new[] { Plot }, StringComparer.Ordinal),
        Character => new HashSet<string>(new[] { Character }, StringComparer.Ordinal),
        World => new HashSet<string>(new[] { "place", "lore" }, StringComparer.Ordinal),
        _ => new HashSet<string>(StringComparer.Ordinal)
    };

    public static string DisplayName(string agent) => agent switch
    {
        Book => "Book",
        Plot => "Plot",
        Character => "Character",
        World => "World",
        _ => "Legacy stub"
    };

    /// Human name for a pass as the author meets it.
    public static string PassLabel(string agent, string scope)
    {
        // Either condition alone wins: agent "plot" with scope "book" still reads "Book review".
        if (agent == Book || scope == ReviewScopes.Book)
        {
            return "Book review";
        }

        var named = DisplayName(agent);
        // For example, agent "plot" with scope "chapter" gives "Plot · chapter", and a blank scope
        // gives just "Plot".
        return string.IsNullOrWhiteSpace(scope) ? named : named + " · " + scope;
    }
}
