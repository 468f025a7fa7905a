/*
 * Validates, normalises and renders font choices for book styling. The five shipped keys are
 * checked first, then GoogleFontCatalog families, then caller-supplied or safe custom names.
 * Canonical is the hub that Label, Css and IsMonospace go through, so any stored value collapses
 * to one key or family before display or CSS generation, with Georgia as the fallback.
 */
namespace Belretor.Domain;

/// <summary>
/// The shipped font set: four serifs and a mono. Catalog families and safe
/// custom family names are accepted alongside them.
/// </summary>
public static class BookStyleFonts
{
    public const string Georgia = "georgia";
    public const string Palatino = "palatino";
    public const string Garamond = "garamond";
    public const string Times = "times";
    public const string Courier = "courier";

    /// <summary>
    /// Canonical takes the first case-insensitive match from this list. The keys are lowercase, so
    /// the exact ordinal checks elsewhere need lowercase input.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Georgia, Palatino, Garamond, Times, Courier];

    /// <summary>True for a shipped font or a catalog family.</summary>
    public static bool IsValid(string? value) => IsAllowed(value);

    /// <summary>PATCH validation: shipped fonts, catalog names, and the given extra families.</summary>
    public static bool IsAllowed(string? value, IEnumerable<string>? extraFamilies = null)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // This check is exact, case-sensitive and untrimmed, so "Georgia" or " georgia" fail here
        // and fall through to the catalog and extra-family checks.
        if (All.Contains(value, StringComparer.Ordinal))
        {
            return true;
        }

        if (GoogleFontCatalog.Contains(value))
        {
            return true;
        }

        // Only the extra-family check trims and ignores case. With no extras supplied, anything
        // unmatched so far is rejected.
        return extraFamilies is not null && extraFamilies.Any(name =>
            string.Equals(name, value.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Resolve a stored name to a shipped font, a catalog family or a safe family name; Georgia otherwise.</summary>
    public static string Canonical(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Georgia;
        }
        var trimmed = value.Trim();
        // The lookup ignores case, so " PALATINO " trims to "PALATINO" and returns the stored key
        // "palatino".
        var shipped = All.FirstOrDefault(name => string.Equals(name, trimmed, StringComparison.OrdinalIgnoreCase));
        if (shipped is not null)
        {
            return shipped;
        }
        var google = GoogleFontCatalog.Find(trimmed);
        if (google is not null)
        {
            return google.Family;
        }
        // A name that is neither shipped nor catalogued passes through unchanged only when
        // BookFontRules.IsSafeFamilyName accepts it; anything else becomes Georgia.
        return BookFontRules.IsSafeFamilyName(trimmed) ? trimmed : Georgia;
    }

    public static string Label(string? value)
    {
        var canon = Canonical(value);
        return canon switch
        {
            Georgia => "Georgia",
            Palatino => "Palatino",
            Garamond => "Garamond",
            Times => "Times",
            Courier => "Courier",
            _ => canon,
        };
    }

    public static string Css(string? value)
    {
        var canon = Canonical(value);
        // Shipped keys map to fixed fallback stacks. Every other canonical name is quoted with
        // BookStyleCss.Quote and gets a monospace stack when the catalog marks it monospace, or a
        // serif stack otherwise.
        return canon switch
        {
            Palatino => "Palatino, \"Palatino Linotype\", \"Book Antiqua\", serif",
            Garamond => "Garamond, \"Palatino Linotype\", serif",
            Times => "\"Times New Roman\", Times, serif",
            Courier => "\"Courier New\", Courier, monospace",
            Georgia => "Georgia, \"Times New Roman\", serif",
            _ => GoogleFontCatalog.IsMonospace(canon) || string.Equals(canon, Courier, StringComparison.Ordinal)
                ? BookStyleCss.Quote(canon) + ", \"Courier New\", Courier, monospace"
                : BookStyleCss.Quote(canon) + ", Georgia, \"Times New Roman\", serif",
        };
    }

    /// <summary>
    /// The catalog check receives the raw value, not the canonical one.
    /// </summary>
    public static bool IsMonospace(string? value) =>
        string.Equals(Canonical(value), Courier, StringComparison.Ordinal)
        || GoogleFontCatalog.IsMonospace(value);

    /// <summary>
    /// This is an ordinal match against the lowercase keys, so "Georgia" returns false. Catalog and
    /// custom families never count as system fonts.
    /// </summary>
    public static bool IsSystem(string? value) =>
        !string.IsNullOrWhiteSpace(value) && All.Contains(value, StringComparer.Ordinal);
}
