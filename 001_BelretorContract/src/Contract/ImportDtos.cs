namespace Belretor.Domain.Contracts;

/// <summary>One embedded font face from an imported book, with its file content as base64.</summary>
public sealed record ImportStyleFaceDto(
    int Weight,
    bool Italic,
    string FileName,
    string Format,
    string Base64);

/// <summary>A glance at one chapter of a parsed book before import, with its word count and excerpt.</summary>
public sealed record ImportPreviewChapterDto(
    int Index,
    string Title,
    int? Number,
    string Role,
    bool Included,
    int WordCount,
    string Excerpt,
    string BodyMarkdown);

/// <summary>A bundled image a book references, with its content as base64.</summary>
public sealed record ImportImageDto(
    string FileName,
    string ContentType,
    string Base64,
    bool IsLikelyCover,
    string Kind);

/// <summary>An image offered as a possible cover, with its content as a data URL.</summary>
public sealed record ImportCoverCandidateDto(
    int Index,
    string FileName,
    string ContentType,
    string DataUrl,
    bool IsLikelyCover);
