/*
 * Detects when bible entries of the same entry type name the same thing, and picks the fullest
 * title when entries are merged. Comparisons use a primary title and its name tokens. The primary
 * title is the text before a trailing parenthetical and before the first slash. Its tokens drop
 * short words, excluded terms and honorifics. MatchKind ranks a pair as exact, alias or name_part.
 * FindCollision checks a proposed entry against existing ones, and DuplicateGroups joins matching
 * pairs with a union-find, withholding name-part links when the shorter name fits several longer
 * titles. SharedNameHints then reports tokens shared by entries that are still ungrouped.
 */
namespace Belretor.Domain;

/// <summary>Duplicate detection and fuller-title merge for bible entries (alias Name/AKA surfaces).</summary>
public static class BibleNameMatch
{
    public static BibleNamedSheet From(Belretor.Domain.Entities.BibleEntry entry) =>
        new(entry.Id, entry.EntryType, entry.Title, entry.Aliases);

    public static BibleNamedSheet From(TalkBibleEntry entry) =>
        new(entry.Id, entry.EntryType, entry.Title, entry.Aliases);

    /// <summary>
    /// Compared case-insensitively; a token found here never counts as a name part, so an honorific
    /// such as "Dr" contributes nothing when titles are compared by tokens.
    /// </summary>
    public static readonly IReadOnlySet<string> Honorifics = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "mr", "mrs", "ms", "miss", "dr", "sir", "lady", "lord", "dame", "prof", "professor",
        "captain", "sgt", "sergeant", "rev", "father", "sister", "brother", "madam", "madame",
    };

    /// <summary>Surfaces to index: title plus alias string.</summary>
    public static IReadOnlyList<string> Names(BibleNamedSheet sheet)
    {
        // Aliases are deduplicated case-insensitively, keeping the first spelling seen.
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var alias in BibleMentionRules.AliasesFromSheet(sheet.Title, null, sheet.Aliases))
        {
            if (seen.Add(alias))
                names.Add(alias);
        }

        // The primary title goes to the front only if no alias already matched it; otherwise it
        // stays where the alias list put it. For example, a title of "Anna (baker)" contributes
        // "Anna".
        var primary = PrimaryTitle(sheet.Title);
        if (!string.IsNullOrWhiteSpace(primary) && seen.Add(primary))
            names.Insert(0, primary);

        return names;
    }

    public static IReadOnlyList<string> Tokens(string title)
    {
        // The primary title is split into runs of letters, digits and apostrophes, filtered to
        // name tokens and deduplicated case-insensitively in first-seen order.
        var primary = PrimaryTitle(title);
        if (string.IsNullOrWhiteSpace(primary))
            return Array.Empty<string>();

        return SplitTokens(primary)
            .Where(IsNameToken)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static bool TitlesEqual(string? left, string? right)
    {
        // A blank title on either side never counts as equal, so two untitled entries are not an
        // exact match.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;
        // "Anna (baker)" equals "anna / Ann" because both reduce to "Anna" when compared
        // case-insensitively.
        return string.Equals(PrimaryTitle(left), PrimaryTitle(right), StringComparison.OrdinalIgnoreCase);
    }

    public static string? MatchKind(BibleNamedSheet left, BibleNamedSheet right)
    {
        // The same non-empty Id means the same entry, so there is nothing to report; proposed
        // entries carry Guid.Empty and skip this check.
        if (left.Id != Guid.Empty && left.Id == right.Id)
            return null;
        // Entry types must match ordinally (case-sensitive), unlike names, which are compared
        // case-insensitively.
        if (!string.Equals(left.EntryType, right.EntryType, StringComparison.Ordinal))
            return null;

        // Checks run from strongest to weakest, and the first hit decides the kind.
        if (TitlesEqual(left.Title, right.Title))
            return "exact";

        var leftNames = Names(left);
        var rightNames = Names(right);
        if (SharesName(leftNames, rightNames))
            return "alias";

        var leftTokens = Tokens(left.Title);
        var rightTokens = Tokens(right.Title);
        // For example, "Lee" against "Ann Lee" gives [Lee] inside [Ann, Lee], so the match is a
        // name_part.
        if (IsProperSubset(leftTokens, rightTokens) || IsProperSubset(rightTokens, leftTokens))
            return "name_part";

        return null;
    }

    public static BibleNamedSheet? FindCollision(
        IEnumerable<BibleNamedSheet> existing,
        string entryType,
        string title,
        string? aliases = null)
    {
        // Guid.Empty keeps MatchKind from treating the proposed entry as one of the existing ones.
        var proposed = new BibleNamedSheet(Guid.Empty, entryType, title, aliases ?? "");
        var peers = existing.Where(sheet => sheet.EntryType == entryType).ToList();
        if (peers.Count == 0)
            return null;

        // Any exact title match wins at once, even when several peers share the title.
        var exact = peers.FirstOrDefault(sheet => TitlesEqual(sheet.Title, title));
        if (exact is not null)
            return exact;

        var aliasHits = peers.Where(sheet => MatchKind(sheet, proposed) == "alias").ToList();
        if (aliasHits.Count == 1)
            return aliasHits[0];
        // Two or more alias hits are ambiguous, so the method returns null without falling through
        // to name-part matching.
        if (aliasHits.Count > 1)
            return null;

        var partHits = peers.Where(sheet => MatchKind(sheet, proposed) == "name_part").ToList();
        // A name-part match is returned only when it is unique.
        return partHits.Count == 1 ? partHits[0] : null;
    }

    public static IReadOnlyList<BibleDuplicateGroup> DuplicateGroups(IEnumerable<BibleNamedSheet> sheets)
    {
        var pool = sheets.ToList();
        // Union-find parent map, starting with each Id as its own root; an Id that appears twice
        // makes ToDictionary throw.
        var parent = pool.ToDictionary(sheet => sheet.Id, sheet => sheet.Id);

        Guid Find(Guid id)
        {
            while (parent[id] != id)
            {
                // Path halving: each visited node is repointed to its grandparent, which shortens
                // chains for later lookups.
                parent[id] = parent[parent[id]];
                id = parent[id];
            }

            return id;
        }

        void Union(Guid left, Guid right)
        {
            left = Find(left);
            right = Find(right);
            // The root of the right set is attached under the root of the left set.
            if (left != right)
                parent[right] = left;
        }

        // Each pair is tested once. Because ShouldGroup scans the whole pool for every pair, the
        // cost grows with the cube of the pool size.
        for (var i = 0; i < pool.Count; i++)
        {
            for (var j = i + 1; j < pool.Count; j++)
            {
                if (ShouldGroup(pool[i], pool[j], pool))
                    Union(pool[i].Id, pool[j].Id);
            }
        }

        // Sheets are grouped by their final root and singletons are dropped; groups follow first
        // appearance in the pool.
        return pool
            .GroupBy(sheet => Find(sheet.Id))
            .Select(group => group.Select(sheet => sheet.Id).ToList())
            .Where(ids => ids.Count > 1)
            .Select(ids => new BibleDuplicateGroup(ids))
            .ToList();
    }

    public static IReadOnlyList<BibleSharedNameHint> SharedNameHints(
        IEnumerable<BibleNamedSheet> sheets,
        IEnumerable<BibleDuplicateGroup>? grouped = null)
    {
        var pool = sheets.ToList();
        // Ids already placed in a duplicate group; they do not count towards a hint.
        var groupedIds = new HashSet<Guid>();
        foreach (var group in grouped ?? Array.Empty<BibleDuplicateGroup>())
        {
            foreach (var id in group.EntryIds)
                groupedIds.Add(id);
        }

        var byToken = new Dictionary<string, List<Guid>>(StringComparer.OrdinalIgnoreCase);
        foreach (var sheet in pool)
        {
            foreach (var token in Tokens(sheet.Title))
            {
                if (!byToken.TryGetValue(token, out var ids))
                {
                    ids = new List<Guid>();
                    byToken[token] = ids;
                }

                // Guards against the same Id appearing more than once in the pool.
                if (!ids.Contains(sheet.Id))
                    ids.Add(sheet.Id);
            }
        }

        // A hint needs at least two ungrouped entries but still lists every Id sharing the token.
        // For example, ungrouped "Ann Lee" and "Tom Lee" produce a hint "Lee" with both Ids.
        return byToken
            .Where(pair => pair.Value.Count > 1)
            .Where(pair => pair.Value.Count(id => !groupedIds.Contains(id)) > 1)
            .Select(pair => new BibleSharedNameHint(pair.Key, pair.Value))
            .OrderBy(hint => hint.Token, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static string PreferFullerTitle(string? keeperTitle, IEnumerable<string?> sourceTitles)
    {
        // The keeper goes first and may be null; blank source titles are dropped.
        var candidates = new List<string?> { keeperTitle };
        candidates.AddRange(sourceTitles.Where(title => !string.IsNullOrWhiteSpace(title)));

        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            if (candidate is null)
                continue;

            var candidateTokens = Tokens(candidate);
            if (candidateTokens.Count == 0)
                continue;

            var subsumesAll = true;
            for (var j = 0; j < candidates.Count; j++)
            {
                if (i == j)
                    continue;
                // A null or blank candidate reduces to no tokens through PrimaryTitle and is
                // ignored.
                var otherTokens = Tokens(candidates[j]!);
                if (otherTokens.Count == 0)
                    continue;
                // The candidate must contain every other titled candidate's tokens, or have an
                // equal primary title.
                if (!IsSubset(otherTokens, candidateTokens) && !TitlesEqual(candidate, candidates[j]))
                {
                    subsumesAll = false;
                    break;
                }
            }

            // Only a candidate with more tokens than the keeper replaces it, so the keeper itself
            // never returns from here. For example, keeper "Lee" with source "Ann Lee" gives "Ann
            // Lee"; adding a source "Bo Lee" means no candidate covers the others, so "Lee" is
            // kept.
            if (subsumesAll && candidateTokens.Count > Tokens(keeperTitle!).Count)
                return TitleRules.Normalise(candidate);
        }

        return TitleRules.Normalise(keeperTitle);
    }

    /// <summary>
    /// Exact and alias matches always group; a name_part match groups only when the shorter title
    /// fits no other longer title.
    /// </summary>
    static bool ShouldGroup(BibleNamedSheet left, BibleNamedSheet right, IReadOnlyList<BibleNamedSheet> pool)
    {
        var kind = MatchKind(left, right);
        if (kind is null)
            return false;
        if (kind == "exact" || kind == "alias")
            return true;

        // On equal token counts the left sheet is treated as the shorter.
        var shorter = Tokens(left.Title).Count <= Tokens(right.Title).Count ? left : right;
        var longer = ReferenceEquals(shorter, left) ? right : left;
        var shortTokens = Tokens(shorter.Title);
        if (shortTokens.Count == 0)
            return false;

        // Counts other same-type sheets that also extend the shorter title but differ from the
        // longer one. With "Lee", "Ann Lee" and "Tom Lee", the pair Lee/Ann Lee sees "Tom Lee", so
        // it is not grouped.
        var ambiguous = pool.Count(sheet =>
            sheet.Id != left.Id
            && sheet.Id != right.Id
            && sheet.EntryType == left.EntryType
            && MatchKind(shorter, sheet) == "name_part"
            && Tokens(sheet.Title).Count > shortTokens.Count
            && !TitlesEqual(sheet.Title, longer.Title));

        return ambiguous == 0;
    }

    static bool SharesName(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        foreach (var leftName in left)
        foreach (var rightName in right)
        {
            if (string.Equals(leftName, rightName, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The inner set must be non-empty and strictly smaller than the outer set.
    /// </summary>
    static bool IsProperSubset(IReadOnlyList<string> inner, IReadOnlyList<string> outer) =>
        inner.Count > 0 && inner.Count < outer.Count && IsSubset(inner, outer);

    static bool IsSubset(IReadOnlyList<string> inner, IReadOnlyList<string> outer)
    {
        foreach (var token in inner)
        {
            if (!outer.Any(candidate => candidate.Equals(token, StringComparison.OrdinalIgnoreCase)))
                return false;
        }

        // An empty inner list is never a subset.
        return inner.Count > 0;
    }

    static string PrimaryTitle(string? title)
    {
        var trimmed = title?.Trim() ?? "";
        if (trimmed.Length == 0)
            return "";

        // The parenthetical is cut only when "(" is not the first character and a ")" follows the
        // last "(": "Anna (baker)" gives "Anna", while "(Anna)" stays unchanged.
        var paren = trimmed.LastIndexOf('(');
        var close = trimmed.LastIndexOf(')');
        if (paren > 0 && close > paren)
            trimmed = trimmed[..paren].Trim();

        // "Anna / Ann" becomes "Anna"; a slash at index 0 is left alone.
        var slash = trimmed.IndexOf('/');
        if (slash > 0)
            trimmed = trimmed[..slash].Trim();

        return trimmed;
    }

    static IEnumerable<string> SplitTokens(string title)
    {
        var current = new System.Text.StringBuilder();
        foreach (var c in title)
        {
            // Apostrophes stay inside tokens, so "O'Brien" is one token, while "Mary-Jane" splits
            // into two.
            if (char.IsLetterOrDigit(c) || c == '\'')
            {
                current.Append(c);
                continue;
            }

            if (current.Length > 0)
            {
                yield return current.ToString();
                current.Clear();
            }
        }

        if (current.Length > 0)
            yield return current.ToString();
    }

    static bool IsNameToken(string token)
    {
        // Single-character tokens such as initials are ignored.
        if (token.Length < 2)
            return false;
        if (BibleMentionRules.ExcludedTerms.Contains(token))
            return false;
        if (Honorifics.Contains(token))
            return false;
        return true;
    }
}
