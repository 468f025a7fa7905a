/*
 * Holds a fixed catalogue of agent command-line tools and builds the shell commands that install
 * them and sign in. Each record carries the executable name, the Windows and Unix installer
 * locations, the Unix shell that runs the piped installer, and the login arguments, and All holds
 * the four entries. InstallCommand and LoginCommand choose the PowerShell or POSIX form from a
 * DesktopPlatform, which CurrentPlatform derives from the running OS. LoginCommand quotes every
 * token with PowerShellQuote or ShellQuote.
 */
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Agents;

public sealed record AgentHarness(
    string Id,
    string Name,
    string Description,
    string Executable,
    Uri Guide,
    Uri UnixInstaller,
    Uri WindowsInstaller,
    string UnixShell,
    string[] LoginArguments)
{
    public static IReadOnlyList<AgentHarness> All { get; } =
    [
        new("codex", "Codex", "Use your OpenAI account through the Codex CLI.", "codex",
            new("https://learn.chatgpt.com/docs/codex/cli"), new("https://chatgpt.com/codex/install.sh"),
            new("https://chatgpt.com/codex/install.ps1"), "sh", ["login"]),
        new("claude", "Claude Code", "Use your Anthropic account through Claude Code.", "claude",
            new("https://code.claude.com/docs/en/setup"), new("https://claude.ai/install.sh"),
            new("https://claude.ai/install.ps1"), "bash", ["auth", "login"]),
        new("cursor", "Cursor", "Use your Cursor account through Cursor Agent.", "agent",
            new("https://cursor.com/docs/cli/installation"), new("https://cursor.com/install"),
            new("https://cursor.com/install?win32=true"), "bash", ["login"]),
        new("grok", "Grok", "Use your Grok account through Grok Build.", "grok",
            new("https://github.com/xai-org/grok-build/blob/main/crates/codegen/xai-grok-pager/docs/user-guide/01-getting-started.md"),
            new("https://x.ai/cli/install.sh"), new("https://x.ai/cli/install.ps1"), "bash", ["login"]),
    ];

    public override string ToString() => Name;

    /// <summary>
    /// The entry whose Id is cursor yields two candidate names, cursor-agent first; every other
    /// entry yields only its Executable.
    /// </summary>
    public IReadOnlyList<string> ExecutableNames => Id is "cursor"
        ? ["cursor-agent", "agent"]
        : [Executable];

    /// <summary>Whether this harness can rewrite prose: Claude stays off the
    /// writing agents' tab.</summary>
    public bool SupportsWriting => Id is "codex" or "cursor" or "grok";

    /// <summary>Arguments for a headless sign-in status probe.</summary>
    public string[] StatusArguments => Id switch
    {
        "codex" => ["login", "status"],
        "claude" => ["auth", "status"],
        "cursor" => ["status", "--format", "json"],
        _ => [],
    };

    /// <summary>
    /// Windows is tested first and macOS second, and any other OS, such as FreeBSD, falls through
    /// to Linux.
    /// </summary>
    public static DesktopPlatform CurrentPlatform =>
        OperatingSystem.IsWindows() ? DesktopPlatform.Windows :
        OperatingSystem.IsMacOS() ? DesktopPlatform.Mac : DesktopPlatform.Linux;

    /// <summary>
    /// On Windows the result is irm '&lt;WindowsInstaller&gt;' | iex, and elsewhere it is curl
    /// -fsSL '&lt;UnixInstaller&gt;' | sh or | bash, depending on UnixShell.
    /// </summary>
    public string InstallCommand(DesktopPlatform platform) => platform == DesktopPlatform.Windows
        ? $"irm '{WindowsInstaller}' | iex"
        : $"curl -fsSL '{UnixInstaller}' | {UnixShell}";

    public string LoginCommand(string executablePath, DesktopPlatform platform)
    {
        // A bare name such as codex or a relative path throws before any command text is built.
        if (!Path.IsPathFullyQualified(executablePath))
            throw new ArgumentException(L10n.T("Choose an absolute executable path."));
        // PowerShell needs the & call operator to run a quoted path; without it the path is only a
        // string, so for instance & 'C:\t\codex.exe' 'login'.
        return platform == DesktopPlatform.Windows
            ? "& " + string.Join(" ", new[] { executablePath }.Concat(LoginArguments).Select(PowerShellQuote))
            : string.Join(" ", new[] { executablePath }.Concat(LoginArguments).Select(ShellQuote));
    }

    /// <summary>
    /// Each embedded quote closes the single-quoted span, emits a double-quoted quote, and reopens
    /// it, so it's becomes 'it'"'"'s'.
    /// </summary>
    public static string ShellQuote(string value) => "'" + value.Replace("'", "'\"'\"'") + "'";
    /// <summary>
    /// Inside a PowerShell single-quoted string a quote is doubled, so it's becomes 'it''s'.
    /// </summary>
    public static string PowerShellQuote(string value) => "'" + value.Replace("'", "''") + "'";
}

public sealed record AgentModel(string Id, string Name);
