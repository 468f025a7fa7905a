using System.Text.RegularExpressions;
using System.Text.Json;

namespace Belretor.Domain.Distribution;

/// <summary>
/// The desktop self-update feed: validation of one release and the installers it names under
/// <c>desktop-releases/</c>.
/// </summary>
public static partial class DesktopReleases
{
    public const int MaximumManifestBytes = 65536;
    public const string ObjectPrefix = "desktop-releases/";
    public const string DownloadPage = "https://product.example/downloads";
    public const string FeedUrl = "https://product.example/downloads/stable.json";
    public const string AppcastUrl = "https://product.example/downloads/appcast.xml";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    [GeneratedRegex(@"\A(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,4})\z")]
    private static partial Regex VersionPattern();

    /// <summary>Parses the shared product version: dotted decimal integers with no leading zeroes, each within its own bound (major at most 255, minor at most 255, build at most 65535).</summary>
    public static bool TryVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        // The pattern fixes three parts with no leading zeroes, but "999" still fits its digit
        // count, so the numeric bounds are checked separately.
        if (text is null || !VersionPattern().IsMatch(text) || !Version.TryParse(text, out var parsed)
            || parsed.Major > 255 || parsed.Minor > 255 || parsed.Build > 65535)
        {
            return false;
        }

        version = parsed;
        return true;
    }

    public static string FileName(string version, string rid, string format) =>
        $"Belretor-{version}-{rid}.{format}";

    public static bool ValidFileName(string version, string fileName)
    {
        if (!TryVersion(version, out _))
        {
            return false;
        }
        var prefix = $"Belretor-{version}-";
        if (!fileName.StartsWith(prefix, StringComparison.Ordinal)) return false;
        var suffix = fileName[prefix.Length..];
        return InstallerSuffixPattern().IsMatch(suffix);
    }

    public static bool ValidTarget(string? rid, string? format) => (rid, format) switch
    {
        ("osx-arm64" or "osx-x64", "dmg") => true,
        ("win-arm64" or "win-x64", "exe") => true,
        ("linux-arm64" or "linux-x64", "deb" or "rpm" or "pkg.tar.zst") => true,
        _ => false
    };

    /// <summary>A release as the feed holds it: schema 1, a well-formed version, a publish date, bounded notes,
    /// and one to twelve assets with distinct targets, byte-exact filenames and well-formed asset facts.</summary>
    public static bool IsValid(DesktopRelease? release)
    {
        if (release is null || release.SchemaVersion != 1 || !TryVersion(release.Version, out _)
            || release.PublishedAt == default || release.Notes is null
            || release.Notes.Length > 12000 || release.Assets is not { Count: >= 1 and <= 12 } assets)
        {
            return false;
        }
        var targets = new HashSet<string>(StringComparer.Ordinal);
        // Add comes last in the chain, so only an otherwise valid asset claims its rid/format
        // pair. A repeated pair makes Add return false, and the release fails.
        return assets.All(asset => asset is not null && ValidTarget(asset.Rid, asset.Format)
            && asset.FileName == FileName(release.Version, asset.Rid, asset.Format)
            && asset.Size is > 0 and <= 2_000_000_000
            && asset.Sha256 is not null && HashPattern().IsMatch(asset.Sha256)
            && (asset.EdSignature is null || ValidEdSignature(asset.EdSignature))
            && targets.Add($"{asset.Rid}/{asset.Format}"));
    }

    /// <summary>A well-formed ed25519 signature: 64 raw bytes in strict base64, so it re-encodes byte for byte.</summary>
    public static bool ValidEdSignature(string? signature)
    {
        if (signature is null || signature.Length != 88) return false;
        Span<byte> raw = stackalloc byte[64];
        // The 88-character length is exactly 64 bytes in padded base64. Re-encoding and comparing
        // rejects any other spelling of the same bytes, such as nonzero trailing bits.
        return Convert.TryFromBase64String(signature, raw, out var written) && written == 64
            && Convert.ToBase64String(raw) == signature;
    }

    public static DesktopRelease? Parse(byte[] bytes)
    {
        // The size limit is checked before parsing, so an oversized body is never deserialized.
        if (bytes.Length > MaximumManifestBytes) return null;
        try
        {
            var release = JsonSerializer.Deserialize<DesktopRelease>(bytes, Json);
            // A JSON "null" body deserializes to null, which IsValid rejects.
            return IsValid(release) ? release : null;
        }
        catch (JsonException)
        {
            // Malformed JSON returns null, the same result as a well-formed but invalid release.
            return null;
        }
    }

    [GeneratedRegex(@"\A[a-f0-9]{64}\z")]
    private static partial Regex HashPattern();

    /// <summary>
    /// The pairs listed here must match the ValidTarget table.
    /// </summary>
    [GeneratedRegex(@"\A(?:osx-(?:arm64|x64)\.dmg|win-(?:arm64|x64)\.exe|linux-(?:arm64|x64)\.(?:deb|rpm|pkg\.tar\.zst))\z")]
    private static partial Regex InstallerSuffixPattern();
}
