using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Agents;

/// <summary>
/// Agent installation result with bilingual status + Path (null when not found).
/// </summary>
public sealed record AgentInstallation(
    string? Path,
    LocalizedText StatusMessage,
    LocalizedText DetailMessage,
    AgentAccountState Account = AgentAccountState.Unknown)
{
    public bool Found => Path != null;

    /// <summary>Status text for CLI/headless/log paths.</summary>
    public string Status => StatusMessage.ToString();

    /// <summary>Detail text for CLI/headless/log paths.</summary>
    public string Detail => DetailMessage.ToString();
}

/// <summary>
/// Bilingual result of Agent sign-in. Completed = flow completed (doesn't mean successfully logged in).
/// </summary>
public sealed record AgentSignInResult(bool Completed, LocalizedText Message);
