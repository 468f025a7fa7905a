namespace Belretor.Domain;

/// <summary>Desk AI action lifecycle stored in <c>character_desk_actions.status</c>.</summary>
public static class CharacterDeskActionStatuses
{
    public const string Pending = "pending";
    public const string Applied = "applied";
    public const string Failed = "failed";
}
