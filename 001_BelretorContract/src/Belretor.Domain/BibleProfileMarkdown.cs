/*
 * Keeps a bible entry's profile fields, portrait sections, free body, voice notes and quotes in
 * one Markdown string, and reads them back. Render joins the non-empty parts with blank lines in a
 * fixed order: Profile block, character section, place section, body, Voice notes, then Quotes.
 * Split removes them in reverse, starting with quotes, then voice notes, then the Profile block,
 * then the place and character sections, leaving the body. The place Type is written into the
 * Profile block and restored onto the place profile after splitting.
 */
namespace Belretor.Domain;

/// <summary>
/// Stores portrait fields as a leading `## Profile` block in the Markdown body.
/// </summary>
public static class BibleProfileMarkdown
{
    public const string ProfileHeading = "## Profile";
    public const string QuotesHeading = "## Quotes";

    public static string Render(
        string body,
        string? voiceNotes,
        string? role,
        string? aliases,
        string? region,
        string? climate,
        IEnumerable<string>? quotes = null,
        CharacterProfile? character = null,
        PlaceProfile? place = null)
    {
        var sections = new List<string>();
        // The place type is written into the Profile block, not the place section.
        var profileBlock = RenderProfileBlock(role, aliases, region, climate, place?.Type);
        if (!string.IsNullOrWhiteSpace(profileBlock))
            sections.Add(profileBlock);

        var characterSection = CharacterProfileMarkdown.Render(character);
        if (!string.IsNullOrWhiteSpace(characterSection))
            sections.Add(characterSection);

        var placeSection = PlaceProfileMarkdown.Render(place);
        if (!string.IsNullOrWhiteSpace(placeSection))
            sections.Add(placeSection);

        if (!string.IsNullOrWhiteSpace(body))
        {
            var hasPortrait = (character is not null && !character.IsEmpty)
                || (place is not null && !place.IsEmpty);
            // When a character or place portrait is present, the body goes under its own "Other
            // notes" heading; only trailing whitespace is trimmed.
            sections.Add(hasPortrait ? "## Other notes\n\n" + body.TrimEnd() : body.TrimEnd());
        }

        if (!string.IsNullOrWhiteSpace(voiceNotes))
            sections.Add("## Voice notes\n\n" + voiceNotes.Trim());

        var quotesSection = RenderQuotes(quotes);
        if (!string.IsNullOrWhiteSpace(quotesSection))
            sections.Add(quotesSection);

        // Returns an empty string when every part is blank.
        return string.Join("\n\n", sections);
    }

    public static void Split(
        string raw,
        out string body,
        out string voice,
        out string role,
        out string aliases,
        out string region,
        out string climate,
        out IReadOnlyList<string> quotes,
        out CharacterProfile character,
        out PlaceProfile place)
    {
        // Quotes must come off first: they render last, and SplitVoiceNotes takes everything after
        // its heading as voice text.
        SplitQuotes(raw, out var withoutQuotes, out quotes);
        SplitVoiceNotes(withoutQuotes, out var remainder, out voice!);
        SplitProfile(remainder, out remainder, out role, out aliases, out region, out climate, out var type);
        PlaceProfileMarkdown.Split(remainder, out remainder, out var splitPlace);
        CharacterProfileMarkdown.Split(remainder, out body, out character);
        // The Type read from the Profile block overrides whatever the place split produced.
        place = splitPlace with { Type = type };
    }

    public static void SplitVoiceNotes(string raw, out string body, out string? voice)
    {
        // The leading newline restricts matches to a heading at the start of a line.
        const string marker = "\n## Voice notes\n";
        var at = raw.IndexOf(marker, StringComparison.Ordinal);
        var skip = marker.Length;
        // A heading at the very start has no preceding newline, so one fewer character is skipped.
        if (at < 0 && raw.StartsWith(marker[1..], StringComparison.Ordinal))
        {
            at = 0;
            skip = marker.Length - 1;
        }

        if (at < 0)
        {
            body = raw;
            voice = null;
            return;
        }

        body = raw[..at].TrimEnd();
        voice = raw[(at + skip)..].Trim();
        // Blank voice text becomes null.
        if (string.IsNullOrWhiteSpace(voice))
            voice = null;
    }

    static string RenderProfileBlock(string? role, string? aliases, string? region, string? climate, string? type = null)
    {
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(role)) lines.Add("Role: " + role.Trim());
        if (!string.IsNullOrWhiteSpace(aliases)) lines.Add("Aliases: " + aliases.Trim());
        if (!string.IsNullOrWhiteSpace(type)) lines.Add("Type: " + type.Trim());
        if (!string.IsNullOrWhiteSpace(region)) lines.Add("Region: " + region.Trim());
        if (!string.IsNullOrWhiteSpace(climate)) lines.Add("Climate: " + climate.Trim());
        // Fields keep the order Role, Aliases, Type, Region, Climate, and each value is trimmed.
        // With every field blank there is no heading at all; a role of "Baker" alone gives "##
        // Profile\n\nRole: Baker".
        return lines.Count == 0 ? "" : ProfileHeading + "\n\n" + string.Join('\n', lines);
    }

    static string RenderQuotes(IEnumerable<string>? quotes)
    {
        if (quotes is null)
            return "";

        var blocks = quotes
            .Where(q => !string.IsNullOrWhiteSpace(q))
            .Select(q =>
            {
                // Each line gets a "> " prefix, so "a\nb" becomes "> a\n> b"; quotes are separated
                // by blank lines, which ParseQuoteBlocks uses to split them apart again.
                var lines = q.Trim().Split('\n');
                return string.Join('\n', lines.Select(line => "> " + line));
            })
            .ToList();

        return blocks.Count == 0 ? "" : QuotesHeading + "\n\n" + string.Join("\n\n", blocks);
    }

    static void SplitQuotes(string raw, out string remainder, out IReadOnlyList<string> quotes)
    {
        const string heading = "\n## Quotes\n";
        var at = raw.IndexOf(heading, StringComparison.Ordinal);
        if (at < 0 && raw.StartsWith(QuotesHeading + "\n", StringComparison.Ordinal))
            at = 0;

        if (at < 0)
        {
            remainder = raw;
            quotes = Array.Empty<string>();
            return;
        }

        // A match at 0 means the text opens with the quotes heading, so nothing comes before it.
        remainder = at == 0 ? "" : raw[..at].TrimEnd();
        var block = at == 0
            ? raw[QuotesHeading.Length..].Trim()
            : raw[(at + heading.Length)..].Trim();

        quotes = ParseQuoteBlocks(block);
    }

    static IReadOnlyList<string> ParseQuoteBlocks(string block)
    {
        var items = new List<string>();
        var current = new List<string>();
        // Lines starting with ">" build up the current quote; any other line, including a blank
        // one, ends it.
        foreach (var line in block.Replace("\r\n", "\n").Split('\n'))
        {
            if (line.StartsWith('>'))
            {
                // Strips every leading ">" and then spaces, so "> > x" yields "x".
                current.Add(line.TrimStart('>').TrimStart());
                continue;
            }

            if (current.Count > 0)
            {
                items.Add(string.Join('\n', current).Trim());
                current.Clear();
            }
        }

        if (current.Count > 0)
            items.Add(string.Join('\n', current).Trim());

        return items.Where(item => item.Length > 0).ToList();
    }

    static void SplitProfile(
        string raw,
        out string body,
        out string role,
        out string aliases,
        out string region,
        out string climate,
        out string type)
    {
        role = "";
        aliases = "";
        region = "";
        climate = "";
        type = "";
        // The first occurrence is used wherever it sits, not only at the start of a line.
        var at = raw.IndexOf(ProfileHeading + "\n", StringComparison.Ordinal);
        if (at < 0)
        {
            body = raw;
            return;
        }

        var before = raw[..at].TrimEnd();
        var rest = raw[(at + ProfileHeading.Length + 1)..];
        // The block ends at the next "## " heading; text from there on is kept as the "after"
        // part.
        var nextHeadingStart = rest.IndexOf("\n## ", StringComparison.Ordinal);
        var block = nextHeadingStart < 0 ? rest : rest[..nextHeadingStart];
        var after = nextHeadingStart < 0 ? "" : rest[nextHeadingStart..].TrimStart();

        var bodyLines = new List<string>();
        // Key lines are read only until the first line that is neither a known key nor blank;
        // later "Role:" lines stay in the body. Keys are matched case-insensitively.
        var header = true;
        foreach (var line in block.Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = line.Trim();
            if (header && trimmed.StartsWith("Role:", StringComparison.OrdinalIgnoreCase))
            {
                role = trimmed["Role:".Length..].Trim();
                continue;
            }

            if (header && trimmed.StartsWith("Aliases:", StringComparison.OrdinalIgnoreCase))
            {
                aliases = trimmed["Aliases:".Length..].Trim();
                continue;
            }

            if (header && trimmed.StartsWith("Region:", StringComparison.OrdinalIgnoreCase))
            {
                region = trimmed["Region:".Length..].Trim();
                continue;
            }

            if (header && trimmed.StartsWith("Climate:", StringComparison.OrdinalIgnoreCase))
            {
                climate = trimmed["Climate:".Length..].Trim();
                continue;
            }

            if (header && trimmed.StartsWith("Type:", StringComparison.OrdinalIgnoreCase))
            {
                type = trimmed["Type:".Length..].Trim();
                continue;
            }

            if (header && trimmed.Length == 0)
                continue;

            header = false;
            bodyLines.Add(line.TrimEnd());
        }

        var rebuilt = string.Join('\n', bodyLines).Trim();
        if (!string.IsNullOrWhiteSpace(after))
            rebuilt = string.IsNullOrWhiteSpace(rebuilt) ? after : rebuilt + "\n\n" + after;

        // Text before the heading, leftover block lines and text after are rejoined with blank
        // lines, skipping empty parts.
        body = string.IsNullOrWhiteSpace(before)
            ? rebuilt
            : string.IsNullOrWhiteSpace(rebuilt) ? before : before + "\n\n" + rebuilt;
    }
}
