/*
 * Declares a positional record that pairs a tool name and a status with optional typography, page
 * layout, chapter styling and CSS settings.
 */
using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>
/// Only Tool is required. Status starts as "pending", and every other member defaults to null, so a
/// caller sets only the values it supplies. Record equality compares Elements by dictionary
/// reference, not by its entries.
/// </summary>
public sealed record StyleTalkAction(
    string Tool, string Status = "pending", string? Preset = null,
    string? BodyFont = null, string? HeadingFont = null, decimal? BodySizePt = null, decimal? LineHeight = null,
    string? Alignment = null, string? PageSize = null, decimal? MarginTopIn = null,
    decimal? MarginBottomIn = null, decimal? MarginInsideIn = null, decimal? MarginOutsideIn = null,
    bool? ShowChapterNumber = null, bool? ShowChapterTitle = null, bool? DropCap = null,
    string? SceneBreakGlyph = null, string? RunningHeader = null, string? RunningFooter = null,
    string? PaperStock = null, string? ChapterOpener = null, bool? SpecialBlocks = null,
    string? ExtraCss = null, string? ExtraCssMode = null, string? StyleMode = null,
    string? EbookCss = null, string? Family = null, string? Summary = null,
    IReadOnlyDictionary<string, BookStyleType>? Elements = null);
