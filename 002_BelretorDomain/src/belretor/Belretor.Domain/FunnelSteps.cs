namespace Belretor.Domain;

/// <summary>
/// The kinds of step the conversion funnel recognises.
///
/// <para>New kinds are added as constants rather than through an enum.</para>
/// </summary>
public static class FunnelSteps
{
    public const string SignedUp           = "signed_up";
    public const string Activated          = "activated";
    public const string OnboardingCompleted = "onboarding_completed";
    public const string FirstBook          = "first_book";
    public const string FirstChapter       = "first_chapter";
    public const string FirstReview        = "first_review";
    public const string FirstPulse         = "first_pulse";

    /// <summary>Every recognised kind, in the order the funnel reads.</summary>
    public static IReadOnlyList<string> All { get; } = new[]
    {
        SignedUp, Activated, OnboardingCompleted, FirstBook, FirstChapter, FirstReview, FirstPulse,
    };

    /// <summary>The label a person sees for a kind. Anything unrecognised shows its raw name rather than nothing.</summary>
    public static string Label(string kind) => kind switch
    {
        SignedUp            => "Signed up",
        Activated           => "Confirmed email",
        OnboardingCompleted => "Finished onboarding",
        FirstBook           => "First book",
        FirstChapter        => "First chapter",
        FirstReview         => "First review",
        FirstPulse          => "First Pulse",
        _                   => kind ?? "",
    };

    public static bool IsValid(string kind) => All.Contains(kind, StringComparer.Ordinal);
}
