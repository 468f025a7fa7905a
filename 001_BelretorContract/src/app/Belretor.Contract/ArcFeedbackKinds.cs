namespace Belretor.Domain;

/// What the reader is asking for when they leave feedback.
public static class ArcFeedbackKinds
{
    public const string Note = "note";
    public const string Report = "report";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        new[] { Note, Report }, StringComparer.Ordinal);

    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    public static string Normalise(string? value) => IsValid(value) ? value! : Note;
}
