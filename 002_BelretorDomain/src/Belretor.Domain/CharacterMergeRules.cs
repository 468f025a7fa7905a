using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// Validation and sheet assembly for model-drafted character merges. The model proposes name
/// groups; these rules decide whether a draft is safe to apply and build the merged sheet.
/// </summary>
public static class CharacterMergeRules
{
    public const int MaxSources = 8;

    // Two combined bodies can exceed what a single sheet holds, so the merged body is capped
    // here. VoiceNotes, Personality and the other sections are kept whole.
    public const int BodyMaxChars = 20000;

    /// <summary>
    /// Null when a merge may proceed, otherwise the one plain reason it may not.
    /// </summary>
    public static string? Validate(Guid keeperId, IReadOnlyList<Guid>? sourceIds)
    {
        if (keeperId == Guid.Empty) return "Pick the character to keep.";
        if (sourceIds is null || sourceIds.Count == 0) return "Pick at least one character to fold in.";
        if (sourceIds.Count > MaxSources) return $"Fold at most {MaxSources} characters at a time.";
        if (sourceIds.Any(id => id == Guid.Empty)) return "That character is missing.";
        if (sourceIds.Contains(keeperId)) return "The character you keep cannot also be folded in.";
        if (sourceIds.Distinct().Count() != sourceIds.Count) return "That list has the same character twice.";
        return null;
    }

    /// <summary>
    /// Folds the detail of every source sheet into the kept one. Single-value fields keep the
    /// keeper's text whenever it has any, otherwise the first source's; the fuller title among
    /// keeper and sources stands as the kept title (BibleNameMatch.PreferFullerTitle), every other
    /// name joining the aliases; notes that differ are kept as their own stanzas under the name
    /// they came from, and a character image the keeper lacks is taken from whichever sheet has
    /// one. Sort order, storage key and timestamps stay the keeper's own.
    /// </summary>
    public static BibleEntry MergeSheet(BibleEntry keeper, IReadOnlyList<BibleEntry> sources)
    {
        ArgumentNullException.ThrowIfNull(keeper);
        ArgumentNullException.ThrowIfNull(sources);

        var title = BibleNameMatch.PreferFullerTitle(keeper.Title, sources.Select(source => source.Title));
        var aliases = MergeAliases(title, keeper, sources);
        var role = FirstNonEmpty(keeper.Role, sources.Select(source => source.Role));
        var voiceNotes = MergeSection(keeper.VoiceNotes, sources.Select(source => (source.Title, source.VoiceNotes)));
        var body = MergeSection(keeper.BodyMarkdown, sources.Select(source => (source.Title, source.BodyMarkdown)));
        if (body.Length > BodyMaxChars) body = body[..BodyMaxChars].TrimEnd();
        var profile = new CharacterProfile(
            FirstNonEmpty(keeper.Gender, sources.Select(source => source.Gender)),
            FirstNonEmpty(keeper.Age, sources.Select(source => source.Age)),
            FirstNonEmpty(keeper.Origin, sources.Select(source => source.Origin)),
            FirstNonEmpty(keeper.Lives, sources.Select(source => source.Lives)),
            MergeSection(keeper.Appearance, sources.Select(source => (source.Title, source.Appearance))),
            MergeSection(keeper.Background, sources.Select(source => (source.Title, source.Background))),
            MergeSection(keeper.Personality, sources.Select(source => (source.Title, source.Personality))),
            MergeSection(keeper.Skills, sources.Select(source => (source.Title, source.Skills))),
            MergeSection(keeper.Flaws, sources.Select(source => (source.Title, source.Flaws))));

        var merged = new BibleEntry
        {
            Id = keeper.Id,
            SeriesId = keeper.SeriesId,
            EntryType = "character",
            Title = title,
            BodyMarkdown = body,
            VoiceNotes = voiceNotes,
            Role = role,
            Aliases = aliases,
            Gender = profile.Gender,
            Age = profile.Age,
            Origin = profile.Origin,
            Lives = profile.Lives,
            Appearance = profile.Appearance,
            Background = profile.Background,
            Personality = profile.Personality,
            Skills = profile.Skills,
            Flaws = profile.Flaws,
            ImageStorageKey = !string.IsNullOrWhiteSpace(keeper.ImageStorageKey)
                ? keeper.ImageStorageKey
                : sources.Select(source => source.ImageStorageKey).FirstOrDefault(key => !string.IsNullOrWhiteSpace(key)),
            ImageContentType = string.IsNullOrWhiteSpace(keeper.ImageStorageKey)
                ? sources.FirstOrDefault(source => !string.IsNullOrWhiteSpace(source.ImageStorageKey))?.ImageContentType
                    ?? keeper.ImageContentType
                : keeper.ImageContentType,
            SortOrder = keeper.SortOrder,
            CreatedAt = keeper.CreatedAt,
            UpdatedAt = keeper.UpdatedAt
        };
        merged.StorageKey = keeper.StorageKey;
        return merged;
    }

    /// <summary>
    /// Every distinct alias-or-name across keeper and sources, first spelling wins and the kept
    /// title excluded (an alias is what else the character answers to), capped at 400 chars.
    /// </summary>
    public static string MergeAliases(string keptTitle, BibleEntry keeper, IReadOnlyList<BibleEntry> sources)
    {
        var pieces = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? value)
        {
            foreach (var piece in BibleProfileRules.SplitAliases(value)
                         .Concat(BibleMentionRules.AliasesFromSheet(value, null, null)))
                if (!string.Equals(piece, keptTitle, StringComparison.OrdinalIgnoreCase) && seen.Add(piece))
                    pieces.Add(piece);
        }

        Add(keeper.Aliases);
        Add(keeper.Title);
        foreach (var source in sources) { Add(source.Aliases); Add(source.Title); }

        var joined = string.Join(", ", pieces);
        return joined.Length <= 400 ? joined : joined[..400].TrimEnd(' ', ',');
    }

    private static string FirstNonEmpty(string? keeper, IEnumerable<string?> sources)
    {
        if (!string.IsNullOrWhiteSpace(keeper)) return keeper.Trim();
        foreach (var value in sources) if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        return "";
    }

    /// <summary>
    /// The keeper's notes first in full, then each source's notes that are neither empty nor
    /// already contained in what has gone before, under a leader naming where they came from.
    /// </summary>
    private static string MergeSection(string? keeper, IEnumerable<(string Title, string? Notes)> sources)
    {
        var body = keeper?.Trim() ?? "";
        foreach (var (title, notes) in sources)
        {
            var text = notes?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(text)) continue;
            if (string.IsNullOrWhiteSpace(body)) { body = text; continue; }
            if (body.Contains(text, StringComparison.Ordinal)) continue;
            body = body.TrimEnd() + "\n\n---\n\nFrom " + TitleRules.Normalise(title) + ":\n\n" + text;
        }

        return body;
    }
}
