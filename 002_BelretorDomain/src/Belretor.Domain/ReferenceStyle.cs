/*
 * Holds an imported style profile and converts it three ways: from the transport DTO, back to that
 * DTO, and into a normalised BookStyle entity for one book. Elements travels as a structured value
 * in the DTO but is kept here as a serialised string, so FromDto serialises it and ToDto parses it
 * back with BookStyleElements. Fonts and Summary exist only on this record and its DTO.
 */
namespace Belretor.Domain;

using System.Text.Json;
using Belretor.Domain.Contracts;
using Belretor.Domain.Entities;

/// <summary>
/// The design-system profile, built from Google Fonts and user uploads; the rest of
/// the app sees a BookStyle projection of it.
/// </summary>
public sealed record ImportStyle(
    string Preset, string BodyFont, string HeadingFont, decimal BodySizePt,
    decimal LineHeight, string Alignment, string PageSize, decimal MarginTopIn,
    decimal MarginBottomIn, decimal MarginInsideIn, decimal MarginOutsideIn,
    bool ShowChapterNumber, bool ShowChapterTitle, bool DropCap,
    string SceneBreakGlyph, string RunningHeader, string RunningFooter,
    string PaperStock, string ChapterOpener, bool SpecialBlocks, string ExtraCss,
    string StyleMode, string EbookCss, string Elements,
    IReadOnlyList<ImportStyleFont> Fonts, string Summary)
{
    /// <summary>
    /// Copies every style setting onto a new BookStyle, stamps it with the caller's timestamp and
    /// passes it through BookStyleRules.Normalise, so the caller gets the normalised result rather
    /// than the raw values. Fonts and Summary are not set on the entity.
    /// </summary>
    public BookStyle ToBookStyle(Guid bookId, DateTimeOffset now) => BookStyleRules.Normalise(
        new BookStyle
        {
            BookId = bookId,
            Preset = Preset, BodyFont = BodyFont, HeadingFont = HeadingFont,
            BodySizePt = BodySizePt, LineHeight = LineHeight, Alignment = Alignment,
            PageSize = PageSize, MarginTopIn = MarginTopIn, MarginBottomIn = MarginBottomIn,
            MarginInsideIn = MarginInsideIn, MarginOutsideIn = MarginOutsideIn,
            ShowChapterNumber = ShowChapterNumber, ShowChapterTitle = ShowChapterTitle,
            DropCap = DropCap, SceneBreakGlyph = SceneBreakGlyph,
            RunningHeader = RunningHeader, RunningFooter = RunningFooter,
            PaperStock = PaperStock, ChapterOpener = ChapterOpener,
            SpecialBlocks = SpecialBlocks, ExtraCss = ExtraCss,
            StyleMode = StyleMode, EbookCss = EbookCss, Elements = Elements,
            UpdatedAt = now,
        });

    /// <summary>
    /// Builds the transport shape, parsing the stored Elements string back into its structured
    /// form. Fonts and each font's faces are copied into freshly built lists of new DTO records, so
    /// the result shares no list with this record.
    /// </summary>
    public ImportStyleDto ToDto() => new(
        Preset, BodyFont, HeadingFont, BodySizePt, LineHeight, Alignment,
        PageSize, MarginTopIn, MarginBottomIn, MarginInsideIn, MarginOutsideIn,
        ShowChapterNumber, ShowChapterTitle, DropCap, SceneBreakGlyph,
        RunningHeader, RunningFooter, PaperStock, ChapterOpener, SpecialBlocks,
        ExtraCss, StyleMode, EbookCss,
        BookStyleElements.Parse(Elements),
        Fonts.Select(f => new ImportStyleFontDto(
            f.Family, f.Source, f.GoogleFamily,
            f.Faces.Select(face => new ImportStyleFaceDto(face.Weight, face.Italic, face.FileName, face.Format, face.Base64)).ToList())).ToList(),
        Summary);

    /// <summary>
    /// A null DTO gives null. A missing ExtraCss or EbookCss becomes "" and a missing StyleMode
    /// becomes "standard". Null Fonts, or null Faces on a font, become empty lists, while the other
    /// fields are taken as given.
    /// </summary>
    public static ImportStyle? FromDto(ImportStyleDto? dto) => dto is null ? null : new(
        dto.Preset, dto.BodyFont, dto.HeadingFont, dto.BodySizePt, dto.LineHeight,
        dto.Alignment, dto.PageSize, dto.MarginTopIn, dto.MarginBottomIn,
        dto.MarginInsideIn, dto.MarginOutsideIn, dto.ShowChapterNumber,
        dto.ShowChapterTitle, dto.DropCap, dto.SceneBreakGlyph, dto.RunningHeader,
        dto.RunningFooter, dto.PaperStock, dto.ChapterOpener, dto.SpecialBlocks,
        dto.ExtraCss ?? "",
        dto.StyleMode ?? "standard",
        dto.EbookCss ?? "",
        BookStyleElements.Serialise(dto.Elements),
        (dto.Fonts ?? []).Select(f => new ImportStyleFont(
            f.Family, f.Source, f.GoogleFamily,
            (f.Faces ?? []).Select(face => new ImportStyleFaceDto(face.Weight, face.Italic, face.FileName, face.Format, face.Base64)).ToList())).ToList(),
        dto.Summary);
}

/// <summary>One font (Google family or user upload) with its loaded faces.</summary>
public sealed record ImportStyleFont(
    string Family, string Source, string GoogleFamily,
    IReadOnlyList<ImportStyleFaceDto> Faces);
