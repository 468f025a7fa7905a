/*
 * Stores the desktop's last workspace location as JSON and restores it on start. The constructor
 * reads and sanitises the file once into Current. Save writes a new location through a temporary
 * file that is then moved over the real one, and skips the write when the record equals Current.
 * With a null path nothing touches disk, and the location lives only in memory.
 */
using System.Text.Json;
using Belretor.Domain;

namespace Belretor.Desktop.Setup;

/// <summary>
/// Complete desktop continuation location.
/// </summary>
public sealed record WorkspaceLocation(string LibraryPath, Guid? BookId = null, Guid? ChapterId = null,
	WorkspaceSurface Surface = WorkspaceSurface.Writing, bool ChaptersVisible = false, bool ToolsVisible = false,
	bool FocusMode = false, int SelectionStart = 0, int SelectionLength = 0, double ScrollOffset = 0,
	int ToolsTab = 0, double ChaptersWidth = WorkspacePreferences.DefaultChaptersWidth,
	double ToolsWidth = WorkspacePreferences.DefaultToolsWidth)
{
	public Guid? SeriesId { get; init; }
	public string SeriesArea { get; init; } = "characters";
}

public sealed class WorkspacePreferences
{
	/// <summary>
	/// These bounds serve both as the record's default pane widths and as the clamp limits that
	/// Read applies to stored widths.
	/// </summary>
	public const double DefaultChaptersWidth = 260, MinChaptersWidth = 220, MaxChaptersWidth = 420,
		DefaultToolsWidth = 420, MinToolsWidth = 330, MaxToolsWidth = 600;
	private readonly string? path;
	public WorkspacePreferences(string? path = null)
	{
		this.path = path;
		Current = Read(this.path);
	}
	public WorkspaceLocation? Current { get; private set; }
	public static string DefaultPath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belretor", "desktop-workspace.json");
	public void Save(WorkspaceLocation? location)
	{
		// Record equality compares every positional and init property, so saving an unchanged
		// location writes nothing.
		if (location == Current) return;
		if (path is not null)
		{
			string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
			Directory.CreateDirectory(directory);
			// The GUID keeps temporary names from colliding. The finally block removes a leftover
			// temporary file if the write or move throws.
			string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try
			{
				string json = JsonSerializer.Serialize(location);
				File.WriteAllText(temporary, json);
				File.Move(temporary, path, overwrite: true);
			}
			finally { if (File.Exists(temporary)) File.Delete(temporary); }
		}
		// Current changes only after the file write succeeds, so a failed save leaves the previous
		// value in place.
		Current = location;
	}
	private static WorkspaceLocation? Read(string? path)
	{
		if (path is null) return null;
		try
		{
			var location = JsonSerializer.Deserialize<WorkspaceLocation>(File.ReadAllText(path));
			// Any one invalid core field discards the whole location, while the other fields are
			// repaired. For example, ChaptersWidth 1000 becomes 420 and a NaN ToolsWidth becomes
			// 420. A Series surface with no usable SeriesId falls back to Bookshelf, and an
			// unknown SeriesArea becomes "characters".
			return location is not null && !string.IsNullOrWhiteSpace(location.LibraryPath)
				&& Path.IsPathFullyQualified(location.LibraryPath)
				&& Enum.IsDefined(location.Surface)
				? location with {
					Surface = location.Surface == WorkspaceSurface.Series
						&& (location.SeriesId is null || location.SeriesId == Guid.Empty)
						? WorkspaceSurface.Bookshelf : location.Surface,
					SeriesArea = location.SeriesArea is "characters" or "lore" or "timeline" ? location.SeriesArea : "characters",
					SelectionStart = Math.Max(0, location.SelectionStart),
					SelectionLength = Math.Max(0, location.SelectionLength),
					ScrollOffset = double.IsFinite(location.ScrollOffset) ? Math.Max(0, location.ScrollOffset) : 0,
					ToolsTab = Math.Max(0, location.ToolsTab),
					ChaptersWidth = double.IsFinite(location.ChaptersWidth)
						? Math.Clamp(location.ChaptersWidth, MinChaptersWidth, MaxChaptersWidth)
						: DefaultChaptersWidth,
					ToolsWidth = double.IsFinite(location.ToolsWidth)
						? Math.Clamp(location.ToolsWidth, MinToolsWidth, MaxToolsWidth) : DefaultToolsWidth }
				: null;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
		{
			// A missing, unreadable or malformed file leaves no continuation location rather than
			// stopping startup.
			return null;
		}
	}
}
