namespace Belretor.Domain.Contracts;

/// <summary>
/// One loaded face for the font-picker previews: a Weight at an upright or italic
/// (<paramref name="Italic"/>) slant.
/// </summary>
public sealed record BookStyleFaceDto(int Weight, bool Italic);

/// <summary>
/// Request to add a Google Fonts family to the font catalog.
/// </summary>
public sealed record AddGoogleFontRequest(string Family);

/// <summary>
/// Print typography settings for a book: preset and fonts, body size and line height, alignment,
/// page size, margins in inches, chapter number/title, drop cap, scene break and running
/// header/footer, optional per-element styles, paper stock, chapter opener, special blocks,
/// and optional extra CSS, style mode and ebook CSS.
/// </summary>
public sealed record UpdateBookStyleRequest(
    string Preset, string BodyFont, string HeadingFont,
    decimal BodySizePt, decimal LineHeight, string Alignment, string PageSize,
    decimal MarginTopIn, decimal MarginBottomIn, decimal MarginInsideIn, decimal MarginOutsideIn,
    bool ShowChapterNumber, bool ShowChapterTitle, bool DropCap,
    string SceneBreakGlyph, string? RunningHeader, string RunningFooter,
    System.Collections.Generic.IReadOnlyDictionary<string, BookStyleType>? Elements = null,
    string? PaperStock = null, string? ChapterOpener = null, bool SpecialBlocks = false,
    string? ExtraCss = null,
    string? StyleMode = null,
    string? EbookCss = null);
