/*
 * Keeps update options in memory and, when given a path, mirrors them to a JSON file. The
 * constructor reads the file once, and each Set writes the file before replacing Current, so a
 * failed write leaves the previous options in effect.
 */
using System.IO;
using System.Text.Json;

namespace Belretor.Desktop.Updates;

/// <summary>User choices for installer update discovery.</summary>
public sealed record UpdateOptions(
    bool Automatic = true,
    DateTimeOffset? LastAttempt = null,
    string? DismissedVersion = null);

/// <summary>Small local setting store.</summary>
public sealed class UpdatePreferences
{
    private readonly string? path;

    /// <summary>Loads settings from disk when the location is known.</summary>
    public UpdatePreferences(string? path = null)
    {
        this.path = path;
        Current = Read(this.path);
    }

    /// <summary>The settings in effect now.</summary>
    public UpdateOptions Current { get; private set; }

    /// <summary>The conventional location outside the book-data directory.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belretor", "desktop-updates.json");

    /// <summary>Persists then publishes new settings.</summary>
    public void Set(UpdateOptions options)
    {
        if (path is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // Writes a uniquely named sibling file, then moves it over the target, so the file
            // holds either the old or the new JSON; finally removes the temp file if the move
            // didn't happen.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(options));
                File.Move(temporary, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
        Current = options;
    }

    private static UpdateOptions Read(string? path)
    {
        if (path is null)
        {
            return new UpdateOptions();
        }
        try
        {
            // A missing, unreadable or malformed file, or JSON null, falls back to the defaults:
            // automatic on, no attempt and nothing dismissed.
            return JsonSerializer.Deserialize<UpdateOptions>(File.ReadAllText(path)) ?? new UpdateOptions();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new UpdateOptions();
        }
    }
}
