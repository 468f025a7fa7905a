/*
 * Locates an agent command-line tool, probes whether it is signed in, and opens visible terminals
 * for the steps that need the author. DetectAsync resolves the executable from a configured path
 * or a PATH search and reads the tool's status output. SignInAsync runs the login arguments, then
 * calls DetectAsync again to word its result. The quiet runs go through AgentProcess.RunAsync with
 * fixed timeouts.
 */
using System.ComponentModel;
using System.Diagnostics;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Agents;

/// <summary>Finds an installed agent tool, asks it whether it is signed in, and starts its install or sign-in.</summary>
public sealed class AgentSetupService : IAgentSetupService
{
    public async Task<AgentInstallation> DetectAsync(AgentHarness harness, string configuredPath, CancellationToken cancellationToken)
    {
        // An empty configured path means searching. A configured path is used only if it is fully
        // qualified and exists; the search never replaces it.
        var path = string.IsNullOrEmpty(configuredPath) ? Find(harness)
            : Path.IsPathFullyQualified(configuredPath) && File.Exists(configuredPath) ? configuredPath : null;
        if (path is null)
            return new(null, string.IsNullOrEmpty(configuredPath) ? "Not installed" : "Tool file not found",
                L10n.M("Install {0} or choose its tool file, then check again.", harness.Name));
        // Without a status command, the tool counts as installed with no account state.
        if (harness.StatusArguments.Length == 0)
            return new(path, "Installed", L10n.M("{0} is installed. Sign in to it if a request asks you to.", harness.Name));
        AgentProcess.Result probe;
        try
        {
            probe = await AgentProcess.RunAsync(path, harness.StatusArguments, null, null, null, TimeSpan.FromSeconds(15), cancellationToken);
        }
        catch (Exception exception) when (exception is TimeoutException or Win32Exception)
        {
            // A probe that times out or cannot start (Win32Exception) leaves the sign-in state
            // unknown rather than signed out.
            return new(path, "Installed", L10n.M("{0} did not report its sign-in. Check again.", harness.Name));
        }
        // Output and error are joined, lowercased and stripped of whitespace. So Not logged in
        // becomes notloggedin, and a JSON field written "loggedIn": false becomes
        // "loggedin":false.
        var text = string.Concat((probe.Output + probe.Error).ToLowerInvariant().Where(c => !char.IsWhiteSpace(c)));
        // Signed in needs a zero exit and none of the signed-out markers; anything else reports
        // signed out.
        return probe.ExitCode == 0 && !text.Contains("notloggedin") && !text.Contains("notauthenticated")
            && !text.Contains("\"loggedin\":false") && !text.Contains("\"isauthenticated\":false") && !text.Contains("loggedout")
            ? new(path, "Signed in", L10n.M("{0} is ready.", harness.Name), AgentAccountState.SignedIn)
            : new(path, "Signed out", L10n.M("Sign in to {0} to use it from Belretor.", harness.Name), AgentAccountState.SignedOut);
    }

    public async Task<AgentSignInResult> SignInAsync(AgentHarness harness, string executablePath, CancellationToken cancellationToken)
    {
        AgentProcess.Result result;
        try
        {
            result = await AgentProcess.RunAsync(executablePath, harness.LoginArguments, null, null, null,
                TimeSpan.FromMinutes(10), cancellationToken);
        }
        catch (TimeoutException)
        {
            return new(false, L10n.M("{0} sign-in did not finish in time. Try Open sign-in window.", harness.Name));
        }
        if (result.ExitCode != 0)
            return new(false, L10n.M("{0} sign-in did not finish. Try Open sign-in window.", harness.Name));
        // After a clean login exit, the status is probed again. The result still counts as
        // success; only the message changes when the tool still reports signed out.
        var state = await DetectAsync(harness, executablePath, cancellationToken);
        return new(true, state.Account == AgentAccountState.SignedOut
            ? L10n.M("{0} still reports that you are signed out. Try Open sign-in window.", harness.Name)
            : L10n.M("Signed in to {0}.", harness.Name));
    }

    public void OpenInstall(AgentHarness harness) => OpenTerminal(harness.InstallCommand(AgentHarness.CurrentPlatform));

    public void OpenSignIn(AgentHarness harness, string executablePath)
        => OpenTerminal(harness.LoginCommand(executablePath, AgentHarness.CurrentPlatform));

    public async Task<string?> ReadModelListAsync(string executablePath, string[] arguments, CancellationToken cancellationToken)
    {
        try
        {
            // Output is returned only on a zero exit; a timeout gives null as well.
            var result = await AgentProcess.RunAsync(executablePath, arguments, null, null, null, TimeSpan.FromSeconds(15), cancellationToken);
            return result.ExitCode == 0 ? result.Output : null;
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    private static string? Find(AgentHarness harness)
    {
        // PATH entries come in order, then ~/.local/bin last. Names form the outer loop, so an
        // earlier name in any directory wins over a later name.
        var directories = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin"));
        string[] extensions = OperatingSystem.IsWindows() ? [".exe", ".cmd", ".bat"] : [""];
        foreach (var name in harness.ExecutableNames)
            foreach (var directory in directories)
                foreach (var extension in extensions)
                {
                    var candidate = Path.Combine(directory, name + extension);
                    // Relative PATH entries are skipped. On Windows an .exe, .cmd or .bat file
                    // must exist; elsewhere the bare name must also carry the owner-execute bit.
                    if (Path.IsPathFullyQualified(candidate) && File.Exists(candidate) && (OperatingSystem.IsWindows()
                        || (File.GetUnixFileMode(candidate) & UnixFileMode.UserExecute) != 0))
                        return candidate;
                }
        return null;
    }

    /// <summary>A visible terminal running one command, for the steps that need the author (install, browser sign-in).</summary>
    private static void OpenTerminal(string command)
    {
        // On Windows, PowerShell stays open with -NoExit. On macOS the command is embedded in an
        // AppleScript string, with backslashes escaped before quotes so the added backslashes are
        // not doubled. Elsewhere sh runs it, and exec sh keeps the terminal open.
        var start = AgentHarness.CurrentPlatform switch
        {
            DesktopPlatform.Windows => new ProcessStartInfo("powershell.exe") { ArgumentList = { "-NoExit", "-Command", command } },
            DesktopPlatform.Mac => new ProcessStartInfo("osascript") { ArgumentList = {
                "-e", "tell application \"Terminal\" to do script \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
                "-e", "tell application \"Terminal\" to activate" } },
            _ => new ProcessStartInfo("x-terminal-emulator") { ArgumentList = { "-e", "sh", "-c", command + "; exec sh" } },
        };
        start.UseShellExecute = false;
        // The terminal is not waited for; only the process handle is released.
        Process.Start(start)?.Dispose();
    }
}
