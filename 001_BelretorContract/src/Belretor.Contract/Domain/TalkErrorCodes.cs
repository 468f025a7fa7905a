namespace Belretor.Domain;

/// <summary>
/// Machine-stable reasons an AI Talk send failed.
///
/// These ride on the response alongside the human-readable message, so callers can branch on them
/// rather than parsing English.
///
/// The constants are plain strings rather than an enum: they travel as JSON, and a string reads
/// better in dumps and logs than a bare integer.
/// </summary>
public static class TalkErrorCodes
{
    /// <summary>No Grok key is saved, so AI Talk cannot run at all.</summary>
    public const string GrokNotConfigured = "grok_not_configured";

    /// <summary>The Grok key was rejected - no credit left, or the key is wrong.</summary>
    public const string CreditsExhausted = "credits_exhausted";

    /// <summary>Whether a code is one of <see cref="GrokNotConfigured"/> / <see cref="CreditsExhausted"/>.</summary>
    public static bool BlocksAi(string code) =>
        code == GrokNotConfigured || code == CreditsExhausted;
}
