/*
 * Builds the display text for each third-party licence from a JSON catalogue embedded in the
 * assembly, then from a second catalogue beside a PDF renderer on disk if that directory exists.
 * Load checks each catalogue with ReadCatalogue, turns each component into one text block with
 * Format, and stores it in a dictionary keyed by component. Components is filled from those keys
 * only after loading ends. Embedded notices are read without further checks. Renderer notices must
 * be bare .txt names, not links, at most 2 MiB, and must match their SHA-256. A failure in the
 * renderer step adds one placeholder entry instead of throwing.
 */
using System.Buffers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace Belretor.Desktop.Licensing;

public sealed class ThirdPartyLicenceLibrary
{
    /// <summary>
    /// Embedded catalogue and notices are looked up in this assembly under "Licences/" plus a file
    /// name.
    /// </summary>
    private static readonly Assembly Assembly = typeof(ThirdPartyLicences).Assembly;
    private readonly Dictionary<LicenceComponent, string> _texts = [];

    public IReadOnlyList<LicenceComponent> Components { get; private set; } = [];

    /// <summary>
    /// Throws KeyNotFoundException for a component that did not come from Components.
    /// </summary>
    public string TextFor(LicenceComponent component) => _texts[component];

    public static ThirdPartyLicenceLibrary Load(string? rendererDirectory = null)
    {
        var library = new ThirdPartyLicenceLibrary();
        using var stream = Assembly.GetManifestResourceStream("Licences/catalog.json")
            ?? throw new InvalidDataException("The bundled licence catalogue is missing.");
        var data = ReadCatalogue(stream);
        foreach (var component in data.Components)
        {
            // Add throws on a duplicate key, and that exception is not caught for embedded
            // entries, so it escapes Load.
            library._texts.Add(component, Format(component, data, notice =>
            {
                using var resource = Assembly.GetManifestResourceStream("Licences/" + notice.File)
                    ?? throw new InvalidDataException("A bundled third-party notice is missing.");
                using var reader = new StreamReader(resource);
                return reader.ReadToEnd();
            }));
        }

        // An explicit argument wins over the environment variable. A blank or unset value falls
        // back to "Renderer" under the app base directory.
        var root = rendererDirectory ?? Environment.GetEnvironmentVariable("BELRETOR_PRINT_RENDERER_DIRECTORY");
        var rendererDirectoryPath = string.IsNullOrWhiteSpace(root) ? Path.Combine(AppContext.BaseDirectory, "Renderer") : Path.GetFullPath(root);
        if (Directory.Exists(rendererDirectoryPath))
        {
            try
            {
                var rendererTools = Path.Combine(rendererDirectoryPath, "Contents", "Resources");
                // Notices is looked up under Contents/Resources when that folder exists, otherwise
                // directly in the renderer directory.
                var directory = Directory.Exists(rendererTools) ? Path.Combine(rendererTools, "Notices") : Path.Combine(rendererDirectoryPath, "Notices");
                using var catalogueStream = File.OpenRead(Path.Combine(directory, "catalog.json"));
                var external = ReadCatalogue(catalogueStream);
                // ToArray formats every renderer component before any is added. So a notice
                // failing a check leaves no renderer entries, only the placeholder.
                foreach (var item in external.Components.Select(component => (component, text: Format(component, external, notice =>
                {
                    // The name must already be a bare file name: "sub/a.txt" differs from
                    // GetFileName's "a.txt". The backslash test also catches Windows-style
                    // separators on platforms where GetFileName ignores them.
                    if (notice.File != Path.GetFileName(notice.File) || notice.File.Contains('\\') || !notice.File.EndsWith(".txt", StringComparison.Ordinal))
                        throw new InvalidDataException("A PDF renderer notice has an invalid path.");
                    var file = new FileInfo(Path.Combine(directory, notice.File));
                    // A non-null LinkTarget marks a symbolic link. The size cap is checked before
                    // any bytes are read.
                    if (!file.Exists || file.LinkTarget is not null || file.Length > 2 * 1024 * 1024)
                        throw new InvalidDataException("A PDF renderer notice is missing or invalid.");
                    var bytes = File.ReadAllBytes(file.FullName);
                    // ReadCatalogue accepts hex digits in either case, so the lowercase hash is
                    // compared ignoring case.
                    if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), notice.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A PDF renderer notice changed after its catalogue was created.");
                    return Encoding.UTF8.GetString(bytes);
                }))).ToArray())
                {
                    library._texts.Add(item.component, item.text);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or ArgumentException)
            {
                // The placeholder has no packages or notices, so its text is only the message plus
                // the exception text.
                var failure = new LicenceComponent("PDF renderer notice verification", "Unavailable",
                    "Verification failed", [], []);
                library._texts.Add(failure, "PDF renderer notices could not be verified. Reinstall the complete renderer bundle before distributing the app.\n\n" + exception.Message);
            }
        }

        library.Components = library._texts.Keys.ToArray();
        return library;
    }

    private static string Format(LicenceComponent component, Catalogue data, Func<NoticeFile, string> read)
    {
        var builder = new StringBuilder(component.DisplayName).AppendLine().AppendLine(component.Licence);
        foreach (var package in component.Packages)
        {
            builder.AppendLine().Append(package.Id).Append(' ').AppendLine(package.Version);
            if (!string.IsNullOrWhiteSpace(package.Copyright)) builder.AppendLine(package.Copyright);
        }
        foreach (var file in component.Notices)
        {
            var notice = data.Notices.Single(n => n.File == file);
            builder.AppendLine().AppendLine(notice.File).AppendLine(notice.Source).AppendLine().AppendLine(read(notice));
        }
        return builder.ToString();
    }

    private static Catalogue ReadCatalogue(Stream stream)
    {
        var data = JsonSerializer.Deserialize<Catalogue>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("The bundled licence catalogue is empty.");
        // Schema 1 only, 1 to 500 components and at most 1000 notices. An empty notice list is
        // allowed.
        if (data.SchemaVersion != 1 || data.Components is null || data.Notices is null
            || data.Components.Count is 0 or > 500 || data.Notices.Count > 1000)
            throw new InvalidDataException("The bundled licence catalogue is unsupported.");
        // A null Sha256 fails too, because the null-conditional length is null, which is not 64.
        if (data.Notices.Any(n => n is null || string.IsNullOrWhiteSpace(n.File) || string.IsNullOrWhiteSpace(n.Source)
            || n.Sha256?.Length != 64 || !n.Sha256.All(Uri.IsHexDigit))
            || data.Components.Any(c => c is null || string.IsNullOrWhiteSpace(c.Name) || string.IsNullOrWhiteSpace(c.Version)
            || string.IsNullOrWhiteSpace(c.Licence) || c.Notices is null || c.Packages is null || c.Packages.Any(p => p is null || string.IsNullOrWhiteSpace(p.Id) || string.IsNullOrWhiteSpace(p.Version))))
            throw new InvalidDataException("The bundled licence catalogue is incomplete.");
        // Notice names must be unique by ordinal comparison, and every name a component lists must
        // exist.
        if (data.Notices.Select(n => n.File).Distinct(StringComparer.Ordinal).Count() != data.Notices.Count
            || data.Components.Any(c => string.IsNullOrWhiteSpace(c.Name) || c.Notices.Any(
                file => data.Notices.All(n => n.File != file))))
            throw new InvalidDataException("The bundled licence catalogue has invalid notice references.");
        return data;
    }

    /// <summary>
    /// Deserialized with case-insensitive property names, so "schemaVersion" binds to
    /// SchemaVersion.
    /// </summary>
    private sealed record Catalogue(int SchemaVersion, IReadOnlyList<LicenceComponent> Components,
        IReadOnlyList<NoticeFile> Notices);

    private sealed record NoticeFile(string File, string Source, string Sha256);
}

public sealed record LicenceComponent(
    string Name,
    string Version,
    string Licence,
    IReadOnlyList<LicencePackage> Packages,
    IReadOnlyList<string> Notices)
{
    /// <summary>
    /// Name "Foo" and Version "1.2" give "Foo · 1.2". ToString returns the same string.
    /// </summary>
    public string DisplayName => Name + " · " + Version;

    public override string ToString() => DisplayName;
}

public sealed record LicencePackage(string Id, string Version, string? Copyright);
