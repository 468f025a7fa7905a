/*
 * Holds the fixed option sets for a book's print and ebook styling, and the rules that build,
 * check, tidy and hash a BookStyle. Each option class pairs string constants with a validity test
 * and a display label. Some also have a canonical form or CSS value, and those canonical forms
 * fold unknown input to a default instead of rejecting it. BookStyleRules.FromPreset seeds a
 * style, Validate reports the first problem as a user-facing message, and Normalise rounds, trims
 * and canonicalises fields. SourceHash runs Normalise and then hashes every proof input, and
 * IsStale compares that hash with a stored one to decide whether a cached preview must be rebuilt.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

public static class BookStyleAlignments
{
    public const string Justified = "justified";
    public const string Rag = "rag";

    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal) { Justified, Rag };

    /// <summary>
    /// A null, blank or differently cased value fails because the set compares ordinally, so
    /// "Justified" is rejected while "justified" passes.
    /// </summary>
    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    /// <summary>
    /// Unknown values fall through to themselves, so a stray stored value still shows something
    /// rather than an empty label.
    /// </summary>
    public static string Label(string value) => value switch
    {
        Justified => "Justified",
        Rag => "Rag",
        _ => value ?? string.Empty,
    };

    /// <summary>
    /// Any value other than exactly "justified" maps to CSS left alignment, including "rag", an
    /// unknown string or a differently cased "Justified".
    /// </summary>
    public static string Css(string value) => value == Justified ? "justify" : "left";
}

public static class BookStylePageSizes
{
    public const string Pocket = "5x8";
    public const string Digest = "5.5x8.5";
    public const string Trade = "6x9";
    public const string A5 = "a5";

    public static readonly IReadOnlyList<string> All = [Pocket, Digest, Trade, A5];

    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value, StringComparer.Ordinal);

    public static string Label(string value) => value switch
    {
        Pocket => "5 × 8",
        Digest => "5.5 × 8.5",
        Trade => "6 × 9",
        A5 => "A5",
        _ => value ?? string.Empty,
    };

    /// <summary>
    /// Any unrecognised string lands on the default arm along with Digest and gets 5.5 × 8.5
    /// inches, so an invalid stored page size still previews at a usable size.
    /// </summary>
    public static (decimal Width, decimal Height) Inches(string value) => value switch
    {
        Pocket => (5m, 8m),
        Trade => (6m, 9m),
        A5 => (5.83m, 8.27m),
        _ => (5.5m, 8.5m),
    };
}

public static class PackFormats
{
    /// Paper layout with margins and running heads.
    public const string Print = "print";

    /// A re-flowable ebook layout.
    public const string Ebook = "ebook";

    public static readonly IReadOnlyList<string> All = [Print, Ebook];

    /// Unknown or absent values are treated as Print, never rejected.
    public static bool IsEbook(string? value) =>
        string.Equals(value, Ebook, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any casing of "ebook" becomes the constant, and everything else becomes "print", including
    /// null: "EBOOK" gives "ebook" and "pdf" gives "print".
    /// </summary>
    public static string Canonical(string? value) => IsEbook(value) ? Ebook : Print;

    public static string Label(string? value) => IsEbook(value) ? "Ebook" : "Print";

    /// Inches, as [preview width, preview height] — the artifact preview only.
    public static (decimal Width, decimal Height) PreviewInches(BookStyle style, string? format) =>
        IsEbook(format) ? (EbookWidthIn, EbookHeightIn) : BookStylePageSizes.Inches(style.PageSize);

    /// <summary>
    /// Ebook previews use this fixed 4.5 × 6 inch frame, whatever page size the style picks.
    /// </summary>
    public static readonly decimal EbookWidthIn = 4.5m;
    public static readonly decimal EbookHeightIn = 6m;

    /// The reader view is re-flowable, so the proof's body size is scaled up by 1.3
    /// and held between 13.5 and 18 pt to stay readable.
    public static decimal ReaderBodyPt(decimal bodySizePt)
    {
        // For 11 pt, 11 × 1.3 = 14.3 is inside the range and is returned as is. For 10 pt, 13.0 is
        // raised to 13.5, and for 15 pt, 19.5 is cut to 18.
        var size = bodySizePt * 1.3m;
        if (size < 13.5m) size = 13.5m;
        if (size > 18m) size = 18m;
        // Round uses the default to-even midpoint rule, so a product of exactly 14.25 becomes 14.2
        // rather than 14.3.
        return decimal.Round(size, 1);
    }

    /// <summary>
    /// This only raises the value: 1.2 becomes 1.45 and 2.0 stays 2.0, with no upper clamp here.
    /// </summary>
    public static decimal ReaderLineHeight(decimal lineHeight) => lineHeight < 1.45m ? 1.45m : lineHeight;
}

public static class BookStylePaper
{
    public const string Cream = "cream";
    public const string White = "white";

    public static readonly IReadOnlyList<string> All = [Cream, White];

    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value, StringComparer.Ordinal);

    /// <summary>
    /// The fold is case-insensitive, so "WHITE" becomes white. Null, blank or any other value
    /// becomes cream, which means a bad stored value renders on cream instead of failing.
    /// </summary>
    public static string Canonical(string? value) => string.Equals(value, White, StringComparison.OrdinalIgnoreCase) ? White : Cream;

    public static string Label(string value) => value == White ? "White" : "Cream";

    /// <summary>
    /// The hex colour here and the Rgb triple below describe the same two colours (f4 ef e6 is 244,
    /// 239, 230). Both go through Canonical, so unknown input gets cream in either form.
    /// </summary>
    public static string Css(string value) => Canonical(value) == White ? "#ffffff" : "#f4efe6";

    public static (byte Red, byte Green, byte Blue) Rgb(string value) => Canonical(value) == White
        ? ((byte)255, (byte)255, (byte)255)
        : ((byte)244, (byte)239, (byte)230);
}

public static class BookStyleOpeners
{
    public const string Inline = "inline";
    public const string TitlePage = "title_page";

    public static readonly IReadOnlyList<string> All = [Inline, TitlePage];

    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value, StringComparer.Ordinal);

    /// <summary>
    /// Only a case-insensitive match of "title_page" is kept. Everything else becomes inline, null
    /// included, and that folded value is what OwnsPage tests.
    /// </summary>
    public static string Canonical(string? value) => string.Equals(value, TitlePage, StringComparison.OrdinalIgnoreCase) ? TitlePage : Inline;

    public static string Label(string value) => value == TitlePage ? "Own page" : "Inline";

    public static bool OwnsPage(string? value) => Canonical(value) == TitlePage;
}

public static class BookStyleExtraCss
{
    /// <summary>
    /// The same cap serves Sanitise's cut and Validate's length checks for both print and ebook
    /// CSS.
    /// </summary>
    public const int MaxLength = 64_000;

    /// Stored CSS may contain scope selectors and property blocks; HTML tags stay escaped.
    public static string Sanitise(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        // Trimming comes before the length cap, so the 64,000-character limit counts only trimmed
        // text, and longer input is cut rather than rejected.
        var text = value.Trim();
        if (text.Length > MaxLength)
        {
            text = text[..MaxLength];
        }
        string previous;
        // The loop repeats until a pass changes nothing, because deleting one token can splice its
        // neighbours into another. For example, "javajavascript:script:" loses its inner match on
        // the first pass and becomes "javascript:", which only the second pass removes. Each
        // change shortens the text, so the loop ends.
        do
        {
            previous = text;
            text = text.Replace("javascript:", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("expression(", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("@import", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("-moz-binding", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("behavior:", string.Empty, StringComparison.OrdinalIgnoreCase);
        }
        while (!string.Equals(text, previous, StringComparison.Ordinal));
        // Escaping runs last so it sees the text after every removal, and this result is what
        // Normalise stores for both print and ebook CSS.
        return BookStyleCss.EscapeStyleText(text);
    }

    /// Previews on screen as well as print — this widens the `@media print`
    /// wrapper, and does nothing else to the CSS.
    public static string ForScreenPreview(string? css)
    {
        // Sanitise runs first, so callers can pass raw stored text.
        var text = Sanitise(css);
        if (text.Length == 0)
        {
            return text;
        }
        // The match is case-insensitive, so "@MEDIA PRINT {" becomes "@media print, screen {" and
        // print-only rules also apply on screen. CSS without that wrapper comes back unchanged.
        return text.Replace("@media print", "@media print, screen", StringComparison.OrdinalIgnoreCase);
    }
}

public static class BookStyleRunningMatter
{
    public const string None = "none";
    public const string Title = "title";
    public const string Author = "author";
    public const string TitleAuthor = "title_author";
    public const string Page = "page";

    public static readonly IReadOnlyList<string> All = [None, Title, Author, TitleAuthor, Page];

    /// <summary>
    /// Header and footer share this set, and matching is exact and case-sensitive.
    /// </summary>
    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value, StringComparer.Ordinal);

    public static string Label(string value) => value switch
    {
        None => "None",
        Title => "Title",
        Author => "Author",
        TitleAuthor => "Title and author",
        Page => "Page",
        _ => value ?? string.Empty,
    };
}

public static class BookStyleRules
{
    /// <summary>
    /// Compact and trade paperback use this glyph; manuscript sets its own.
    /// </summary>
    public const string DefaultSceneBreak = "* * *";
    public const int MaxSceneBreakLength = 24;
    /// <summary>
    /// Validate interpolates these limits into its messages as written, so "8" and "18" appear in
    /// the body-size text.
    /// </summary>
    public static readonly decimal MinBodySizePt = 8m;
    public static readonly decimal MaxBodySizePt = 18m;
    public static readonly decimal MinLineHeight = 1.0m;
    public static readonly decimal MaxLineHeight = 2.5m;
    /// 1/4" — the lowest a custom margin can go.
    public static readonly decimal MinMarginIn = 0.25m;
    public static readonly decimal MaxMarginIn = 2.0m;

    /// <summary>
    /// A new book starts from the trade paperback preset.
    /// </summary>
    public static BookStyle Default(Guid bookId, DateTimeOffset now) => FromPreset(BookStylePresets.TradePaperback, bookId, now);

    public static BookStyle FromPreset(string preset, Guid bookId, DateTimeOffset now)
    {
        // An unknown preset throws instead of falling back, unlike the paper and opener canonical
        // forms.
        if (!BookStylePresets.IsValid(preset))
        {
            throw new ArgumentException("Unknown style preset.", nameof(preset));
        }
        // After the check above, the default arm handles the trade paperback preset and any other
        // name IsValid accepts besides Compact and Manuscript. It always stamps TradePaperback as
        // the preset.
        return preset switch
        {
            BookStylePresets.Compact => new BookStyle
            {
                BookId = bookId, Preset = BookStylePresets.Compact,
                BodyFont = "georgia", HeadingFont = "georgia", BodySizePt = 10m, LineHeight = 1.25m,
                Alignment = BookStyleAlignments.Justified, PageSize = BookStylePageSizes.Pocket,
                MarginTopIn = 0.6m, MarginBottomIn = 0.6m, MarginInsideIn = 0.65m, MarginOutsideIn = 0.55m,
                ShowChapterNumber = true, ShowChapterTitle = true, DropCap = false, SceneBreakGlyph = DefaultSceneBreak,
                RunningHeader = BookStyleRunningMatter.Title, RunningFooter = BookStyleRunningMatter.Page,
                PaperStock = BookStylePaper.Cream, ChapterOpener = BookStyleOpeners.Inline, UpdatedAt = now,
            },
            BookStylePresets.Manuscript => new BookStyle
            {
                BookId = bookId, Preset = BookStylePresets.Manuscript,
                BodyFont = "courier", HeadingFont = "courier", BodySizePt = 12m, LineHeight = 2.0m,
                Alignment = BookStyleAlignments.Rag, PageSize = BookStylePageSizes.Trade,
                MarginTopIn = 1.0m, MarginBottomIn = 1.0m, MarginInsideIn = 1.0m, MarginOutsideIn = 1.0m,
                ShowChapterNumber = true, ShowChapterTitle = true, DropCap = false, SceneBreakGlyph = "# # #",
                RunningHeader = BookStyleRunningMatter.Author, RunningFooter = BookStyleRunningMatter.Page,
                PaperStock = BookStylePaper.White, ChapterOpener = BookStyleOpeners.Inline, UpdatedAt = now,
            },
            _ => new BookStyle
            {
                BookId = bookId, Preset = BookStylePresets.TradePaperback,
                BodyFont = "georgia", HeadingFont = "palatino", BodySizePt = 11m, LineHeight = 1.4m,
                Alignment = BookStyleAlignments.Justified, PageSize = BookStylePageSizes.Digest,
                MarginTopIn = 0.75m, MarginBottomIn = 0.75m, MarginInsideIn = 0.85m, MarginOutsideIn = 0.65m,
                ShowChapterNumber = true, ShowChapterTitle = true, DropCap = true, SceneBreakGlyph = DefaultSceneBreak,
                RunningHeader = BookStyleRunningMatter.Title, RunningFooter = BookStyleRunningMatter.Page,
                PaperStock = BookStylePaper.Cream, ChapterOpener = BookStyleOpeners.Inline, UpdatedAt = now,
            },
        };
    }

    /// `extraFamilies` are the family names from the book's own uploaded files —
    /// callers that know the book's assets pass their names, callers that don't
    /// get whitelist-only validation.
    public static string? Validate(BookStyle style, IEnumerable<string>? extraFamilies = null)
    {
        // Checks run in a fixed order and return the first failure's message, so a style with both
        // a bad font and bad margins reports only the font.
        if (!BookStylePresets.IsValid(style.Preset))
        {
            return "Choose Trade paperback, Compact, or Manuscript.";
        }
        if (!BookStyleFonts.IsAllowed(style.BodyFont, extraFamilies))
        {
            return "Choose a body font from the list, a Google Font, or one you uploaded.";
        }
        if (!BookStyleFonts.IsAllowed(style.HeadingFont, extraFamilies))
        {
            return "Choose a heading font from the list, a Google Font, or one you uploaded.";
        }
        // Both bounds are inclusive, so 8 and 18 pass while 7.9 fails.
        if (style.BodySizePt < MinBodySizePt || style.BodySizePt > MaxBodySizePt)
        {
            return $"Body size must be between {MinBodySizePt} and {MaxBodySizePt} pt.";
        }
        if (style.LineHeight < MinLineHeight || style.LineHeight > MaxLineHeight)
        {
            return $"Line height must be between {MinLineHeight} and {MaxLineHeight}.";
        }
        if (!BookStyleAlignments.IsValid(style.Alignment))
        {
            return "Alignment must be justified or rag.";
        }
        if (!BookStylePageSizes.IsValid(style.PageSize))
        {
            return "Page size must be 5×8, 5.5×8.5, 6×9, or A5.";
        }
        if (!MarginOk(style.MarginTopIn) || !MarginOk(style.MarginBottomIn) || !MarginOk(style.MarginInsideIn) || !MarginOk(style.MarginOutsideIn))
        {
            return $"Margins must be between {MinMarginIn} and {MaxMarginIn} inches.";
        }
        // Length is measured after trimming, so spaces around a 24-character glyph still pass,
        // which matches Normalise storing the trimmed form.
        if (string.IsNullOrWhiteSpace(style.SceneBreakGlyph) || style.SceneBreakGlyph.Trim().Length > MaxSceneBreakLength)
        {
            return $"Scene-break glyph is required and must be {MaxSceneBreakLength} characters or fewer.";
        }
        // This scans the untrimmed glyph, so a tab or newline anywhere, even at either end, counts
        // as a control character and is rejected.
        if (style.SceneBreakGlyph.Any(c => char.IsControl(c) || c is '<' or '>'))
        {
            return "Scene-break glyph cannot include HTML.";
        }
        if (!BookStyleRunningMatter.IsValid(style.RunningHeader))
        {
            return "Choose a running header.";
        }
        if (!BookStyleRunningMatter.IsValid(style.RunningFooter))
        {
            return "Choose a running footer.";
        }
        if (!BookStylePaper.IsValid(style.PaperStock))
        {
            return "Paper must be cream or white.";
        }
        if (!BookStyleOpeners.IsValid(style.ChapterOpener))
        {
            return "Chapter opener must be inline or own page.";
        }
        if (!BookStyleModes.IsValid(style.StyleMode))
        {
            return "Style mode must be standard or advanced.";
        }
        // These limits apply to the raw text before Sanitise trims or cuts it, so an over-long
        // value is refused here rather than silently shortened.
        if (style.ExtraCss is not null && style.ExtraCss.Length > BookStyleExtraCss.MaxLength)
        {
            return $"Print CSS must be {BookStyleExtraCss.MaxLength} characters or fewer.";
        }
        if (style.EbookCss is not null && style.EbookCss.Length > BookStyleExtraCss.MaxLength)
        {
            return $"Ebook CSS must be {BookStyleExtraCss.MaxLength} characters or fewer.";
        }
        // Once every field above has passed, the element checks decide the result; Normalise
        // parses the same Elements text again on its own.
        return BookStyleElements.Validate(BookStyleElements.Parse(style.Elements), extraFamilies);
    }

    /// <summary>
    /// Builds a new BookStyle instead of changing the argument, and copies preview fields and
    /// timestamps untouched. Rounding goes away from zero: a margin of 0.845 becomes 0.85 where the
    /// default to-even rule would give 0.84, and body size keeps one decimal, so 10.25 becomes
    /// 10.3.
    /// </summary>
    public static BookStyle Normalise(BookStyle style) => new()
    {
        BookId = style.BookId, Preset = style.Preset,
        BodyFont = BookStyleFonts.Canonical(style.BodyFont), HeadingFont = BookStyleFonts.Canonical(style.HeadingFont),
        BodySizePt = decimal.Round(style.BodySizePt, 1, MidpointRounding.AwayFromZero),
        LineHeight = decimal.Round(style.LineHeight, 2, MidpointRounding.AwayFromZero),
        Alignment = style.Alignment, PageSize = style.PageSize,
        MarginTopIn = decimal.Round(style.MarginTopIn, 2, MidpointRounding.AwayFromZero),
        MarginBottomIn = decimal.Round(style.MarginBottomIn, 2, MidpointRounding.AwayFromZero),
        MarginInsideIn = decimal.Round(style.MarginInsideIn, 2, MidpointRounding.AwayFromZero),
        MarginOutsideIn = decimal.Round(style.MarginOutsideIn, 2, MidpointRounding.AwayFromZero),
        ShowChapterNumber = style.ShowChapterNumber, ShowChapterTitle = style.ShowChapterTitle, DropCap = style.DropCap,
        SceneBreakGlyph = style.SceneBreakGlyph.Trim(), RunningHeader = style.RunningHeader, RunningFooter = style.RunningFooter,
        PaperStock = BookStylePaper.Canonical(style.PaperStock), ChapterOpener = BookStyleOpeners.Canonical(style.ChapterOpener),
        SpecialBlocks = style.SpecialBlocks, ExtraCss = BookStyleExtraCss.Sanitise(style.ExtraCss),
        StyleMode = BookStyleModes.Canonical(style.StyleMode),
        EbookCss = BookStyleExtraCss.Sanitise(style.EbookCss),
        Elements = BookStyleElements.Serialise(BookStyleElements.Parse(style.Elements)),
        PreviewHtml = style.PreviewHtml, PreviewSourceHash = style.PreviewSourceHash, PreviewBuiltAt = style.PreviewBuiltAt,
        UpdatedAt = style.UpdatedAt,
    };

    /// Every input that can affect the rendered proof must be represented here. A
    /// record separator prevents one field sliding into the next when hashing.
    public static string SourceHash(BookStyle style, string bookTitle, string? subtitle, string? authorName, IReadOnlyList<StyledChapter> chapters, IEnumerable<string>? fontFamilies = null, AuthorAbout? about = null, BookIdentifiers? identifiers = null)
    {
        // Hashing the normalised copy means inputs that Normalise maps to the same value give the
        // same hash. Paper "WHITE" and "white" hash alike, as do margins 0.754 and 0.75.
        var normalised = Normalise(style);
        var builder = new StringBuilder();
        // Fields are joined with the unit separator U+001F, and decimals go through Format so
        // their text depends on neither scale nor culture. Preview fields and timestamps are left
        // out, so storing a freshly built preview doesn't change its own hash.
        builder.Append(normalised.Preset).Append('\u001f').Append(normalised.BodyFont).Append('\u001f').Append(normalised.HeadingFont)
            .Append('\u001f').Append(Format(normalised.BodySizePt)).Append('\u001f').Append(Format(normalised.LineHeight)).Append('\u001f')
            .Append(normalised.Alignment).Append('\u001f').Append(normalised.PageSize).Append('\u001f').Append(Format(normalised.MarginTopIn)).Append('\u001f')
            .Append(Format(normalised.MarginBottomIn)).Append('\u001f').Append(Format(normalised.MarginInsideIn)).Append('\u001f').Append(Format(normalised.MarginOutsideIn))
            .Append('\u001f').Append(normalised.ShowChapterNumber ? '1' : '0').Append('\u001f').Append(normalised.ShowChapterTitle ? '1' : '0')
            .Append('\u001f').Append(normalised.DropCap ? '1' : '0').Append('\u001f').Append(normalised.SceneBreakGlyph).Append('\u001f')
            .Append(normalised.RunningHeader).Append('\u001f').Append(normalised.RunningFooter).Append('\u001f').Append(normalised.PaperStock)
            .Append('\u001f').Append(normalised.ChapterOpener).Append('\u001f').Append(normalised.SpecialBlocks ? '1' : '0')
            .Append('\u001f').Append(normalised.ExtraCss)
            .Append('\u001f').Append(normalised.StyleMode).Append('\u001f').Append(normalised.EbookCss)
            .Append('\u001f').Append(normalised.Elements)
            .Append('\u001f');
        // Font family names, sorted so their order doesn't matter — a book with
        // none contributes nothing, so its hash is unchanged.
        if (fontFamilies is not null)
        {
            // Ordering ignores case, and OrderBy is stable, so two names that differ only in case
            // keep their input order.
            foreach (var family in fontFamilies.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
            {
                builder.Append(family).Append('\u001f');
            }
        }
        // Null text fields contribute empty strings. For the portrait, only its content type, byte
        // count and storage key enter the hash, not the bytes themselves.
        builder.Append(bookTitle ?? string.Empty).Append('\u001f').Append(subtitle ?? string.Empty)
            .Append('\u001f').Append(authorName ?? string.Empty).Append('\u001f').Append(about?.Bio ?? string.Empty)
            .Append('\u001f').Append(about?.Website ?? string.Empty).Append('\u001f').Append(about?.PortraitContentType ?? string.Empty)
            .Append('\u001f').Append(about?.PortraitBytes?.Length ?? 0).Append('\u001f').Append(about?.PortraitStorageKey ?? string.Empty)
            // Identifiers reach the rendered pages, so they travel with the rest
            // of the styling state.
            .Append('\u001f').Append(identifiers?.EbookIsbn ?? string.Empty)
            .Append('\u001f').Append(identifiers?.PrintIsbn ?? string.Empty)
            .Append('\u001f');
        // Chapters are hashed in list order without sorting, so reordering the list changes the
        // hash. Each chapter ends with the record separator U+001E, and a null Number appends
        // nothing.
        foreach (var chapter in chapters)
        {
            builder.Append(chapter.SortOrder).Append('\u001f').Append(chapter.Kind).Append('\u001f').Append(chapter.Number).Append('\u001f')
                .Append(chapter.Title).Append('\u001f').Append(chapter.BodyMarkdown ?? string.Empty).Append('\u001e');
        }
        // The result is 64 lowercase hex characters, the form IsStale compares ordinally.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// A missing or blank stored hash counts as stale. The comparison is case-sensitive, so an
    /// uppercase copy of the same hash also counts as stale.
    /// </summary>
    public static bool IsStale(string? storedHash, string currentHash) => string.IsNullOrWhiteSpace(storedHash) || !string.Equals(storedHash, currentHash, StringComparison.Ordinal);

    /// <summary>
    /// The bounds are literals equal to MinMarginIn and MaxMarginIn, and both ends are inclusive,
    /// so exactly 0.25 or 2.0 passes.
    /// </summary>
    private static bool MarginOk(decimal value) => value is >= 0.25m and <= 2.0m;

    /// <summary>
    /// Invariant culture with "0.##" gives "11" for both 11m and 11.00m and "0.75" for 0.750m, so
    /// decimal scale never changes the hash.
    /// </summary>
    private static string Format(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}

/// <summary>
/// This is the chapter input to SourceHash, and every field except Numbered enters the hash. Number
/// defaults to null and Kind to "numbered".
/// </summary>
public sealed record StyledChapter(int SortOrder, string Title, string BodyMarkdown, int? Number = null, bool Numbered = true, string Kind = "numbered");
