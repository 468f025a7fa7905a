using System;
using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>Where a book cover came from.</summary>
public static class BookCoverSources
{
    public const string Upload = "upload";

    /// <summary>Made with Imagine.</summary>
    public const string Imagine = "imagine";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(new[] { Upload, Imagine }, StringComparer.Ordinal);

    public static bool IsValid(string value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);
}

/// <summary>How an uploaded or generated asset earns its place.</summary>
public static class BookAssetKinds
{
    /// <summary>Cover art. The author picks one.</summary>
    public const string CoverCandidate = "cover_candidate";
    public const string Inline = "inline";
    public const string Extra = "extra";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(new[] { CoverCandidate, Inline, Extra }, StringComparer.Ordinal);

    public static bool IsValid(string value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);
}

/// <summary>Image types Belretor will store as a cover.</summary>
public static class CoverImageTypes
{
    public const string Jpeg = "image/jpeg";
    public const string Png = "image/png";
    public const string Webp = "image/webp";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(new[] { Jpeg, Png, Webp }, StringComparer.OrdinalIgnoreCase);

    public static bool IsAllowed(string? contentType) => !string.IsNullOrWhiteSpace(contentType) && All.Contains(contentType);
}

/// <summary>
/// Pure cover rules: validation, content detection, and the disclosure text a
/// generated cover carries. The API may still reject a file it cannot decode.
/// </summary>
public static class CoverRules
{
    /// <summary>20 MB. Photos from a phone run large; 20 MB is a forgiving ceiling.</summary>
    public const int MaxUploadBytes = 20 * 1024 * 1024;

    /// <summary>Written next to a cover that came from Imagine.</summary>
    public const string GeneratedDisclosure =
        "This cover was generated with Belretor. Disclose AI art to a store if that store requires it. The manuscript is still the author’s.";

    /// <summary>
    /// Null when the bytes are acceptable. Otherwise a sentence for the author.
    /// </summary>
    public static string? ValidateUpload(byte[]? bytes, string? fileName, string? contentType)
    {
        if (bytes is null || bytes.Length == 0)
        {
            return "Choose a JPEG, PNG, or WebP image.";
        }

        if (bytes.Length > MaxUploadBytes)
        {
            return "That image is larger than 20 MB.";
        }

        // Extension is not trusted on its own — sniff the signature.
        if (DetectContentType(bytes, fileName, contentType) is null)
        {
            return "Use a JPEG, PNG, or WebP. Upload works without Imagine.";
        }

        return null;
    }

    /// <summary>
    /// The type we will store. The file name and the client's declared type
    /// are ignored; the magic bytes decide (a PNG misnamed .jpg is still a PNG).
    /// </summary>
    public static string? DetectContentType(byte[] bytes, string? fileName = null, string? declared = null)
    {
        if (LooksJpeg(bytes)) return CoverImageTypes.Jpeg;
        if (LooksPng(bytes)) return CoverImageTypes.Png;
        if (LooksWebp(bytes)) return CoverImageTypes.Webp;
        return null;
    }

    /// <summary>File extension to save under for a stored content type.</summary>
    public static string Extension(string contentType) => contentType switch
    {
        CoverImageTypes.Jpeg => "jpg",
        CoverImageTypes.Webp => "webp",
        _ => "png",
    };

    /// <summary>The disclosure string for a cover, empty if none is owed.</summary>
    public static string Disclosure(string? source) =>
        source == BookCoverSources.Imagine ? GeneratedDisclosure : "";

    // JPEG: FF D8 FF.
    public static bool LooksJpeg(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;

    // PNG: 89 50 4E 47 0D 0A 1A 0A.
    public static bool LooksPng(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 8 &&
        bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 &&
        bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A;

    // WEBP: RIFF .... WEBP.
    public static bool LooksWebp(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 12 &&
        bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 &&
        bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50;
}
