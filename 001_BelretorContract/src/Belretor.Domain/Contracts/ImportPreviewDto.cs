using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

/// <summary>
/// Preview of feladat: a fájl szétdarabolva fejezetekre + cover jelöltek +
/// bibliai idézetek figyelmeztetéssel. A felhasználó ebből dönt.
/// </summary>
public sealed record ImportPreviewDto(
    string Title,
    string Format,                     // "docx" | "epub" | "markdown"
    string Warning,
    IReadOnlyList<ImportPreviewChapterDto> Chapters,
    IReadOnlyList<ImportCoverCandidateDto> Covers,
    IReadOnlyList<ImportPreviewBibleDto> Bible,
    string ImageWarning,
    int IncludedCount,
    int ExcludedCount,
    string? IsbnEbook = null,          // a fájlban található ISBN-ek
    string? IsbnPrint = null,
    string? AuthorBio = null,          // 1.5: szerző-mező autofill (előnézetből szerkeszthető)
    string? AuthorWebsite = null,
    string? AuthorPhotoBase64 = null,
    string? AuthorPhotoContentType = null,
    ImportStyleDto? Style = null,        // 1.6: feladat kinyerte kiadói arculat (null = nem értelmezhető)
    IReadOnlyList<ImportImageDto>? Images = null);   // 1.6: kinyerhető képek (illusztráció-pool)
