/*
 * Runs command-line agent tools as hidden child processes and turns each run into text or a
 * localized AgentRunException. RunAgentAsync makes a throwaway working directory and asks
 * Arguments for the harness-specific command line. Arguments also writes an MCP server config into
 * that directory when a continuity session is given. The prompt then goes to RunAsync on standard
 * input; RunAsync enforces a timeout and collects both output streams, and the directory is
 * removed afterwards.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Agents;

/// <summary>
/// Starts an agent tool without a terminal: the prompt on standard input, the reply from standard output.
/// For continuity work the Belretor MCP server is registered for that run in each tool's own form.
/// </summary>
internal static class AgentProcess
{
    internal sealed record Result(int ExitCode, string Output, string Error);

    /// <summary>
    /// Server name used as the MCP config key, in the codex -c keys and in claude's tool prefix, so
    /// all three agree.
    /// </summary>
    internal const string Server = "belretor";

    internal static async Task<Result> RunAsync(string executable, IEnumerable<string> arguments, string? input,
        IReadOnlyDictionary<string, string>? environment, string? workingDirectory, TimeSpan timeout, CancellationToken ct)
    {
        // Without a working directory the tool runs in the system temp folder. Standard input is
        // UTF-8 without a byte-order mark, so no marker bytes precede the prompt.
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = workingDirectory ?? Path.GetTempPath(),
        };
        // ArgumentList passes each argument separately, so spaces or quotes in paths and JSON need
        // no manual quoting.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        if (environment is not null)
            foreach (var (name, value) in environment) start.Environment[name] = value;
        using var process = Process.Start(start) ?? throw new InvalidOperationException("The agent did not start.");
        // Both streams are read from the start, before input is written, so a tool that fills an
        // output pipe cannot stall while the prompt is still being sent.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // One token covers both the caller's cancellation and the timeout, for the input write and
        // the wait alike.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try
        {
            try
            {
                if (input is not null) await process.StandardInput.WriteAsync(input.AsMemory(), limit.Token);
                process.StandardInput.Close();
            }
            catch (IOException) { } // the tool exited without reading; its exit code and errors tell why
            await process.WaitForExitAsync(limit.Token);
        }
        catch (OperationCanceledException)
        {
            // Kill(true) ends the whole process tree, including any server the tool started. A
            // cancellation from the caller is rethrown as such; otherwise the limit ran out, and a
            // TimeoutException reports it.
            process.Kill(true);
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException();
        }
        return new(process.ExitCode, await output, await error);
    }

    /// <summary>One agent run: the prompt, the chosen model, and (with a session) the Belretor tools.</summary>
    internal static async Task<string> RunAgentAsync(AgentHarness harness, string executable, string prompt, string? modelId,
        ContinuityToolSession? session, IReadOnlyList<string> tools, CancellationToken ct)
    {
        // Each run gets its own directory, which holds the MCP config and serves as the tool's
        // working directory.
        var work = Directory.CreateTempSubdirectory("belretor-agent-");
        try
        {
            var arguments = Arguments(harness, modelId, session, tools, work.FullName);
            Result result;
            try
            {
                result = await RunAsync(executable, arguments, prompt, session?.Environment, work.FullName,
                    TimeSpan.FromMinutes(20), ct);
            }
            catch (TimeoutException)
            {
                throw new AgentRunException(L10n.F("{0} did not answer in time. Try again.", harness.Name), false);
            }
            // Sign-in problems are recognised only on a non-zero exit, by substrings of both
            // streams lowercased. authenticat matches authenticate, authenticated and
            // authentication. The true flag sends the author to Settings.
            var text = (result.Error + "\n" + result.Output).ToLowerInvariant();
            if (result.ExitCode != 0 && (text.Contains("not logged in") || text.Contains("login") || text.Contains("sign in")
                || text.Contains("unauthorized") || text.Contains("authenticat")))
                throw new AgentRunException(L10n.F("{0} needs sign-in. Open Settings → AI agents, sign in, then try again.", harness.Name), true);
            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.Output))
            {
                // Only the last line of standard error is shown, capped at 500 characters.
                // Example: a warning line followed by a final quota line and a trailing newline
                // trims to two lines and yields the quota line.
                var detail = result.Error.Trim().Split('\n')[^1].Trim();
                throw new AgentRunException(L10n.F("{0} stopped without an answer. {1}", harness.Name,
                    detail.Length > 500 ? detail[..500] : detail), false);
            }
            return result.Output.Trim();
        }
        finally
        {
            // Removes the directory and its config file, also after a failure.
            work.Delete(true);
        }
    }

    /// <summary>The command line for one run. The server's registration carries the session's variables itself,
    /// because not every tool hands its own environment on to the MCP servers it starts.</summary>
    internal static IReadOnlyList<string> Arguments(AgentHarness harness, string? modelId, ContinuityToolSession? session,
        IReadOnlyList<string> tools, string workDirectory)
    {
        var arguments = new List<string>();
        var (command, serverArguments) = ToolServer();
        // The config file is written only when there is a session; without one, the path is
        // computed but no argument refers to it.
        var config = Path.Combine(workDirectory, "mcp.json");
        if (session is not null)
        {
            var json = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["mcpServers"] = new Dictionary<string, object>
                {
                    [Server] = new { command, args = serverArguments, env = session.Environment },
                },
            });
            if (harness.Id == "cursor")
                config = Path.Combine(Directory.CreateDirectory(Path.Combine(workDirectory, ".cursor")).FullName, "mcp.json");
            File.WriteAllText(config, json);
        }
        switch (harness.Id)
        {
            case "codex":
                // codex runs with a read-only sandbox; the trailing - argument added below makes
                // it take the prompt from standard input.
                arguments.AddRange(["exec", "--skip-git-repo-check", "--color", "never", "--sandbox", "read-only"]);
                if (modelId is not null) arguments.AddRange(["-m", modelId]);
                if (session is not null)
                {
                    var prefix = "mcp_servers." + Server + ".";
                    // codex receives the server through -c overrides rather than the file. Command
                    // and args are written as JSON literals, env as a braced list of key=value
                    // pairs, and enabled_tools limits which tools the server exposes.
                    arguments.AddRange(["-c", "approval_policy=\"never\"",
                        "-c", prefix + "command=" + JsonSerializer.Serialize(command),
                        "-c", prefix + "args=" + JsonSerializer.Serialize(serverArguments),
                        "-c", prefix + "env={" + string.Join(",", session.Environment.Select(v => v.Key + "=" + JsonSerializer.Serialize(v.Value))) + "}",
                        "-c", prefix + "enabled_tools=" + JsonSerializer.Serialize(tools)]);
                }
                arguments.Add("-");
                break;
            case "claude":
                arguments.AddRange(["-p", "--output-format", "text"]);
                if (modelId is not null) arguments.AddRange(["--model", modelId]);
                if (session is not null)
                    arguments.AddRange(["--mcp-config", config, "--strict-mcp-config", "--allowedTools",
                        string.Join(",", tools.Select(t => "mcp__" + Server + "__" + t))]);
                break;
            case "cursor":
                arguments.AddRange(["-p", "--output-format", "text"]);
                if (modelId is not null) arguments.AddRange(["--model", modelId]);
                // cursor gets no tool list; it finds the server through the .cursor file, and the
                // flag approves it.
                if (session is not null) arguments.Add("--approve-mcps");
                break;
            default:
                arguments.Add("-p");
                if (modelId is not null) arguments.AddRange(["-m", modelId]);
                // Any other harness gets the file by flag and no tool list.
                if (session is not null) arguments.AddRange(["--mcp-config", config]);
                break;
        }
        return arguments;
    }

    /// <summary>The Belretor MCP server shipped beside the app: its own launcher, or the dll through dotnet.</summary>
    internal static (string Command, string[] Arguments) ToolServer()
    {
        // Prefers the platform's native launcher beside the app; otherwise the dll is started
        // through the dotnet host.
        var host = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Belretor.AgentTools.exe" : "Belretor.AgentTools");
        return File.Exists(host) ? (host, []) : ("dotnet", [ToolServerLibrary]);
    }

    internal static string ToolServerLibrary => Path.Combine(AppContext.BaseDirectory, "Belretor.AgentTools.dll");
}
