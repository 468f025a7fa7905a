namespace Belretor.Domain;

/// <summary>
/// Lifecycle of a <c>style_talk_actions</c> row.
/// </summary>
public static class StyleTalkActionStatuses
{
    public const string Pending = "pending";
    public const string Applied = "applied";
    public const string Failed = "failed";
}
