using System.Text.RegularExpressions;

namespace Belretor.Domain;

public static partial class CanonEntityTypes
{
    /// <summary>A name token: a capital letter, then letters, with inner hyphens or
    /// apostrophes joining letter runs ("Ada", "Jean-Luc", "O'Brien", "McKay").</summary>
    private static bool IsPersonToken(string token) => PersonToken().IsMatch(token);

    [GeneratedRegex(@"^\p{Lu}\p{L}*(?:['’-]\p{L}+)*$")]
    private static partial Regex PersonToken();
}
