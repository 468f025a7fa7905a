namespace Belretor.Domain;

/// <summary>
/// Who said a message in an AI Talk thread.
///
/// Plain strings rather than an enum: they travel as JSON, and a string reads better in dumps and
/// logs than a bare integer.
/// </summary>
public static class TalkRoles
{
    public const string User = "user";
    public const string Assistant = "assistant";

    public static bool IsValid(string value) => value is User or Assistant;
}
