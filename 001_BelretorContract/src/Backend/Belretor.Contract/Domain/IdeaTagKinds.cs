/*
 * Names the entity kinds a card tag may carry, with a display heading and a sort rank for each.
 */
using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>Entity kinds a card can be labelled with.</summary>
public static class IdeaTagKinds
{
    public const string Book = "book";
    public const string Character = "character";
    public const string Place = "place";
    public const string Lore = "lore";
    public const string Plot = "plot";
    public const string Event = "event";

    /// <summary>
    /// Listed in the same order as the ranks from Order, not in declaration order.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Book, Character, Place, Event, Plot, Lore };

    public static bool IsValid(string? value)
        => value is Book or Character or Place or Lore or Plot or Event;

    /// <summary>
    /// Book and Event are the two valid kinds left out.
    /// </summary>
    public static bool IsBible(string? value)
        => value is Character or Place or Lore or Plot;

    /// <summary>
    /// Unknown kinds fall under the "Labels" heading.
    /// </summary>
    public static string Group(string kind) => kind switch
    {
        Book => "Books",
        Character => "Characters",
        Place => "Places",
        Lore => "Lore",
        Plot => "Plot",
        Event => "Events",
        var _ => "Labels",
    };

    /// <summary>
    /// Unknown kinds rank 9, after all six known ones.
    /// </summary>
    public static int Order(string kind) => kind switch
    {
        Book => 0,
        Character => 1,
        Place => 2,
        Event => 3,
        Plot => 4,
        Lore => 5,
        var _ => 9,
    };
}
