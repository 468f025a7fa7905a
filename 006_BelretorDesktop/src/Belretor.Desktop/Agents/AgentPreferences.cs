/*
 * Keeps per-harness user choices in one immutable record: the preferred harness, executable paths,
 * model ids and free-text writing preferences. The record is loaded once at construction and
 * replaced as a whole by every setter. Each setter validates its input, builds a new record with
 * `with`, persists it as JSON through a temporary file and rename, swaps it into memory and raises
 * Changed. With a null path nothing touches disk. Loading drops unknown harness ids, relative
 * paths, invalid model ids and oversized text, and falls back to empty choices when the file is
 * missing or unreadable.
 */
using System.Text.Json;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Agents;

/// Stores only explicit user overrides; no substitute or fallback agents.
public sealed class AgentPreferences(string? path = null)
{
    /// <summary>
    /// Null disables persistence; choices then live only in memory.
    /// </summary>
    private readonly string? path = path;
    private Choices choices = Read(path);

    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Belretor", "desktop-agents.json");
    public string? Preferred => choices.Preferred;
    public const int MaximumWritingPreferencesLength = 8000;
    public string WritingPreferences => choices.WritingPreferences;
    public string? PathFor(string id) => choices.Paths.GetValueOrDefault(id);
    /// <summary>
    /// Models is null in the default record built by Read, hence the null-conditional.
    /// </summary>
    public string? ModelFor(string id) => choices.Models?.GetValueOrDefault(id);
    /// <summary>
    /// Raised after every successful Save, synchronously on the calling thread; a throwing write
    /// skips it.
    /// </summary>
    public event Action? Changed;

    public void SetPath(string id, string? executable)
    {
        Validate(id);
        if (executable is not null && !Path.IsPathFullyQualified(executable))
            throw new ArgumentException(L10n.T("Choose an absolute executable path."));
        // Copying leaves the current record untouched if Save throws.
        var paths = new Dictionary<string, string>(choices.Paths);
        if (executable is null) paths.Remove(id); else paths[id] = executable;
        Save(choices with { Paths = paths });
    }

    public void SetPreferred(string id)
    {
        Validate(id);
        Save(choices with { Preferred = id });
    }

    /// An empty model clears the preference.
    public void SetModel(string id, string? model)
    {
        Validate(id);
        model = NormalizeModelId(model);
        var models = new Dictionary<string, string>(choices.Models ?? []);
        if (model is null) models.Remove(id); else models[id] = model;
        Save(choices with { Models = models });
    }

    /// <summary>
    /// Accepts 1 to 256 characters with no whitespace, no control characters and no leading '-';
    /// "-x" and "a b" are rejected.
    /// </summary>
    internal static bool ValidModelId(string? model) => model is { Length: > 0 and <= 256 }
        && !model.StartsWith('-') && !model.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));

    /// Validates a user-entered ID. Null clears the preference.
    internal static string? NormalizeModelId(string? model)
    {
        // Whitespace-only input such as "   " trims to empty and returns null, which clears the
        // model.
        model = model?.Trim();
        if (string.IsNullOrEmpty(model)) return null;
        if (!ValidModelId(model))
            throw new ArgumentException(L10n.T("Enter a model ID of up to 256 characters, without spaces."));
        return model;
    }

    /// Trimming is deliberately the caller's responsibility, so the field's raw
    /// leading/trailing whitespace survives for the person who typed it.
    public void SetWritingPreferences(string text)
    {
        // The limit counts UTF-16 characters of the untrimmed text.
        if (text.Length > MaximumWritingPreferencesLength)
            throw new ArgumentException(L10n.T(
                "Keep your AI preferences within 8,000 characters."));
        Save(choices with { WritingPreferences = text });
    }

    private static void Validate(string id)
    {
        // The id must equal the Id of a harness in AgentHarness.All.
        if (!AgentHarness.All.Any(h => h.Id == id))
            throw new ArgumentException(L10n.T("Unknown agent."));
    }

    private void Save(Choices next)
    {
        // Disk first, memory second: a failed write must leave both copies agreeing.
        if (path is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // A GUID suffix makes each temporary file unique, and placing it beside the target
            // keeps the rename within one directory.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(next));
                // Overwrite is true, so an existing preferences file is replaced; on success the
                // temporary file no longer exists and the finally block deletes nothing.
                File.Move(temporary, path, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        choices = next;
        Changed?.Invoke();
    }

    private static Choices Read(string? path)
    {
        if (path is not null)
        {
            try
            {
                // JSON "null" deserializes to null and, like a missing Paths, yields defaults.
                var data = JsonSerializer.Deserialize<Choices>(File.ReadAllText(path));
                if (data?.Paths is not null)
                {
                    var preferred = AgentHarness.All.Any(h => h.Id == data.Preferred)
                        ? data.Preferred : null;
                    var safe = data.Paths.Where(p => AgentHarness.All.Any(
                            h => h.Id == p.Key) && Path.IsPathFullyQualified(p.Value))
                        .ToDictionary(p => p.Key, p => p.Value);
                    var text = data.WritingPreferences;
                    // Oversized or missing writing preferences become "", and Models is rebuilt
                    // even when absent from the file.
                    return new Choices(preferred, safe,
                        text is not null && text.Length <= MaximumWritingPreferencesLength
                            ? text : "",
                        (data.Models ?? []).Where(p => AgentHarness.All.Any(h => h.Id == p.Key)
                            && ValidModelId(p.Value)).ToDictionary(p => p.Key, p => p.Value));
                }
            }
            catch (Exception exception) when (exception is IOException
                or UnauthorizedAccessException or JsonException or ArgumentException) { }
        }
        // A missing file throws FileNotFoundException, an IOException, so it lands here too.
        return new Choices(null, []);
    }

    private sealed record Choices(string? Preferred,
        Dictionary<string, string> Paths, string WritingPreferences = "",
        Dictionary<string, string>? Models = null);
}
