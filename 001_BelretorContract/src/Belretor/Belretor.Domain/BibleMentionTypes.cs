namespace Belretor.Domain;

/// <summary>
/// The Bible entry kinds the writing surface links as inline mentions.
/// Plot beats are not among them.
/// </summary>
public static class BibleMentionTypes
{
    public static readonly IReadOnlySet<string> Visible =
        new HashSet<string>(StringComparer.Ordinal)
        {
            BibleEntryTypes.Character,
            BibleEntryTypes.Place,
            BibleEntryTypes.Lore,
        };

    public static bool IsVisible(string? entryType) =>
        !string.IsNullOrWhiteSpace(entryType) && Visible.Contains(entryType);
}
