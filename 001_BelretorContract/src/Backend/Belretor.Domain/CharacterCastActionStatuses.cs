namespace Belretor.Domain;

/// <summary>Cast AI action lifecycle stored in <c>character_cast_actions.status</c>.</summary>
public static class CharacterCastActionStatuses
{
    public const string Pending = "pending";
    public const string Applied = "applied";
    public const string Failed = "failed";
}
