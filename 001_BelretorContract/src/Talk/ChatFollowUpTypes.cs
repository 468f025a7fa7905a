namespace Belretor.Domain;

/// <summary>Which panel an inline chat follow-up card opens.</summary>
public static class ChatFollowUpTypes
{
    public const string Timeline = "timeline";
    public const string Memory = "memory";

    /// <summary>Panels that can be opened without mentioning a new name.</summary>
    public static bool IsTimeline(string? value) => value == Timeline;
    public static bool IsMemory(string? value) => value == Memory;

    /// <summary>Story-world rows are opened on the entry itself, not just the tab.</summary>
    public static bool IsBibleType(string? value) => BibleEntryTypes.IsValid(value);

    public static bool IsValid(string? value) =>
        IsBibleType(value) || IsTimeline(value) || IsMemory(value);
}
