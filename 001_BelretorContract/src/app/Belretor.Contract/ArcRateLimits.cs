namespace Belretor.Domain;

/// Window and caps for public capability abuse.
public static class ArcRateLimits
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

    /// Opens per reader token per minute.
    public const int OpensPerMinute = 60;

    /// Feedback submits per reader token per minute.
    public const int FeedbackPerMinute = 20;

    /// Bucket for invalid token probes (no reader to key on).
    public const string InvalidProbeKey = "invalid";
}
