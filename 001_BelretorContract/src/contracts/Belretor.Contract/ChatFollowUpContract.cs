namespace Belretor.Domain;

/// <summary>
/// Kinds of follow-up the talk panel can offer after a reply: create a new
/// record, or update an existing one.
/// </summary>
public static class ChatFollowUpKinds
{
    public const string Create = "create";
    public const string Update = "update";
}
