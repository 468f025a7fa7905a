using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

/// <summary>
/// The parsed chapters of an import plus where they should go.
/// SeriesId may be null.
/// </summary>
public sealed record CommitImportRequest(
    string Title,
    IReadOnlyList<CommitImportChapterRequest> Chapters,
    Guid? SeriesId = null,
    string? Format = null,
    IReadOnlyList<ImportPreviewBibleDto>? Bible = null,
    string? CoverFileName = null,
    string? CoverContentType = null,
    string? CoverBase64 = null,
    string? IsbnEbook = null,
    string? IsbnPrint = null,
    string? AuthorBio = null,
    string? AuthorWebsite = null,
    string? AuthorPhotoBase64 = null,
    string? AuthorPhotoContentType = null,
    ImportStyleDto? Style = null,
    IReadOnlyList<ImportImageDto>? Images = null);
