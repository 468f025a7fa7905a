using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Belretor.Domain;

public sealed record BookStyleFontFace(int Weight, bool Italic, string StorageKey, string FileName, string Format);

/// <summary>
/// One uploaded font <i>file</i>, still in hand.
/// </summary>
public sealed record BookStyleFontFile(
    string Family, int Weight, bool Italic, byte[] Bytes, string Format);

/// <summary>
/// A font face together with its bytes. <c>Weight</c>/<c>Italic</c> mean exactly
/// what <see cref="BookStyleFontFace"/>'s do.
/// </summary>
public sealed record FetchedFontFace(int Weight, bool Italic, byte[] Bytes, string Format);

/// <summary>
/// Pure rules for uploaded OFL fonts on a book — validation, naming, and the serialised storage
/// shape. No I/O.
/// </summary>
public static partial class BookFontRules
{
    /// <summary>Upload ceiling per file: 2 MB.</summary>
    public const int MaxUploadBytes = 2 * 1024 * 1024;
    public const int MaxFamiliesPerBook = 16;
    public const int MaxFacesPerFamily = 8;
    public const int MaxFamilyLength = 64;

    public static string? ValidateUpload(byte[] bytes, string fileName, string family,
        int existingFamilies, int existingFaces)
    {
        if (!IsSafeFamilyName(family))
            return "Name the font family with letters, numbers, and spaces (64 characters or fewer).";
        if (bytes is null || bytes.Length == 0) return "Choose a TrueType or OpenType font file.";
        if (bytes.Length > MaxUploadBytes) return "That font is larger than 2 MB.";
        if (DetectFormat(bytes, fileName) is null)
            return "Use a .ttf or .otf file. WOFF2 is not accepted — the print PDF needs a TrueType face.";
        if (existingFamilies >= MaxFamiliesPerBook)
            return $"This book already has the maximum number of added fonts.";
        if (existingFaces >= MaxFacesPerFamily)
            return "This family already has the maximum number of faces.";
        return null;
    }

    public static string? DetectFormat(byte[] bytes, string? fileName = null) =>
        LooksTtf(bytes) ? "ttf" : LooksOtf(bytes) ? "otf" : null;

    public static bool LooksTtf(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 4 &&
        ((bytes[0] == 0 && bytes[1] == 1 && bytes[2] == 0 && bytes[3] == 0) || // 1.0 TrueType
         (bytes[0] == (byte)'t' && bytes[1] == (byte)'r' && bytes[2] == (byte)'u' && bytes[3] == (byte)'e'));

    public static bool LooksOtf(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 4 && bytes[0] == (byte)'O' && bytes[1] == (byte)'T' &&
        bytes[2] == (byte)'T' && bytes[3] == (byte)'O';

    /// <summary>
    /// Only TrueType/OpenType embed in the print PDF.
    /// </summary>
    public static bool CanEmbedInPdf(string? format) => format is "ttf" or "otf";

    /// <summary>
    /// Letters, digits, spaces, and common punctuation. No double quote, angle bracket, backslash,
    /// semicolon, brace, parenthesis, slash, ampersand or backtick. Control characters and
    /// surrogates never.
    /// </summary>
    public static bool IsSafeFamilyName(string family)
    {
        var name = (family ?? "").Trim();
        if (name.Length == 0 || name.Length > MaxFamilyLength) return false;
        foreach (var c in name)
        {
            if (char.IsControl(c) || char.IsSurrogate(c)) return false;
            if (c is '"' or '<' or '>' or '&' or '(' or ')' or '/' or '\\' or '`' or
                ';' or '{' or '}')
                return false;
        }
        return true;
    }

    public static readonly System.Text.Json.JsonSerializerOptions FaceJson = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>An empty or unreadable column is "no extra families" — never an exception.</summary>
    public static IReadOnlyList<BookStyleFontFace> ParseFaces(string? json)
    {
        if (string.IsNullOrWhiteSpace(json) || json == "[]") return [];
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<BookStyleFontFace>>(json, FaceJson) ?? [];
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }

    public static string SerialiseFaces(IEnumerable<BookStyleFontFace> faces) =>
        System.Text.Json.JsonSerializer.Serialize(faces.ToList(), FaceJson);

    /// <summary>
    /// "PublicSans-Bold.ttf" → "PublicSans". The suffix cut is a convenience, not an authority:
    /// a name we cannot make safe is left blank for the author to type.
    /// </summary>
    public static string FamilyFromFileName(string? fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName ?? "");
        if (string.IsNullOrWhiteSpace(stem)) return "";
        // Cut at the first separated weight/style keyword; a stem without one is kept whole.
        var cleaned = FaceSuffix().Replace(stem.Replace('_', ' '), " ").Trim();
        return IsSafeFamilyName(cleaned) ? cleaned : "";
    }

    public static int GuessWeight(string? fileName)
    {
        var f = (fileName ?? "").ToLowerInvariant();
        if (f.Contains("black") || f.Contains("heavy")) return 900;
        if (f.Contains("extrabold") || f.Contains("extra-bold") || f.Contains("ultrabold")) return 800;
        if (f.Contains("semibold") || f.Contains("semi-bold") || f.Contains("demi")) return 600;
        if (f.Contains("bold")) return 700;
        if (f.Contains("medium")) return 500;
        if (f.Contains("light")) return 300;
        if (f.Contains("thin") || f.Contains("hairline")) return 100;
        return 400;
    }

    public static bool GuessItalic(string? fileName)
    {
        var f = (fileName ?? "").ToLowerInvariant();
        return f.Contains("italic") || f.Contains("oblique");
    }

    /// <summary>
    /// A separator followed by a style keyword, in any casing, and everything after it.
    /// </summary>
    [GeneratedRegex(@"[\s\-_]+(regular|italic|oblique|bold|semibold|semi-bold|medium|light|thin|black|variable|wght).*$",
        RegexOptions.IgnoreCase)]
    private static partial Regex FaceSuffix();
}
