using System.Text.Json;

namespace Belretor.Desktop.Setup;

/// <summary>Remembers whether the optional welcome has been completed on this device.</summary>
public sealed class IntroductionPreferences
{
	private readonly string? path;

	public IntroductionPreferences(string? path = null)
	{
		this.path = path;
		Completed = Read(this.path);
	}

	/// <summary>Whether the welcome has been completed on this device.</summary>
	public bool Completed { get; private set; }

	public static string DefaultPath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belretor", "desktop-introduction.json");

	/// <summary>Reads the machine-local welcome state without creating app data during a dry run.</summary>
	public static bool IsCompleted(string path) => Read(path);

	public void Complete()
	{
		if (path is not null)
		{
			string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
			Directory.CreateDirectory(directory);
			string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try
			{
				File.WriteAllText(temporary, "true");
				File.Move(temporary, path, overwrite: true);
			}
			finally
			{
				if (File.Exists(temporary)) File.Delete(temporary);
			}
		}
		Completed = true;
	}

	private static bool Read(string? path)
	{
		if (path is null) return false;
		try
		{
			return JsonSerializer.Deserialize<bool>(File.ReadAllText(path));
		}
		catch (Exception exception) when (
			exception is IOException or UnauthorizedAccessException or JsonException)
		{
			return false;
		}
	}
}
