/*
 * Writes a place's Look and Atmosphere text as Markdown sections and cuts them back out of stored
 * Markdown. Render lays them out, Compose passes them with region and climate to
 * BibleProfileMarkdown.Render, and Split reverses the layout through CutHeading.
 */
namespace Belretor.Domain;

/// <summary>Authored extras for a place: portrait + atmosphere, stored in Markdown.</summary>
public static class PlaceProfileMarkdown
{
    public const string LookHeading = "## Look";
    public const string AtmosphereHeading = "## Atmosphere";

    public static string Render(PlaceProfile profile)
    {
        if (profile is null || profile.IsEmpty)
            return "";

        // Blank fields are skipped, so a profile with only Look gives "## Look\n\ntext" and no
        // Atmosphere heading.
        var sections = new List<string>();
        if (!string.IsNullOrWhiteSpace(profile.Look))
            sections.Add($"{LookHeading}\n\n{profile.Look.Trim()}");
        if (!string.IsNullOrWhiteSpace(profile.Atmosphere))
            sections.Add($"{AtmosphereHeading}\n\n{profile.Atmosphere.Trim()}");
        return string.Join("\n\n", sections);
    }

    public static string Compose(string body, string? region, string? climate, PlaceProfile? profile) =>
        BibleProfileMarkdown.Render(body, voiceNotes: null, role: null, aliases: null, region, climate, quotes: null, character: null, place: profile);

    /// <summary>
    /// Each cut removes its section from remainder, so later cuts see only what is left; a missing
    /// heading yields an empty field.
    /// </summary>
    public static void Split(string? raw, out string remainder, out PlaceProfile profile)
    {
        remainder = raw ?? "";

        CutHeading(ref remainder, LookHeading, out var look);
        CutHeading(ref remainder, AtmosphereHeading, out var atmo);

        // Fold legacy Other notes back into the remainder rather than losing them.
        CutHeading(ref remainder, "## Other notes", out var misc);
        // Other notes text goes in front of what remains, joined by a blank line.
        if (!string.IsNullOrWhiteSpace(misc))
            remainder = string.IsNullOrWhiteSpace(remainder) ? misc : misc + "\n\n" + remainder;

        profile = new PlaceProfile(Look: look, Atmosphere: atmo);
    }

    /// <summary>
    /// A heading counts only at the start of raw or right after a newline, only its first match is
    /// cut, and its body runs to the next "\n## " or the end.
    /// </summary>
    static void CutHeading(ref string raw, string heading, out string section)
    {
        var marker = "\n" + heading + "\n";
        var at = raw.IndexOf(marker, StringComparison.Ordinal);
        if (at < 0 && raw.StartsWith(heading + "\n", StringComparison.Ordinal))
            at = 0;
        if (at < 0)
        {
            section = "";
            return;
        }
        // Example: for "Intro\n## Look\nGrey\n## Atmosphere\nDamp" the section is "Grey" and raw
        // becomes "Intro\n\n## Atmosphere\nDamp".
        var bodyStart = at == 0 ? heading.Length : at + marker.Length;
        var rest = raw[bodyStart..];
        var next = rest.IndexOf("\n## ", StringComparison.Ordinal);
        section = (next < 0 ? rest : rest[..next]).Trim();
        var after = next < 0 ? "" : rest[next..].TrimStart();
        var before = at == 0 ? "" : raw[..at].TrimEnd();
        raw = string.IsNullOrWhiteSpace(before) ? after
            : string.IsNullOrWhiteSpace(after) ? before
            : before + "\n\n" + after;
    }
}
