/*
 * Keeps one theme choice in memory and, when a path is given, in a JSON file holding the enum name
 * as a string. The constructor reads the file once, and Set writes before updating Current. A
 * missing, unreadable or malformed file, or a null path, yields System.
 */
using System.Text.Json;
using Avalonia.Styling;

namespace Belretor.Desktop.Appearance;

public sealed class AppearancePreferences
{
    readonly string? _path;

    public AppearancePreferences(string? path = null)
    {
        _path = path;
        Current = Read(_path);
    }

    public DeskAppearance Current { get; private set; }

    /// <summary>
    /// Light and Dark map directly, and any other value, including System, follows the platform
    /// default.
    /// </summary>
    public ThemeVariant Variant => Current switch
    {
        DeskAppearance.Light => ThemeVariant.Light,
        DeskAppearance.Dark => ThemeVariant.Dark,
        _ => ThemeVariant.Default
    };

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Belretor", "desktop-appearance.json");

    public void Set(DeskAppearance appearance)
    {
        // Rejects casts such as (DeskAppearance)42 before anything is written.
        if (!Enum.IsDefined(appearance)) throw new ArgumentOutOfRangeException(nameof(appearance));
        if (_path is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // The new content goes to a uniquely named temporary file and is then moved over the
            // target, so the target is replaced in one step. The finally block removes the
            // temporary file only if the move did not happen.
            var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(appearance.ToString()));
                File.Move(temporary, _path, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        // Reached only after a successful write, so a failed save leaves Current unchanged.
        Current = appearance;
    }

    static DeskAppearance Read(string? path)
    {
        if (path is null) return DeskAppearance.System;
        try
        {
            // TryParse also accepts numeric text, so a stored "5" parses but fails IsDefined and
            // falls back to System. A stored null fails TryParse.
            return Enum.TryParse(JsonSerializer.Deserialize<string>(File.ReadAllText(path)), out DeskAppearance value) &&
                    Enum.IsDefined(value) ? value : DeskAppearance.System;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return DeskAppearance.System; }
    }
}
