/*
 * Turns a list of bible entries into plain text for Talk: a capped index, one-line summaries, a
 * lookup by id or name, and a single-entry sheet. Index builds on Filter, which starts from
 * PlotHints.Sheets, optionally narrows by a normalised type, then by a case-insensitive substring
 * query. Find tries a GUID first, then name matches per entry type, then an exact title.
 */
using System.Text;


namespace Belretor.Domain;


/// <summary>
/// Collaboration-only context tools for Belretor Talk.
/// The author still writes the manuscript.
/// </summary>
public static class TalkContextTools
{
    public const int SheetMaxChars = 4000;

    public static string Index(
        IReadOnlyList<TalkBibleEntry> bible,
        string? type = null,
        string? query = null)
    {
        ArgumentNullException.ThrowIfNull(bible);

        // Filter's order decides which forty entries survive; an empty result gives the literal
        // "(none)" rather than an empty string.
        var entries = Filter(bible, type, query)
            .Take(40)
            .ToList();
        if (entries.Count == 0)
            return "(none)";

        var sb = new StringBuilder();
        foreach (var entry in entries)
            sb.AppendLine(IndexLine(entry));
        // TrimEnd removes the newline left by the final AppendLine.
        return sb.ToString().TrimEnd();
    }

    public static string IndexLine(TalkBibleEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        var sb = new StringBuilder();
        sb.Append("- [").Append(entry.EntryType).Append("] ").Append(entry.Title);
        if (!string.IsNullOrWhiteSpace(entry.Role))
            sb.Append(" — ").Append(entry.Role.Trim());
        if (!string.IsNullOrWhiteSpace(entry.Aliases))
            sb.Append(" (aliases: ").Append(entry.Aliases.Trim()).Append(')');
        return sb.ToString();
    }

    public static TalkBibleEntry? Find(
        IReadOnlyList<TalkBibleEntry> bible,
        string? idOrTitle)
    {
        ArgumentNullException.ThrowIfNull(bible);

        if (string.IsNullOrWhiteSpace(idOrTitle))
            return null;

        var needle = idOrTitle.Trim();
        // Text that parses as a GUID is matched by Id alone, so an unknown id returns null without
        // trying titles.
        if (Guid.TryParse(needle, out var id))
        {
            return bible.FirstOrDefault(entry => entry.Id == id);
        }

        // Types are tried in this order, so a name that matches a character wins over a place or
        // lore entry with the same name.
        foreach (var type in new[] { "character", "place", "lore" })
        {
            var hit = BibleNameMatch.FindCollision(
                bible.Select(BibleNameMatch.From),
                type,
                needle,
                null);
            if (hit is not null)
            {
                // The hit is mapped back to a real entry by Id, or by title ignoring case when the
                // hit's Id is Guid.Empty.
                return bible.FirstOrDefault(entry =>
                    entry.Id == hit.Id && hit.Id != Guid.Empty)
                    ?? bible.FirstOrDefault(entry =>
                        string.Equals(entry.Title, hit.Title, StringComparison.OrdinalIgnoreCase));
            }
        }

        // Reached only when no type produced a hit.
        return bible.FirstOrDefault(entry =>
            string.Equals(
                entry.Title,
                needle,
                StringComparison.OrdinalIgnoreCase));
    }

    public static string Sheet(TalkBibleEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        var sb = new StringBuilder();
        sb.Append('[').Append(entry.EntryType).Append("] ").AppendLine(entry.Title);
        if (!string.IsNullOrWhiteSpace(entry.Role))
            sb.Append("role: ").AppendLine(entry.Role.Trim());
        if (!string.IsNullOrWhiteSpace(entry.Aliases))
            sb.Append("aliases: ").AppendLine(entry.Aliases.Trim());

        // The body is truncated to SheetMaxChars before the blank check, so a blank body adds no
        // line.
        var body = TalkPrompt.Truncate(entry.Body, SheetMaxChars);
        if (!string.IsNullOrWhiteSpace(body))
            sb.AppendLine(body);

        return sb.ToString().TrimEnd();
    }

    public static IEnumerable<TalkBibleEntry> Filter(
        IReadOnlyList<TalkBibleEntry> bible,
        string? type,
        string? query)
    {
        ArgumentNullException.ThrowIfNull(bible);

        var stream = PlotHints.Sheets(bible);
        var entryType = ChatFollowUpRules.NormaliseType(type);
        // An unrecognised or non-bible type is ignored and every type is kept.
        if (entryType is not null && ChatFollowUpTypes.IsBibleType(entryType))
            stream = stream.Where(entry => entry.EntryType == entryType);

        if (string.IsNullOrWhiteSpace(query))
            return stream;

        var needle = query.Trim();
        // Body text is not searched; for example "ann" matches the title "Joanna".
        return stream.Where(entry =>
            Contains(entry.Title, needle)
            || Contains(entry.Aliases, needle)
            || Contains(entry.Role, needle));
    }

    /// <summary>
    /// Null or whitespace fields never match.
    /// </summary>
    private static bool Contains(string? text, string needle)
        => !string.IsNullOrWhiteSpace(text)
            && text.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
