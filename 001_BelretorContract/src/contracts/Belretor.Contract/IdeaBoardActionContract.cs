namespace Belretor.Domain;

/// <summary>
/// Lifecycle of an <c>idea_board_actions</c> row as stored by the API.
/// </summary>
public static class IdeaBoardActionStatuses
{
    public const string Pending = "pending";
    public const string Applied = "applied";
    public const string Failed = "failed";
}
