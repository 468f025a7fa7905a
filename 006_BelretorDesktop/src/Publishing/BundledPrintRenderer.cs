/*
 * Renders an HTML publication to PDF by running an external helper program inside a private
 * temporary stage directory. RenderAsync first checks the input sizes. It then writes each font
 * under fonts/, the HTML as book.html and a JSON list of the font paths as assets.json. Next it
 * starts the helper with the stage path as its only argument and an environment trimmed by
 * ApplyIsolatedEnvironment. It waits under a time limit, reads book.pdf back and checks its header
 * and trailer. The stage is deleted whether the render succeeds or fails.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Belretor.Domain;

namespace Belretor.Desktop.Publishing;

public sealed class BundledPrintRenderer
{
	/// <summary>
	/// This 128 MiB (134,217,728-byte) cap applies both to the summed font bytes sent in and to the
	/// PDF file read back.
	/// </summary>
	private const long MaximumPdfBytes = 128L * 1024 * 1024;
	private readonly string _rendererDirectory;
	private readonly TimeSpan _timeout;

	public BundledPrintRenderer(string? rendererDirectory = null, TimeSpan? timeout = null)
	{
		// An explicit argument takes priority over the environment variable. A null, blank or
		// whitespace result from both falls back to a Renderer folder beside the application.
		var configured = rendererDirectory ?? Environment.GetEnvironmentVariable("BELRETOR_PRINT_RENDERER_DIRECTORY");
		_rendererDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(configured)
			? Path.Combine(AppContext.BaseDirectory, "Renderer")
			: configured);
		// The default is three minutes. The check runs after the default is applied, so the
		// accepted range is above zero up to and including ten minutes.
		_timeout = timeout ?? TimeSpan.FromMinutes(3);
		if (_timeout <= TimeSpan.Zero || _timeout > TimeSpan.FromMinutes(10))
			throw new ArgumentOutOfRangeException(nameof(timeout));
	}

	/// <summary>Renders an HTML publication to PDF bytes.</summary>
	public async Task<byte[]> RenderAsync(
		string html,
		IReadOnlyList<BookStyleFontFile> fonts,
		CancellationToken token = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(html);
		ArgumentNullException.ThrowIfNull(fonts);
		token.ThrowIfCancellationRequested();
		// These limits reject HTML over 64 MiB of UTF-8, more than 128 fonts, or fonts totalling
		// over 128 MiB, before anything is written to disk.
		if (Encoding.UTF8.GetByteCount(html) > 64 * 1024 * 1024
			|| fonts.Count > 128
			|| fonts.Sum(static font => (long)font.Bytes.Length) > MaximumPdfBytes)
		{
			throw new ArgumentException("The publication is too large to render.");
		}
		var helper = HelperPath(_rendererDirectory, OperatingSystem.IsWindows());
		if (!File.Exists(helper))
			throw new FileNotFoundException(
				"The bundled PDF renderer is unavailable. Reinstall Belretor or configure the development renderer directory.",
				helper);
		// Each call gets its own uniquely named stage, so renders running at the same time never
		// share files. The finally block removes it recursively.
		var stage = Directory.CreateTempSubdirectory("belretor-publication-");
		// On Unix the stage is limited to its owner (mode 700), because the HTML and fonts are
		// written there before the helper runs.
		if (!OperatingSystem.IsWindows())
			File.SetUnixFileMode(stage.FullName,
				UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
		try
		{
			var fontDirectory = Path.Combine(stage.FullName, "fonts");
			Directory.CreateDirectory(fontDirectory);
			var assets = new HashSet<string>(StringComparer.Ordinal);
			foreach (var font in fonts)
			{
				var fileName = BookStyleSheet.PackFileName(font);
				// A name that differs from its own GetFileName result, or that contains a
				// backslash, could land outside fonts/. Empty fonts and fonts over 32 MiB are
				// rejected too.
				if (fileName != Path.GetFileName(fileName) || fileName.Contains('\\')
					|| font.Bytes.Length == 0 || font.Bytes.Length > 32 * 1024 * 1024)
				{
					throw new ArgumentException(
						"A publication font has an invalid file name or size.", nameof(fonts));
				}
				// The set serves two purposes: it catches duplicate names and it becomes the
				// assets.json list. Its entries have the form fonts/<name>.
				if (!assets.Add("fonts/" + fileName)) throw new ArgumentException(
					"Publication font faces must have unique file names.", nameof(fonts));
				await File.WriteAllBytesAsync(Path.Combine(fontDirectory, fileName), font.Bytes, token);
			}
			// The HTML is written as UTF-8 without a byte-order mark.
			await File.WriteAllTextAsync(Path.Combine(stage.FullName, "book.html"), html, new UTF8Encoding(false), token);
			await File.WriteAllTextAsync(
				Path.Combine(stage.FullName, "assets.json"), JsonSerializer.Serialize(assets), token);

			var start = new ProcessStartInfo(helper)
			{
				WorkingDirectory = stage.FullName,
				RedirectStandardError = true, RedirectStandardOutput = true,
				UseShellExecute = false, CreateNoWindow = true
			};
			start.ArgumentList.Add(stage.FullName);
			ApplyIsolatedEnvironment(start.Environment, stage.FullName, OperatingSystem.IsWindows());
			using var process = Process.Start(start)
				?? throw new InvalidOperationException("The bundled PDF renderer could not start.");
			// Drain both pipes outside WaitForExitAsync so a renderer writing
			// a large amount of output cannot block on a full pipe.
			var stdout = DrainAsync(process.StandardOutput);
			var stderr = DrainAsync(process.StandardError);
			// The linked token fires on caller cancellation or on the time limit, whichever comes
			// first.
			using var timeout = new CancellationTokenSource(_timeout);
			using var stop = CancellationTokenSource.CreateLinkedTokenSource(token, timeout.Token);
			try { await process.WaitForExitAsync(stop.Token); }
			catch (OperationCanceledException)
			{
				// Kill throws InvalidOperationException if the process has already exited, and
				// that case is ignored. The wait and drain that follow ensure the helper has
				// stopped before the finally block deletes the stage.
				try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
				await process.WaitForExitAsync(CancellationToken.None);
				await Task.WhenAll(stdout, stderr);
				// Caller cancellation surfaces as OperationCanceledException. Otherwise only the
				// timer could have fired, so it is reported as a TimeoutException.
				token.ThrowIfCancellationRequested();
				throw new TimeoutException("The PDF renderer exceeded its time limit.");
			}
			await Task.WhenAll(stdout, stderr);
			token.ThrowIfCancellationRequested();
			var pdf = new FileInfo(Path.Combine(stage.FullName, "book.pdf"));
			// A non-zero exit code, a missing book.pdf, or a file under 12 bytes or over 128 MiB
			// all count as failure.
			if (process.ExitCode != 0 || !pdf.Exists || pdf.Length is < 12 or > MaximumPdfBytes)
				throw new InvalidOperationException(
					"PDF export failed. Check that every font and document resource is available locally.");

			var bytes = await File.ReadAllBytesAsync(pdf.FullName, token);
			// The %PDF- signature must open the file, and %%EOF must appear in the last 1024
			// bytes. For a 500-byte file the whole file is searched, since the start is 0 and the
			// count is 500.
			if (!bytes.AsSpan().StartsWith("%PDF-"u8)
				|| !Encoding.ASCII.GetString(bytes, Math.Max(0, bytes.Length - 1024),
					Math.Min(1024, bytes.Length)).Contains("%%EOF", StringComparison.Ordinal))
				throw new InvalidOperationException(
					"The PDF renderer returned an incomplete or invalid document.");
			return bytes;
		}
		finally { stage.Delete(recursive: true); }
	}

	/// <summary>
	/// Reads and discards output until the stream ends; nothing is kept.
	/// </summary>
	private static async Task DrainAsync(StreamReader reader)
	{
		var buffer = new char[4096];
		while (await reader.ReadAsync(buffer) != 0) { }
	}

	/// <summary>
	/// On Windows the .exe path is returned without probing. Elsewhere the bundle path is used only
	/// if it exists, otherwise the root path is returned, and RenderAsync checks whether that path
	/// exists.
	/// </summary>
	internal static string HelperPath(string rendererDirectory, bool windows)
	{
		if (windows) return Path.Combine(rendererDirectory, "belretor-print.exe");
		// Check the macOS bundle layout (Contents/MacOS/<exe>) first, then the root.
		var bundled = Path.Combine(rendererDirectory, "Contents", "MacOS", "belretor-print");
		return File.Exists(bundled) ? bundled : Path.Combine(rendererDirectory, "belretor-print");
	}

	/// <summary>
	/// Removes inherited PYTHON*, DYLD_* and FONTCONFIG_* variables plus LD_LIBRARY_PATH and
	/// LD_PRELOAD, ignoring case on Windows. It then points the search path, temp and home
	/// variables at fixed locations or the stage.
	/// </summary>
	internal static void ApplyIsolatedEnvironment(
		IDictionary<string, string?> environment, string stageDirectory, bool windows)
	{
		var comparison = windows
			? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
		// ToArray copies the matching keys first, so removing them does not alter the collection
		// being enumerated.
		foreach (var key in environment.Keys.Where(key =>
			key.StartsWith("PYTHON", comparison) || key.StartsWith("DYLD_", comparison)
				|| key.StartsWith("FONTCONFIG_", comparison)
				|| key.Equals("LD_LIBRARY_PATH", comparison) || key.Equals("LD_PRELOAD", comparison))
			.ToArray())
			environment.Remove(key);
		if (windows)
		{
			// Run the renderer with only Windows' system tools on PATH.
			environment["PATH"] = Environment.SystemDirectory;
			environment["TEMP"] = stageDirectory;
			environment["TMP"] = stageDirectory;
			environment["USERPROFILE"] = stageDirectory;
		}
		else
		{
			// The Unix search path is limited to /usr/bin and /bin. Home, temp and XDG directories
			// all resolve to the stage.
			environment["PATH"] = "/usr/bin:/bin";
			environment["HOME"] = stageDirectory;
			environment["TMPDIR"] = stageDirectory;
			environment["XDG_CONFIG_HOME"] = stageDirectory;
			environment["XDG_DATA_HOME"] = stageDirectory;
		}
	}
}
