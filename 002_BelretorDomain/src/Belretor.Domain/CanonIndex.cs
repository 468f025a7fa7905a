/*
 * Resolves names mentioned in Canon text to existing cast members or Bible entries and builds the
 * display sentence for an assertion. FindEntity works against canon entities of one type, and
 * FindBible against Bible sheets, with both deferring fuzzy matching to
 * BibleNameMatch.FindCollision. TitlesEqual and BibleTypeOrCustom adapt canon types and names to
 * that Bible-side matcher.
 */
using System.Text.Json;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// Pure decisions behind the Canon index: name resolution against an existing cast and the sentence shown
/// for an assertion.
/// </summary>
public static class CanonResolve
{
    /// <summary>
    /// The canon entity this name refers to: exactly, an alias by exact match, or one of
    /// the merge candidates for the same name.
    /// </summary>
    public static CanonEntity? FindEntity(IEnumerable<CanonEntity> existing, string name, string? type, IReadOnlyList<string>? aliases = null)
    {
        // Only entities whose EntityType equals the requested type exactly are considered, so a
        // null type matches only entities with a null type.
        var candidates = existing.Where(entity => entity.EntityType == type).ToList();
        if (candidates.Count == 0) return null;
        var match = candidates.FirstOrDefault(entity => TitlesEqual(entity.Name, name) || entity.Aliases.Any(alias => TitlesEqual(alias, name)));
        if (match != null) return match;
        // Each supplied alias is tried in order, and the first alias that hits an entity name or
        // known alias wins.
        foreach (var alias in aliases ?? [])
        {
            match = candidates.FirstOrDefault(entity => TitlesEqual(entity.Name, alias) || entity.Aliases.Any(known => TitlesEqual(known, alias)));
            if (match != null) return match;
        }
        // The proposal gets Guid.Empty as its id, and every candidate is recast under the
        // proposal's entry type, so the Bible matcher compares names and aliases only; its hit is
        // mapped back to the entity by Id.
        var proposed = new BibleNamedSheet(Guid.Empty, BibleTypeOrCustom(type), name, string.Join(", ", aliases ?? []));
        var projected = candidates.Select(entity => new BibleNamedSheet(entity.Id, proposed.EntryType, entity.Name, string.Join(", ", entity.Aliases))).ToList();
        var collision = BibleNameMatch.FindCollision(projected, proposed.EntryType, name, string.Join(", ", aliases ?? []));
        return collision is null ? null : candidates.FirstOrDefault(entity => entity.Id == collision.Id);
    }

    public static BibleNamedSheet? FindBible(IEnumerable<BibleNamedSheet> bible, string? type, string name, IReadOnlyList<string>? aliases = null)
    {
        var entryType = CanonEntityTypes.BibleType(type);
        // When the canon type has no Bible counterpart, no lookup is done and the result is null.
        return entryType is null ? null : BibleNameMatch.FindCollision(bible, entryType, name, string.Join(", ", aliases ?? []));
    }

    public static string Sentence(CanonAssertion assertion)
    {
        var subject = assertion.SubjectName;
        // For example, subject "Ana", predicate "lives_in", object "Porto" and scalar "two years"
        // give "Ana lives in Porto: two years"; without the scalar the sentence is "Ana lives in
        // Porto".
        var predicate = assertion.Predicate.Replace('_', ' ');
        return !string.IsNullOrWhiteSpace(assertion.ObjectName) && !string.IsNullOrWhiteSpace(assertion.ScalarValue)
            ? $"{subject} {predicate} {assertion.ObjectName}: {assertion.ScalarValue}"
            : !string.IsNullOrWhiteSpace(assertion.ObjectName)
                ? $"{subject} {predicate} {assertion.ObjectName}"
                : !string.IsNullOrWhiteSpace(assertion.ScalarValue)
                    ? $"{subject} {predicate} {assertion.ScalarValue}"
                    : $"{subject} {predicate}";
    }

    static bool TitlesEqual(string? left, string? right) => BibleNameMatch.TitlesEqual(left, right);
    /// <summary>
    /// A type with no Bible mapping passes through as its raw string.
    /// </summary>
    static string BibleTypeOrCustom(string? type) => CanonEntityTypes.BibleType(type) ?? type!;
}
