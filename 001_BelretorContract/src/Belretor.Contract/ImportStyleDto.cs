using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

/// <summary>The model's book style profile (derived from the preset +
/// extracted document styles).</summary>
public sealed record ImportStyleDto(
    string Preset, string BodyFont, string HeadingFont,
    decimal BodySizePt, decimal LineHeight, string Alignment, string PageSize,
    decimal MarginTopIn, decimal MarginBottomIn, decimal MarginInsideIn, decimal MarginOutsideIn,
    bool ShowChapterNumber, bool ShowChapterTitle, bool DropCap, string SceneBreakGlyph,
    string RunningHeader, string RunningFooter, string PaperStock, string ChapterOpener,
    bool SpecialBlocks, string ExtraCss,
    string StyleMode, string? EbookCss,
    IReadOnlyDictionary<string, BookStyleType> Elements,
    IReadOnlyList<ImportStyleFontDto> Fonts,
    string Summary);

/// <summary>A custom font the model provided (uploaded, or resolved from Google
/// Fonts when the model returns a Google family name).</summary>
public sealed record ImportStyleFontDto(string Family, string Source, string? GoogleFamily, IReadOnlyList<ImportStyleFaceDto> Faces);
