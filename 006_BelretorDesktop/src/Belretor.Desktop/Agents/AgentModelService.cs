/*
 * Lists the models an agent harness offers, returning an empty list when none can be found. For
 * harness id "codex" it reads a JSON cache file. For "cursor" and "grok" it runs the given
 * executable with a listing argument and parses each output line with a regex. Both paths keep
 * only ids accepted by AgentPreferences.ValidModelId, replace unusable display names with the id
 * and drop duplicate ids, keeping at most 512 entries. The I/O, JSON and process failures it
 * catches become an empty list, while cancellation requested through the caller's token is
 * rethrown.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Agents;

public sealed partial class AgentModelService(string? codexDirectory = null) : IAgentModelService
{
    public async Task<IReadOnlyList<AgentModel>> ListAsync(
        AgentHarness harness, string? executablePath, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (harness.Id == "codex")
            {
                var home = Environment.GetEnvironmentVariable("CODEX_HOME");
                // The constructor argument wins; CODEX_HOME is used only if fully qualified, so a
                // relative value like "rel/dir" falls back to the .codex folder in the user
                // profile.
                var root = codexDirectory ?? (home is not null && Path.IsPathFullyQualified(home)
                    ? home : Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.UserProfile), ".codex"));
                var path = Path.Combine(root, "models_cache.json");
                // Files larger than 4 MiB (4,194,304 bytes) are treated as absent rather than
                // parsed.
                if (!File.Exists(path) || new FileInfo(path).Length > 4L * 1024 * 1024)
                    return [];
                using var document = JsonDocument.Parse(await File.ReadAllTextAsync(
                    path, cancellationToken));
                if (!document.RootElement.TryGetProperty("models", out var models)
                    || models.ValueKind is not JsonValueKind.Array) return [];
                // Entries need "visibility" exactly "list"; a missing slug becomes "" and fails
                // ValidModelId, blank, control-laden or over-200-character names fall back to the
                // id, and Take(512) applies after dedup, which keeps the first entry per id.
                return models.EnumerateArray()
                    .Where(m => m.ValueKind is JsonValueKind.Object
                        && m.TryGetProperty("visibility", out var visibility)
                        && visibility.ValueKind is JsonValueKind.String
                        && visibility.GetString() == "list")
                    .Select(m => new AgentModel(String(m, "slug"), String(m, "display_name")))
                    .Where(m => AgentPreferences.ValidModelId(m.Id))
                    .Select(m => !string.IsNullOrWhiteSpace(m.Name) && m.Name.Length <= 200
                        && !m.Name.Any(char.IsControl) ? m : m with { Name = m.Id })
                    .DistinctBy(m => m.Id).Take(512).ToArray();
            }
            // Only these two ids are run, and only with an absolute path to an existing file.
            if (harness.Id is not ("cursor" or "grok") || executablePath is null
                || !Path.IsPathFullyQualified(executablePath) || !File.Exists(executablePath))
                return [];
            var args = harness.Id == "cursor" ? new[] { "--list-models" } : ["models"];
            var output = await new AgentSetupService().ReadModelListAsync(
                executablePath, args, cancellationToken);
            return output is null ? [] : Parse(harness.Id, output);
        }
        catch (OperationCanceledException)
        {
            // A cancellation not triggered by this token becomes an empty list, while the caller's
            // own cancellation is rethrown here.
            cancellationToken.ThrowIfCancellationRequested();
            return [];
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or JsonException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only the listed exception types are swallowed; any other exception reaches the
            // caller.
            return [];
        }
    }

    /// <summary>
    /// A missing or non-string property yields "", never null.
    /// </summary>
    private static string String(JsonElement element, string key)
        => element.TryGetProperty(key, out var value)
            && value.ValueKind is JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Any provider other than "cursor" uses the grok pattern. ANSI colour codes are stripped
    /// first, and the trailing \s* in both patterns absorbs a '\r' left by splitting on '\n'.
    /// </summary>
    public static IReadOnlyList<AgentModel> Parse(string provider, string output)
    {
        var models = new List<AgentModel>();
        foreach (var raw in Ansi().Replace(output, "").Split('\n'))
        {
            var match = (provider == "cursor" ? CursorModel() : GrokModel()).Match(raw);
            if (!match.Success || !AgentPreferences.ValidModelId(match.Groups["id"].Value)) continue;
            var id = match.Groups["id"].Value;
            // Example: the cursor line "  model-a - Model A  " gives id "model-a" and name "Model
            // A", while the grok line "* model-b (default)" gives id and name "model-b".
            var name = provider == "cursor" ? match.Groups["name"].Value.Trim() : id;
            if (name.Length > 200 || name.Any(char.IsControl)) name = id;
            models.Add(new AgentModel(id, string.IsNullOrWhiteSpace(name) ? id : name));
            // The cap counts lines before dedup, so repeated ids can leave fewer than 512 distinct
            // models.
            if (models.Count == 512) break;
        }
        return models.DistinctBy(m => m.Id).ToArray();
    }

    /// <summary>
    /// Matches CSI sequences such as ESC[1;32m.
    /// </summary>
    [GeneratedRegex(@"\x1b\[[0-9;]*[A-Za-z]")]
    private static partial Regex Ansi();
    [GeneratedRegex(@"^\s*(?<id>\S+) - (?<name>.+?)\s*$")]
    private static partial Regex CursorModel();
    [GeneratedRegex(@"^\s*[*-]\s+(?<id>\S+?)(?:\s+\(default\))?\s*$")]
    private static partial Regex GrokModel();
}
