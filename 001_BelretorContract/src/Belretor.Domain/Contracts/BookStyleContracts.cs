/*
 * Two immutable records carry one book's style as a single snapshot: fonts, sizes, page size, four
 * decimal margins, chapter and header options, CSS strings, an update time, keyed element entries
 * and a font list whose entries hold their own faces.
 */
namespace Belretor.Domain.Contracts;

public sealed record BookStyleDto(
    Guid BookId,
    string Preset,
    string BodyFont,
    string HeadingFont,
    decimal BodySizePt,
    decimal LineHeight,
    string Alignment,
    string PageSize,
    decimal MarginTopIn,
    decimal MarginBottomIn,
    decimal MarginInsideIn,
    decimal MarginOutsideIn,
    bool ShowChapterNumber,
    bool ShowChapterTitle,
    bool DropCap,
    string SceneBreakGlyph,
    string RunningHeader,
    string RunningFooter,
    string PaperStock,
    string ChapterOpener,
    bool SpecialBlocks,
    string ExtraCss,
    string StyleMode,
    string EbookCss,
    DateTimeOffset UpdatedAt,
    IReadOnlyDictionary<string, BookStyleType> Elements,
    IReadOnlyList<BookStyleFontDto> Fonts);

/// <summary>
/// Record equality compares Faces by list reference, not by the faces it contains.
/// </summary>
public sealed record BookStyleFontDto(
    Guid Id,
    string Family,
    string Source,
    IReadOnlyList<BookStyleFaceDto> Faces,
    bool Cached);
