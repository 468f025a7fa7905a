/*
 * Cleans, orders and groups card tags for the label picker, and filters them by a search string.
 * Group builds on Distinct, so grouped tags are already de-duplicated and sorted by title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belretor.Domain.Contracts;

namespace Belretor.Domain;

/// <summary>Grouping and filtering helpers for the Ideas board label picker.</summary>
public static class IdeaLabelCatalog
{
    /// <summary>
    /// Drops tags of unknown kind or with a Guid.Empty id, keeps the first tag of each (Kind, Id)
    /// pair, then sorts by kind rank and case-insensitive title.
    /// </summary>
    public static IReadOnlyList<IdeaCardTagDto> Distinct(IEnumerable<IdeaCardTagDto> tags)
        => tags
            .Where(tag => IdeaTagKinds.IsValid(tag.Kind) && tag.Id != Guid.Empty)
            .GroupBy(tag => (tag.Kind, tag.Id))
            .Select(group => group.First())
            .OrderBy(tag => IdeaTagKinds.Order(tag.Kind))
            .ThenBy(tag => tag.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static IReadOnlyList<(string Kind, IReadOnlyList<IdeaCardTagDto> Tags)> Group(IEnumerable<IdeaCardTagDto> tags)
        => Distinct(tags)
            .GroupBy(tag => tag.Kind)
            .OrderBy(group => IdeaTagKinds.Order(group.Key))
            .Select(group => (group.Key, (IReadOnlyList<IdeaCardTagDto>)group.ToList()))
            .ToList();

    public static bool MatchesLookup(IdeaCardTagDto tag, string? query)
    {
        // A blank query matches every tag. Otherwise the text may hit the title or the group
        // heading, so "char" matches all character tags through "Characters".
        if (string.IsNullOrWhiteSpace(query)) return true;
        var needle = query.Trim();
        return tag.Title.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || IdeaTagKinds.Group(tag.Kind).Contains(needle, StringComparison.OrdinalIgnoreCase);
    }
}
