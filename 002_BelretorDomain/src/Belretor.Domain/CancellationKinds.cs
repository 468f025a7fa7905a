namespace Belretor.Domain;

/// <summary>Why a subscription stopped, or that it carried on, as recorded on
/// the cancellation ledger.</summary>
public static class CancellationKinds
{
    /// <summary>The subscription is set to cancel at period end — paid time
    /// runs on.</summary>
    public const string Scheduled = "scheduled";

    /// <summary>The subscription ended: deleted, or canceled, unpaid or
    /// incomplete_expired.</summary>
    public const string Ended = "ended";

    /// <summary>The subscription carries on: no cancellation is scheduled, or
    /// one was walked back.</summary>
    public const string Kept = "kept";

    /// <summary>
    /// Only the three exact constants pass. The comparison is case-sensitive, and null or any other
    /// string is rejected.
    /// </summary>
    public static bool IsValid(string? kind)
        => kind is Scheduled or Ended or Kept;

    /// <summary>Short, human-readable label for display.</summary>
    public static string Label(string? kind) => kind switch
    {
        Scheduled => "Cancels at period end",
        Ended => "Ended",
        Kept => "Kept the plan",
        _ => kind ?? "",
    };
}
