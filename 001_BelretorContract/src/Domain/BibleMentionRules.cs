/*
 * Turns bible entries into match terms and finds those terms in markdown prose. Terms builds the
 * term list from each visible entry's title, body alias lines and profile aliases, then adds
 * single name tokens from character titles. Find searches the document for every term, keeps
 * word-bounded hits and resolves overlaps. ToPaints reduces the chosen mentions to one paint per
 * entry and text. AliasesFromSheet gathers aliases from the same three sources but without the
 * length and small-word filter.
 */
namespace Belretor.Domain;

/// <summary>
/// The matching every prose overlay uses, in one place: which titles an entry stands under,
/// where they stand in a document, and which spans can be painted.
///
/// Matching is exact and case-sensitive, on word boundaries, so only a title that really
/// stands in the text is matched. Overlapping matches are settled in favour of the earlier
/// and then the longer one.
/// </summary>
public static class BibleMentionRules
{
    /// <summary>
    /// Applied through IsUsableTerm, so a one-character title or alias is never a term.
    /// </summary>
    public const int MinTermLength = 2;

    /// <summary>
    /// English small words that never stand alone as a title, so that a title built from them
    /// does not decorate grammar.
    /// </summary>
    public static readonly IReadOnlySet<string> ExcludedTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "and", "or", "but", "if", "then", "so", "as", "at", "by", "for", "from", "in", "into",
        "of", "on", "onto", "to", "up", "with", "without", "over", "under", "about", "after", "before", "between",
        "through", "during", "against", "among", "around", "via", "is", "am", "are", "was", "were", "be", "been",
        "being", "do", "does", "did", "have", "has", "had", "it", "its", "he", "she", "they", "we", "you", "i", "me",
        "my", "mine", "his", "him", "her", "hers", "their", "them", "our", "ours", "your", "yours", "this", "that",
        "these", "those", "there", "here", "who", "whom", "whose", "which", "what", "when", "where", "why", "how",
        "not", "no", "nor", "yes",
    };

    /// <summary>
    /// Works in two passes over entries. The first pass takes every usable term of every non-null
    /// visible entry. The second takes name tokens of entries typed exactly "character", and only
    /// where no other entry claims the text and only one character produced the token.
    /// </summary>
    public static IReadOnlyList<BibleMentionTerm> Terms(IEnumerable<BibleMentionEntry>? entries)
    {
        if (entries is null)
        {
            return [];
        }

        var terms = new List<BibleMentionTerm>();
        // Keyed by entry and exact text, so the same title under two entries yields two terms, one
        // for each entry.
        var seen = new HashSet<(Guid EntryId, string Text)>();
        // Records which entries claimed each text in the first pass, so the token pass cannot hand
        // a shared word to a single character.
        var ownersByText = new Dictionary<string, HashSet<Guid>>(StringComparer.Ordinal);
        void Add(BibleMentionEntry entry, string text)
        {
            if (!seen.Add((entry.Id, text)))
            {
                return;
            }

            terms.Add(new BibleMentionTerm(entry.Id, entry.EntryType, text));
            if (!ownersByText.TryGetValue(text, out var owners))
            {
                owners = [];
                ownersByText[text] = owners;
            }
            owners.Add(entry.Id);
        }

        foreach (var entry in entries)
        {
            if (entry is null || !BibleMentionTypes.IsVisible(entry.EntryType))
            {
                continue;
            }
            foreach (var term in TermsFor(entry))
            {
                Add(entry, term);
            }
        }

        // Token pass. For example, "Anna Vell" and "Tom Vell" both produce "Vell", so it collects
        // two ids and is dropped later, while "Anna" collects one id and becomes a term.
        var singleNameTokens = new Dictionary<string, List<Guid>>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (entry is null || !string.Equals(entry.EntryType, "character", StringComparison.Ordinal))
            {
                continue;
            }

            foreach (var token in BibleNameMatch.Tokens(entry.Title))
            {
                if (!IsUsableTerm(token) || seen.Contains((entry.Id, token)))
                {
                    continue;
                }
                // The token is already a full term of some other entry, so it stays with that
                // entry.
                if (ownersByText.TryGetValue(token, out var owners) && owners.Any(id => id != entry.Id))
                {
                    continue;
                }
                if (!singleNameTokens.TryGetValue(token, out var tokenEntries))
                {
                    tokenEntries = [];
                    singleNameTokens[token] = tokenEntries;
                }
                if (!tokenEntries.Contains(entry.Id))
                {
                    tokenEntries.Add(entry.Id);
                }
            }
        }

        foreach (var (token, tokenEntries) in singleNameTokens)
        {
            // An ambiguous token, shared by two or more characters, is never a term.
            if (tokenEntries.Count != 1)
            {
                continue;
            }
            var entryId = tokenEntries[0];
            // The token may already be a term of this entry from the first pass, and a term is
            // never added twice.
            if (!seen.Add((entryId, token)))
            {
                continue;
            }
            terms.Add(new BibleMentionTerm(entryId, "character", token));
        }

        return terms;
    }

    /// <summary>
    /// Returns non-overlapping, word-bounded mentions in order of start. An empty body, or no
    /// terms, yields an empty list.
    /// </summary>
    public static IReadOnlyList<BibleMention> Find(string? markdown, IEnumerable<BibleMentionEntry>? entries)
    {
        var body = markdown ?? "";
        var terms = Terms(entries);
        if (body.Length == 0 || terms.Count == 0)
        {
            return [];
        }

        var hits = new List<BibleMention>();
        foreach (var term in terms.OrderByDescending(term => term.Text.Length))
        {
            var searchFrom = 0;
            while (searchFrom < body.Length)
            {
                var start = body.IndexOf(term.Text, searchFrom, StringComparison.Ordinal);
                if (start < 0)
                {
                    break;
                }
                var end = start + term.Text.Length;
                if (IsWordBounded(body, start, end))
                {
                    hits.Add(new BibleMention(term.EntryId, term.EntryType, term.Text, start, end));
                }
                // Advancing by one instead of by the term length also finds occurrences that
                // overlap an earlier occurrence of the same term.
                searchFrom = start + 1;
            }
        }

        // Orders hits by start, and at the same start puts the longer text first, so the greedy
        // pass below prefers the earlier and then the longer match.
        hits.Sort((left, right) =>
        {
            var byStart = left.Start.CompareTo(right.Start);
            return byStart != 0 ? byStart : right.Text.Length.CompareTo(left.Text.Length);
        });

        var chosen = new List<BibleMention>();
        // Greedy selection. For example, "Red Tower" at 10–19 sorts ahead of "Tower" at 14–19, so
        // "Red Tower" is kept and "Tower" is skipped because the two spans overlap.
        foreach (var hit in hits)
        {
            if (chosen.Any(existing => Overlaps(existing, hit)))
            {
                continue;
            }
            chosen.Add(hit);
        }

        return chosen;
    }

    /// <summary>What a read-only surface decorates: longest text first, so a title a longer title contains is never painted as two.</summary>
    public static IReadOnlyList<BibleMentionPaint> ToPaints(IEnumerable<BibleMention>? mentions)
    {
        if (mentions is null)
        {
            return [];
        }
        // Several mentions of one text for one entry collapse to one paint. The id is written with
        // the "N" format, 32 hex digits with no hyphens.
        return mentions
            .GroupBy(mention => (mention.EntryId, mention.Text))
            .Select(group => group.First())
            .OrderByDescending(mention => mention.Text.Length)
            .Select(mention => new BibleMentionPaint(mention.EntryId.ToString("N"), mention.EntryType, mention.Text))
            .ToList();
    }

    /// <summary>
    /// Yields title aliases first, then body alias lines, then profile aliases, and keeps the first
    /// copy of each ordinal duplicate. The title itself is not included, and no length or
    /// small-word check is applied.
    /// </summary>
    public static IReadOnlyList<string> AliasesFromSheet(string title, string bodyMarkdown, string? aliases = null)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var candidate in TitleAliases(title).Concat(BodyAliases(bodyMarkdown)).Concat(ProfileAliases(aliases)))
        {
            if (seen.Add(candidate))
            {
                result.Add(candidate);
            }
        }
        return result;
    }

    /// <summary>
    /// Unlike AliasesFromSheet, this includes the cleaned title itself, and every candidate must
    /// pass IsUsableTerm.
    /// </summary>
    private static IEnumerable<string> TermsFor(BibleMentionEntry entry)
    {
        foreach (var term in TitleTerms(entry.Title).Concat(BodyAliases(entry.BodyMarkdown)).Concat(ProfileAliases(entry.Aliases)))
        {
            if (IsUsableTerm(term))
            {
                yield return term;
            }
        }
    }

    private static IEnumerable<string> ProfileAliases(string? aliases)
    {
        foreach (var alias in BibleProfileRules.SplitAliases(aliases))
        {
            yield return alias;
        }
    }

    /// <summary>
    /// For example, "Mara Quill (The Grey)" yields "Mara Quill" and then "The Grey". "Kestrel /
    /// Kes" yields the whole "Kestrel / Kes" and then "Kes".
    /// </summary>
    private static IEnumerable<string> TitleTerms(string title)
    {
        var trimmed = title?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            yield break;
        }

        var stripped = StripAliasMarks(trimmed);
        if (stripped.Length > 0)
        {
            yield return stripped;
        }
        foreach (var alias in TitleAliases(trimmed))
        {
            yield return alias;
        }
    }

    private static IEnumerable<string> TitleAliases(string title)
    {
        var trimmed = title?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            yield break;
        }

        // Uses the last parenthesis pair. Because paren must be greater than zero, a title that
        // starts with "(" contributes no tag.
        var paren = trimmed.LastIndexOf('(');
        var close = trimmed.LastIndexOf(')');
        if (paren > 0 && close > paren)
        {
            var tag = trimmed[(paren + 1)..close].Trim();
            // A tag such as "1921" is treated as a year, not as an alias.
            if (tag.Length > 0 && !LooksLikeYear(tag))
            {
                foreach (var alias in SplitAliases(tag))
                {
                    yield return alias;
                }
            }
        }

        var slash = trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (slash.Length > 1)
        {
            // The first slash part is the title itself, so only the later parts count as aliases.
            foreach (var part in slash.Skip(1))
            {
                yield return StripAliasMarks(part);
            }
        }
    }

    /// <summary>
    /// Line endings are normalised and leading heading marks removed, so "## Aliases: Red, The
    /// Crow" yields "Red" and "The Crow".
    /// </summary>
    private static IEnumerable<string> BodyAliases(string bodyMarkdown)
    {
        if (string.IsNullOrWhiteSpace(bodyMarkdown))
        {
            yield break;
        }

        foreach (var raw in bodyMarkdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            if (line.StartsWith('#'))
            {
                line = line.TrimStart('#').Trim();
            }

            if (!TryAliasLine(line, out var rest))
            {
                continue;
            }
            foreach (var alias in SplitAliases(rest))
            {
                yield return alias;
            }
        }
    }

    private static bool TryAliasLine(string line, out string rest)
    {
        rest = "";
        var colon = line.IndexOf(':');
        var dash = line.IndexOfAny(['-', '–']);
        // Splits at whichever comes first, a colon or a hyphen or en dash. A line with no
        // separator, or one that starts with it, gives split of zero or less and is rejected.
        var split = colon >= 0 && (dash < 0 || colon < dash) ? colon : dash;
        if (split <= 0)
        {
            return false;
        }

        var label = line[..split].Trim();
        if (!IsAliasLabel(label))
        {
            return false;
        }
        rest = line[(split + 1)..].Trim();
        return rest.Length > 0;
    }

    /// <summary>
    /// Labels are compared ignoring case. Dots and spaces are removed before the "aka" test, so
    /// "A.K.A." and "a k a" both match.
    /// </summary>
    private static bool IsAliasLabel(string label)
    {
        if (label.Equals("also known as", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (label.Equals("alias", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (label.Equals("aliases", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return label.Replace(".", "", StringComparison.Ordinal).Replace(" ", "", StringComparison.Ordinal)
            .Equals("aka", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Aliases are separated by commas or semicolons, and each part is cleaned before it is
    /// returned.
    /// </summary>
    private static IEnumerable<string> SplitAliases(string text)
    {
        foreach (var raw in text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var value = StripAliasMarks(raw);
            if (value.Length > 0)
            {
                yield return value;
            }
        }
    }

    /// <summary>
    /// Strips surrounding quotes, cuts off a parenthetical that does not start the text ("Red
    /// (nickname)" becomes "Red") and trims slashes and hyphens at both ends.
    /// </summary>
    private static string StripAliasMarks(string text)
    {
        var value = text.Trim().Trim('"', '\'');
        var paren = value.IndexOf('(');
        if (paren > 0)
        {
            value = value[..paren].Trim();
        }
        return value.Trim().Trim('/', '-');
    }

    private static bool IsUsableTerm(string text) => text.Length >= MinTermLength &&
        !ExcludedTerms.Contains(text);

    /// <summary>
    /// Any four-character tag that parses as an integer counts.
    /// </summary>
    private static bool LooksLikeYear(string text) => text.Length == 4 && int.TryParse(text, out _);

    /// <summary>
    /// Only letters and digits bind words, so "Anna" does not match inside "Annabel", but it does
    /// match in "**Anna**" or "Anna_" because punctuation and underscores count as boundaries.
    /// </summary>
    private static bool IsWordBounded(string body, int start, int end)
    {
        if (start > 0 && IsWordChar(body[start - 1]))
        {
            return false;
        }
        if (end < body.Length && IsWordChar(body[end]))
        {
            return false;
        }
        return true;
    }

    private static bool IsWordChar(char value) => char.IsLetterOrDigit(value);

    /// <summary>
    /// Spans are half-open, so 0–4 and 4–8 touch but do not overlap, and both can be kept.
    /// </summary>
    private static bool Overlaps(BibleMention left, BibleMention right) => left.Start < right.End && right.Start < left.End;
}
