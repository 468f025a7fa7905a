using System.Diagnostics;
using System.Text;

namespace Belretor.Domain;

/// <summary>
/// Real CSS Paged Media → PDF when an engine is installed on the machine.
/// Not bundled — if nothing is found, callers keep the honest <c>PdfPig</c> print PDF.
///
/// Engines are discovered at runtime (never vendored):
/// <list type="bullet">
/// <item><c>weasyprint</c> on PATH — <c>weasyprint in.html out.pdf</c></item>
/// <item>Prince — <c>prince in.html -o out.pdf</c> (matched by file name containing prince)</item>
/// </list>
/// Override with <c>BELRETOR_PDF_ENGINE</c> or <c>PDF_ENGINE</c> (absolute path or PATH name).
/// </summary>
public static class CssPagedPdf
{
    /// <summary>Per-render wall clock. WeasyPrint on a big book stays under this; hung engines do not hang HTTP.</summary>
    public const int TimeoutMs = 180_000;

    public static bool IsAvailable() => ResolveEngine() is not null;

    public static string? EngineName() => ResolveEngine()?.Name;

    /// <summary>
    /// Run the engine on <paramref name="html"/> and return PDF bytes, or <c>null</c> when
    /// no engine is available, the process failed, or it produced nothing.
    /// Never throws, so callers can say "engine unavailable" with the true reason.
    /// </summary>
    public static byte[]? TryRender(string html, IReadOnlyList<BookStyleFontFile>? fonts = null)
    {
        if (string.IsNullOrWhiteSpace(html))
            return null;

        var engine = ResolveEngine();
        if (engine is null)
            return null;

        var dir = Directory.CreateTempSubdirectory("belretor-print-");
        try
        {
            if (fonts is not null && fonts.Count > 0)
            {
                var fontDir = Path.Combine(dir.FullName, "fonts");
                Directory.CreateDirectory(fontDir);
                foreach (var font in fonts)
                {
                    var packName = BookStyleSheet.PackFileName(font);
                    File.WriteAllBytes(Path.Combine(fontDir, packName), font.Bytes);
                }
            }

            var htmlPath = Path.Combine(dir.FullName, "book.html");
            var pdfPath = Path.Combine(dir.FullName, "book.pdf");
            File.WriteAllText(htmlPath, html, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

            var psi = new ProcessStartInfo
            {
                FileName = engine.FileName,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = dir.FullName,
            };
            foreach (var arg in engine.Arguments(htmlPath, pdfPath))
                psi.ArgumentList.Add(arg);

            using var process = Process.Start(psi);
            if (process is null)
                return null;

            // Drain both pipes so a chatty engine cannot block on a full buffer.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            if (!process.WaitForExit(TimeoutMs))
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { /* already exited */ }
                return null;
            }

            if (process.ExitCode != 0 || !File.Exists(pdfPath))
                return null;

            var bytes = File.ReadAllBytes(pdfPath);
            return bytes.Length == 0 ? null : bytes;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            try { dir.Delete(recursive: true); }
            catch (IOException) { /* scratch cleanup never fails the export */ }
            catch (UnauthorizedAccessException) { /* ditto */ }
        }
    }

    // ---- engine discovery --------------------------------------------------

    private sealed record Engine(string Name, string FileName, bool Prince)
    {
        public IEnumerable<string> Arguments(string input, string output)
        {
            if (Prince)
            {
                yield return input;
                yield return "-o";
                yield return output;
                yield break;
            }

            yield return input;
            yield return output;
        }
    }

    private static Engine? ResolveEngine()
    {
        var configured = Environment.GetEnvironmentVariable("BELRETOR_PDF_ENGINE")
            ?? Environment.GetEnvironmentVariable("PDF_ENGINE");

        if (!string.IsNullOrWhiteSpace(configured))
        {
            if (File.Exists(configured))
                return FromPath(configured);

            var onPath = FindOnPath(configured.Trim());
            if (onPath is not null)
                return FromPath(onPath);
        }

        foreach (var candidate in new[] { "weasyprint", "prince" })
        {
            var found = FindOnPath(candidate);
            if (found is not null)
                return FromPath(found);
        }

        return null;
    }

    private static Engine FromPath(string path)
    {
        var prince = Path.GetFileNameWithoutExtension(path)
            .Contains("prince", StringComparison.OrdinalIgnoreCase);
        return new Engine(prince ? "prince" : "weasyprint", path, prince);
    }

    private static string? FindOnPath(string name)
    {
        if (Path.IsPathRooted(name) && File.Exists(name))
            return name;

        var roots = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);

        foreach (var root in roots)
        {
            var bare = Path.Combine(root, name);
            if (File.Exists(bare))
                return bare;

            if (OperatingSystem.IsWindows())
            {
                foreach (var ext in new[] { ".exe", ".cmd", ".bat" })
                {
                    var withExt = bare + ext;
                    if (File.Exists(withExt))
                        return withExt;
                }
            }
        }

        return null;
    }
}
