namespace Belretor.Domain;

/// <summary>
/// Why someone is leaving, often one click before everything is gone. Stored as a closed set (KEEP IN SYNC with the shared app).
/// Order matches the front end so the modal and the admin group agree.
/// </summary>
public static class OffboardingReasons
{
    public const string TooExpensive = "too_expensive";
    public const string NotWriting = "not_writing";
    public const string MissingFeature = "missing_feature";
    public const string OtherTool = "other_tool";
    public const string TooComplicated = "too_complicated";
    public const string JustLooking = "just_looking";
    public const string Other = "other";
    public const int NoteMaxLength = 500;

    /// <summary>Plain heading for a choice.</summary>
    public static string Label(string reason) => reason switch
    {
        TooExpensive => "Too expensive",
        NotWriting => "Not writing right now",
        MissingFeature => "Missing a feature I need",
        OtherTool => "Found another tool",
        TooComplicated => "Too complicated",
        JustLooking => "Just looking around",
        Other => "Other",
        _ => reason ?? "",
    };

    public static bool IsValid(string reason) => All.Contains(reason, StringComparer.Ordinal);

    /// <summary>Trimmed, lower-case reason from the wire, but only if it is one of our values.</summary>
    public static string? NormaliseReason(string? reason)
    {
        string s = (reason ?? "").Trim().ToLowerInvariant();
        return IsValid(s) ? s : null;
    }

    /// <summary>Trimmed note; null when blank, cut to the first <see cref="NoteMaxLength"/> characters.</summary>
    public static string? NormaliseNote(string? note)
    {
        string s = (note ?? "").Trim();
        if (s.Length == 0)
        {
            return null;
        }

        return s.Length <= NoteMaxLength ? s : s[..NoteMaxLength];
    }

    public static IReadOnlyList<string> All { get; } =
        [TooExpensive, NotWriting, MissingFeature, OtherTool, TooComplicated, JustLooking, Other];
}
