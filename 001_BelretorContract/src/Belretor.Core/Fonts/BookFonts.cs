using System;
using System.Collections.Generic;
using System.Linq;

namespace Belretor.Domain;

/// <summary>Where one book family's faces come from.</summary>
public static class BookFontSources
{
    public const string System = "system";
    public const string Google = "google";
    public const string Upload = "upload";

    /// <summary>Sources whose faces live as font files in the book.</summary>
    public static readonly IReadOnlySet<string> Stored = new HashSet<string>(
        new[] { Google, Upload }, StringComparer.Ordinal);

    public static bool IsStored(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && Stored.Contains(value!);
    }
}

/// <summary>Font formats for stored book faces.</summary>
public static class BookFontFormats
{
    public const string Ttf = "ttf";
    public const string Otf = "otf";
    public const string Woff = "woff";
    public const string Woff2 = "woff2";

    /// <summary>The CSS @font-face `format()` name for a stored extension.</summary>
    public static string CssFormat(string format)
    {
        return format switch
        {
            Woff2 => Woff2,
            Woff => Woff,
            Otf => "opentype",
            _ => "truetype",
        };
    }

    /// <summary>A plausible MIME type for serving.</summary>
    public static string ContentType(string format)
    {
        return format switch
        {
            Woff2 => "font/woff2",
            Woff => "font/woff",
            Otf => "font/otf",
            _ => "font/ttf",
        };
    }
}

/// <summary>One entry in the curated Google Fonts catalogue.</summary>
public sealed record GoogleFontEntry(
    string Family,
    string Axis,
    string Category,
    string Css2);

/// <summary>
/// The static catalogue of curated Google Fonts, with helpers that build the
/// Google Fonts CSS2 links for chosen families and for the picker.
/// </summary>
public static class GoogleFontCatalog
{
    public static readonly IReadOnlyList<GoogleFontEntry> All =
        [
            Entry("EB Garamond", "serif", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Literata", "serif", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Crimson Pro", "serif", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Source Serif 4", "serif", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Merriweather", "serif", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Lora", "serif", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Libre Baskerville", "serif", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Spectral", "serif", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Cardo", "serif", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Gentium Book Plus", "serif", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Cormorant Garamond", "serif", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Playfair Display", "serif", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Newsreader", "serif", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Fraunces", "serif", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Inter", "sans", "ital,wght@0,400;0,600;0,700;1,400;1,700"),
            Entry("Source Sans 3", "sans", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("IBM Plex Sans", "sans", "ital,wght@0,400;0,600;0,700;1,400;1,700"),
            Entry("Atkinson Hyperlegible", "sans", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Nunito", "sans", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Outfit", "sans", "wght@400;600;700"),
            Entry("Orbitron", "display", "wght@400;700"),
            Entry("Oxanium", "display", "wght@400;600;700"),
            Entry("Cinzel", "display", "wght@400;700"),
            Entry("Space Mono", "mono", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("IBM Plex Mono", "mono", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Inconsolata", "mono", "wght@400;700"),
            Entry("JetBrains Mono", "mono", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Source Code Pro", "mono", "ital,wght@0,400;0,700;1,400;1,700"),
            Entry("Roboto Mono", "mono", "ital,wght@0,400;0,700;1,400;1,700"),
        ];

    private static GoogleFontEntry Entry(string family, string category, string axis)
    {
        return new GoogleFontEntry(family, axis, category,
            family.Replace(' ', '+') + ":" + axis);
    }

    /// <summary>Whether <paramref name="family"/> is a curated catalogue entry (exact, case-insensitive).</summary>
    public static bool Contains(string family)
    {
        return Find(family) != null;
    }

    /// <summary>The catalogue entry for <paramref name="family"/> (exact, case-insensitive), or null.</summary>
    public static GoogleFontEntry? Find(string? family)
    {
        if (string.IsNullOrWhiteSpace(family))
        {
            return null;
        }

        // Linq: FirstOrDefault — exact, case-insensitive family match.
        return All.FirstOrDefault(entry =>
            string.Equals(entry.Family, family!.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Canonical family name for a catalogue family, else the trimmed input.</summary>
    public static string Canonical(string? family)
    {
        return Find(family)?.Family ?? family!.Trim();
    }

    /// <summary>True when the matched entry's Google Fonts category is mono.</summary>
    public static bool IsMonospace(string? family)
    {
        GoogleFontEntry? entry = Find(family);
        return entry?.Category == "mono";
    }

    /// <summary>Google Fonts CSS2 URL for the catalogue families among <paramref name="families"/>, or empty.</summary>
    public static string CssHref(IEnumerable<string> families)
    {
        var parts = new List<string>();
        foreach (string family in families)
        {
            GoogleFontEntry? entry = Find(family);
            if (entry != null)
            {
                parts.Add("family=" + Uri.EscapeDataString(entry.Family).Replace("%20", "+") + ":" + entry.Axis);
            }
        }

        if (parts.Count == 0)
        {
            return "";
        }

        return "https://fonts.googleapis.com/css2?" + string.Join("&", parts) + "&display=swap";
    }

    /// <summary>CSS @import for the catalogue families among <paramref name="families"/>, or empty.</summary>
    public static string CssImport(IEnumerable<string> families)
    {
        string href = CssHref(families);
        return string.IsNullOrEmpty(href) ? "" : "@import url('" + href + "');";
    }

    /// <summary>Google Fonts CSS2 URL loading every catalogue family at regular weight, for the picker.</summary>
    public static string PickerHref()
    {
        IEnumerable<string> parts = All.Select(entry =>
            "family=" + Uri.EscapeDataString(entry.Family).Replace("%20", "+", StringComparison.Ordinal) + ":wght@400");
        return "https://fonts.googleapis.com/css2?" + string.Join("&", parts) + "&display=swap";
    }
}
