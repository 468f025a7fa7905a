using System.IO;
using System.Text.Json;

namespace Belretor.Desktop.Diagnostics;

public sealed record ReportingOptions { public bool Enabled { get; init; } = true; }

// Machine-wide, held locally. Built around the compiled default until a
// choice is stored.
public sealed class ReportingPreferences
{
    private readonly string? path;
    public ReportingOptions Current { get; private set; }
    public bool Enabled => Current.Enabled;

    // Set by the launch gate: a stored choice or a completed introduction
    // allows reporting.
    internal bool ReportsAllowed { get; private set; }

    // Every consent gate reads this rather than Enabled alone.
    internal bool MayReport => Enabled && ReportsAllowed;

    // The local file's existence is the whole test: only Set() writes it.
    internal bool HasStoredChoice => path is not null && File.Exists(path);

    public ReportingPreferences(string? path = null)
    {
        this.path = path;
        Current = Read(path);
        ReportsAllowed = true;
    }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belretor", "desktop-reports.json");
    public static ReportingPreferences Shared { get; internal set; } = new(DefaultPath);

    public void SetEnabled(bool enabled) => Set(Current with { Enabled = enabled });

    internal void ApplyLaunchGate(bool introductionCompleted) =>
        ReportsAllowed = HasStoredChoice || introductionCompleted;

    // A deliberate pick: the machine always has the same choice to live under.
    internal void AcceptChoice(bool enabled)
    {
        SetEnabled(enabled);
        ReportsAllowed = true;
    }

    public void Set(ReportingOptions options)
    {
        if (path != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(options));
                File.Move(temporary, path, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        Current = options;
    }

    private static ReportingOptions Read(string? path)
    {
        if (path == null || !File.Exists(path)) return new();
        try { return JsonSerializer.Deserialize<ReportingOptions>(File.ReadAllText(path)) ?? new(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }
}
