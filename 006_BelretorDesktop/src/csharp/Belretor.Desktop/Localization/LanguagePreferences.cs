/*
 * Stores the chosen interface language as a JSON string and reads it back when constructed. The
 * value falls back to "system" when there is no path, the file can't be read or parsed, or the
 * stored code is not in TranslationCatalog.Languages. Set checks the code against the same catalog
 * before writing, and Selected changes only after the write has succeeded.
 */
using System.Text.Json;
using Belretor.Core;

namespace Belretor.Desktop.Localization;

public sealed class LanguagePreferences
{
    private readonly string? path;
    /// <summary>
    /// With a null path the preference lives only in memory: Read returns "system" and Set skips
    /// the file.
    /// </summary>
    public LanguagePreferences(string? path = null) { this.path = path; Selected = Read(this.path); }
    public string Selected { get; private set; }
    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belretor", "desktop-language.json");
    public void Set(string language)
    {
        if (TranslationCatalog.Languages.All(choice => choice.Code != language)) throw new ArgumentOutOfRangeException(nameof(language));
        if (path is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // A unique temporary name keeps concurrent writers apart, the overwriting move
            // replaces the target in one step, and the finally removes the temporary file if the
            // write or the move threw.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(language)); File.Move(temporary, path, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        Selected = language;
    }
    private static string Read(string? path)
    {
        if (path is null) return "system";
        try
        {
            string? selected = JsonSerializer.Deserialize<string?>(File.ReadAllText(path));
            return TranslationCatalog.Languages.Any(choice => choice.Code == selected) ? selected! : "system";
        }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException or JsonException) { return "system"; }
    }
}
