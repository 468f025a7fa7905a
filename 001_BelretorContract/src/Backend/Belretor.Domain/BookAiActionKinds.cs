namespace Belretor.Domain;

/// <summary>Book desk AI action kinds stored in <c>book_ai_actions.action_kind</c>.</summary>
public static class BookAiActionKinds
{
    public const string Characters = "characters";
    public const string World = "world";
    public const string Timeline = "timeline";
}
