using System.Globalization;
using System.Text.RegularExpressions;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// Reads a manuscript EPUB's embedded stylesheet and returns the editable
/// book style that would reproduce its look.
///
/// The push (Belretor → platform) renders manuscripts with hand-written CSS, so
/// the deliverable a customer hands us is a finished ebook whose CSS exposes
/// the publisher's spec. Reverse-extracting that spec into the same editable
/// fields lets a moved book edits the way it always did on the new platform
/// instead of arriving pinned to <c>source="ebook"</c> raw CSS.
///
/// This is a small, dependency-free CSS reader: full cascade, specificity and
/// `!important` would be overkill for the handful of properties that carry the
/// typesetting, and the goal is &ldquo;the same book edits cleanly&rdquo;, not a browser
/// engine. What it does do well: the rules that sit on the block an author
/// writer's manuscripts carry by role (<c>.chapter-body p</c>,
/// <c>.chapter-title</c>, <c>.chapter-number</c>, <c>.chapter-open h1</c>),
/// and the rules that turn a marked-up span into a drop cap or a quoted letter.
///
/// Anything it cannot map with confidence is left unset, so the customer's own
/// style is never replaced by a guess: an unmapped field falls back to the
/// preset default, exactly as a fresh book does.
/// </summary>
internal static partial class EpubStyleImport
{
    /// <summary>HTML-level signals for the manuscript markdown converter.</summary>
    public static HtmlMarkdownHints Hints(string css)
    {
        // Class names are compared case-insensitively, as the hints are matched against markup
        // later.
        var quoteClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sceneClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var alignClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var italicClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var boldClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dropCapClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rule in Parse(css))
        {
            // Every class in the selector is credited with the rule, including ancestors, so
            // ".letter p" marks "letter".
            foreach (var name in ClassesOf(rule.Selector))
            {
                if (LooksLikeQuote(name, rule.Declarations))
                    quoteClasses.Add(name);
                if (LooksLikeSceneBreak(name, rule.Declarations))
                    sceneClasses.Add(name);
                // The British spelling is accepted alongside the CSS keyword.
                if (Has(rule.Declarations, "text-align", "center")
                    || Has(rule.Declarations, "text-align", "centre"))
                {
                    alignClasses.Add(name);
                }
                if (Has(rule.Declarations, "font-style", "italic")
                    || Has(rule.Declarations, "font-style", "oblique"))
                {
                    italicClasses.Add(name);
                }
                var weight = WeightOf(rule.Declarations);
                // Has matches by substring, so "bolder" also counts here, as does any numeric
                // weight of 600 or more.
                if (Has(rule.Declarations, "font-weight", "bold")
                    || (weight is not null && weight.Value >= 600))
                {
                    boldClasses.Add(name);
                }
                if (LooksLikeDropCap(name, rule.Declarations))
                    dropCapClasses.Add(name);
            }
        }

        return new HtmlMarkdownHints(
            quoteClasses,
            sceneClasses,
            alignClasses,
            italicClasses,
            boldClasses,
            dropCapClasses);
    }

    /// <summary>
    /// Builds an <see cref="ImportStyle"/> from the manuscript's documents and
    /// fonts, or null when the style does not validate even with the preset's
    /// own elements.
    /// </summary>
    public static ImportStyle? TryExtract(
        IReadOnlyDictionary<string, string> files,
        IReadOnlyList<string> chapterXhtml,
        IReadOnlyDictionary<string, byte[]> fonts)
    {
        var css = CombinedCss(files, chapterXhtml);
        var hints = Hints(css);
        var rules = Parse(css);

        // Each role is read from every rule whose selector answers it; a later
        // declaration of the same property wins over an earlier one.
        var bodyDecl = Pick(rules, "body", ".chapter-body p", ".chapter-body", "p");
        var titleDecl = Pick(rules, "h1", "h2", ".chapter-title", ".chapter-open h2");
        var quoteDecl = Pick(rules, "blockquote", ".message-block");
        var numberDecl = Pick(rules, ".chapter-number");
        var chapterTitleDecl = Pick(rules, ".chapter-title");
        var sceneDecl = Pick(rules, ".scene-break");
        var dropDecl = Pick(rules, ".drop-cap-letter", ".drop-cap", "p.drop-cap .drop-cap-letter");

        // Embedded fonts bring their own family name, so a `body{font-family}`
        // naming one must be recognised before the platform list is consulted.
        var extraFamilies = new List<string>();
        var fontList = ReadFonts(fonts);
        extraFamilies.AddRange(fontList.Select(f => f.Family));

        var bodyFont = MapFont(FamilyOf(bodyDecl), extraFamilies) ?? "georgia";
        // The heading face comes from h1, h2 and the chapter title first, and falls back to the
        // .chapter-title rule alone when none of those names a family.
        var headingFont = MapFont(FamilyOf(titleDecl) ?? FamilyOf(chapterTitleDecl), extraFamilies)
                          ?? "palatino";

        // 11pt is both the default body size and the em base used throughout this class.
        var bodySize = TrySizePt(bodyDecl) ?? 11m;
        var leading = LineHeightOf(bodyDecl, bodySize) ?? 1.4m;
        var alignment = AlignmentOf(bodyDecl);
        var indent = IndentEm(bodyDecl);

        var preset = DetectPreset(chapterXhtml, bodyFont, bodySize, leading, alignment);
        var pageSize = DetectPageSize(chapterXhtml) ?? "5.5x8.5";
        var paperStock = DetectPaper(chapterXhtml) ?? "cream";
        var opener = DetectOpener(css, chapterXhtml);

        // Any mention of "drop-cap" or "first-letter" anywhere in the combined CSS turns the drop
        // cap on, even when no role rule matched.
        var dropCap = dropDecl.Count > 0
                      || css.Contains("drop-cap", StringComparison.OrdinalIgnoreCase)
                      || css.Contains("first-letter", StringComparison.OrdinalIgnoreCase);
        var specialBlocks = css.Contains("message-block", StringComparison.OrdinalIgnoreCase)
                            || css.Contains("system-line", StringComparison.OrdinalIgnoreCase)
                            || LooksLikeLetterPanel(quoteDecl);

        var glyph = ContentGlyph(sceneDecl) ?? "* * *";
        // The number and title are hidden only when their own rules set display to none; no rule
        // at all leaves them shown.
        var showNumber = !Has(numberDecl, "display", "none");
        var showTitle = !Has(chapterTitleDecl, "display", "none");

        // The per-element overrides carry what the four-field surface loses:
        // the body's own leading, size and justification, a display face on the
        // title, and the paragraph indent. They are laid over the preset's own
        // rules before validation, so a role the CSS left untouched keeps the
        // preset's value rather than being filled with made-up numbers.
        var defaults = BookStyleRules.FromPreset(preset, System.Guid.Empty, DateTimeOffset.UnixEpoch);
        var elements = new Dictionary<string, BookStyleType>(StringComparer.Ordinal);

        Overlay(
            elements,
            "body",
            TypeFrom(
                bodyDecl,
                bodyFont,
                bodySize,
                leading,
                align: alignment,
                indent: indent));
        Overlay(
            elements,
            "h1",
            TypeFrom(
                titleDecl,
                headingFont,
                sizePt: null,
                leading: null,
                align: null,
                indent: null));

        // The title and the chapter number get the heading face, centred, even
        // under monospace running text, so a Courier book does not import as a
        // Courier title page.
        Overlay(
            elements,
            "chapter_title",
            TypeFrom(
                chapterTitleDecl,
                headingFont,
                sizePt: null,
                leading: null,
                align: "center",
                indent: null));
        Overlay(
            elements,
            "chapter_number",
            TypeFrom(
                numberDecl,
                headingFont,
                sizePt: null,
                leading: null,
                align: "center",
                indent: null));
        Overlay(
            elements,
            "blockquote",
            TypeFrom(quoteDecl, null, sizePt: null, leading: null, align: null, indent: 0m));
        Overlay(
            elements,
            "scene_break",
            TypeFrom(sceneDecl, null, sizePt: null, leading: null, align: "center", indent: 0m));
        Overlay(
            elements,
            "drop_cap",
            TypeFrom(dropDecl, headingFont, sizePt: null, leading: null, align: null, indent: 0m));

        var style = BookStyleRules.Normalise(new BookStyle
        {
            BookId = System.Guid.Empty,
            Preset = preset,
            BodyFont = bodyFont,
            HeadingFont = headingFont,
            BodySizePt = bodySize,
            LineHeight = leading,
            Alignment = alignment,
            PageSize = pageSize,
            MarginTopIn = defaults.MarginTopIn,
            MarginBottomIn = defaults.MarginBottomIn,
            MarginInsideIn = defaults.MarginInsideIn,
            MarginOutsideIn = defaults.MarginOutsideIn,
            ShowChapterNumber = showNumber,
            ShowChapterTitle = showTitle,
            DropCap = dropCap,
            SceneBreakGlyph = glyph.Length > 0 && glyph.Length <= 24 ? glyph : "* * *",
            RunningHeader = defaults.RunningHeader,
            RunningFooter = defaults.RunningFooter,
            PaperStock = paperStock,
            ChapterOpener = opener,
            SpecialBlocks = specialBlocks,
            ExtraCss = "",
            Elements = BookStyleElements.Serialise(elements),
            UpdatedAt = DateTimeOffset.UnixEpoch
        });

        // Embedded family names are deduplicated case-insensitively before validation.
        var available = extraFamilies.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The first attempt carries the element overrides; the retry below keeps every field
        // except the overrides and extra CSS.
        if (BookStyleRules.Validate(style, available) is not null)
        {
            // An imported stylesheet is a description, not a promise: the
            // per-element overrides are dropped rather than failing the whole
            // import, and only a style that still does not validate is given up.
            style = BookStyleRules.Normalise(new BookStyle
            {
                BookId = System.Guid.Empty,
                Preset = style.Preset,
                BodyFont = style.BodyFont,
                HeadingFont = style.HeadingFont,
                BodySizePt = style.BodySizePt,
                LineHeight = style.LineHeight,
                Alignment = style.Alignment,
                PageSize = style.PageSize,
                MarginTopIn = style.MarginTopIn,
                MarginBottomIn = style.MarginBottomIn,
                MarginInsideIn = style.MarginInsideIn,
                MarginOutsideIn = style.MarginOutsideIn,
                ShowChapterNumber = style.ShowChapterNumber,
                ShowChapterTitle = style.ShowChapterTitle,
                DropCap = style.DropCap,
                SceneBreakGlyph = style.SceneBreakGlyph,
                RunningHeader = style.RunningHeader,
                RunningFooter = style.RunningFooter,
                PaperStock = style.PaperStock,
                ChapterOpener = style.ChapterOpener,
                SpecialBlocks = style.SpecialBlocks,
                ExtraCss = "",
                Elements = "{}",
                UpdatedAt = DateTimeOffset.UnixEpoch
            });
            // A style that still fails without overrides gives null for the whole import.
            if (BookStyleRules.Validate(style, available) is not null)
                return null;
        }

        var summary = Summary(style, hints, fontList.Count);

        return new ImportStyle(
            style.Preset,
            style.BodyFont,
            style.HeadingFont,
            style.BodySizePt,
            style.LineHeight,
            style.Alignment,
            style.PageSize,
            style.MarginTopIn,
            style.MarginBottomIn,
            style.MarginInsideIn,
            style.MarginOutsideIn,
            style.ShowChapterNumber,
            style.ShowChapterTitle,
            style.DropCap,
            style.SceneBreakGlyph,
            style.RunningHeader,
            style.RunningFooter,
            style.PaperStock,
            style.ChapterOpener,
            style.SpecialBlocks,
            style.ExtraCss,
            style.StyleMode,
            style.EbookCss,
            style.Elements,
            fontList,
            summary);
    }

    /// <summary>
    /// Every stylesheet a manuscript could carry font and colour rules in: the
    /// files under styles/ plus any inline &lt;style&gt; blocks. Reading only
    /// styles/book.css would miss the common case of a single inline block.
    /// </summary>
    public static string CombinedCss(
        IReadOnlyDictionary<string, string> files,
        IReadOnlyList<string> xhtml)
    {
        var sb = new System.Text.StringBuilder();
        // Stylesheet files come first and inline blocks follow, so in Pick an inline rule
        // overrides a file rule for the same role. The newline keeps one sheet's last token from
        // running into the next.
        foreach (var (path, content) in files)
        {
            if (path.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append('\n').Append(content);
            }
        }
        foreach (var doc in xhtml)
        {
            // The match is lazy and single-line, so each <style> block is captured separately even
            // when it spans lines.
            foreach (Match match in StyleBlock().Matches(doc))
            {
                sb.Append('\n').Append(match.Groups[1].Value);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Maps an embedded family name onto the platform's stack names, or null
    /// when the family is one the platform does not currently ship and there is
    /// no embedded face carrying it.
    /// </summary>
    internal static string? MapFont(string? family, IEnumerable<string>? extraFamilies = null)
    {
        if (string.IsNullOrWhiteSpace(family)) return null;

        // Walk the whole font-family stack, not just its head: publishers habitually
        // name a face they don't ship first — `body { font-family: 'Inter', serif }`
        // — and the fallback underneath may be a concrete platform face the Style accepts.
        // A bare 'Inter' yields null: keep the default.
        foreach (var candidate in Families(family))
        {
            // An exact platform or embedded name is checked first, so an embedded face is never
            // folded into a stock family by substring.
            if (BookStyleFonts.IsAllowed(candidate, extraFamilies))
                return BookStyleFonts.Canonical(candidate);

            var key = Fold(candidate);
            // Matching is by substring, so "Palatino Linotype" maps to palatino and "Times New
            // Roman" maps to times.
            if (key.Contains("palatino", StringComparison.Ordinal)
                || key.Contains("book antiqua", StringComparison.Ordinal))
            {
                return "palatino";
            }
            if (key.Contains("garamond", StringComparison.Ordinal)
                || key.Contains("eb garamond", StringComparison.Ordinal))
            {
                // EB Garamond is preferred when the platform accepts it; otherwise the stock
                // garamond name is used.
                return BookStyleFonts.IsAllowed("EB Garamond", null)
                    ? "EB Garamond"
                    : "garamond";
            }
            if (key.Contains("georgia", StringComparison.Ordinal))
                return "georgia";
            if (key.Contains("times", StringComparison.Ordinal))
                return "times";
            if (key.Contains("courier", StringComparison.Ordinal))
                return "courier";
        }

        return null;
    }

    /// <summary>
    /// The embedded faces the manuscript ships, grouped by family and bounded,
    /// carried across as uploaded fonts.
    /// </summary>
    private static IReadOnlyList<ImportStyleFont> ReadFonts(
        IReadOnlyDictionary<string, byte[]> fonts)
    {
        if (fonts is null || fonts.Count == 0)
            return Array.Empty<ImportStyleFont>();

        const int MaxFonts = 16;
        const int MaxFacesPerFamily = 8;
        const int MaxFontBytes = 2 * 1024 * 1024;

        var families = new Dictionary<string, List<Contracts.ImportStyleFaceDto>>(StringComparer.OrdinalIgnoreCase);

        foreach (var (path, bytes) in fonts)
        {
            // Empty fonts and fonts over 2 MiB are skipped silently.
            if (bytes.Length == 0 || bytes.Length > MaxFontBytes) continue;

            // Gated on the bytes, not the extension: a renamed GIF or HTML file is
            // not a font, and an embedded @font-face is meant to be a font.
            var format = BookFontRules.DetectFormat(bytes, path);
            if (format is null) continue;

            var fileName = System.IO.Path.GetFileName(path);
            var family = BookFontRules.FamilyFromFileName(fileName);
            // A file whose name yields no family, or a family name over 64 characters, is skipped.
            if (string.IsNullOrWhiteSpace(family) || family.Length > 64) continue;

            if (!families.TryGetValue(family, out var faces))
            {
                // Once 16 families are held, new families are skipped, but further faces of
                // families already held are still added up to their own cap of 8.
                if (families.Count >= MaxFonts) continue;
                faces = new List<Contracts.ImportStyleFaceDto>();
                families[family] = faces;
            }
            if (faces.Count >= MaxFacesPerFamily) continue;

            faces.Add(new Contracts.ImportStyleFaceDto(
                BookFontRules.GuessWeight(fileName),
                BookFontRules.GuessItalic(fileName),
                fileName,
                format,
                Convert.ToBase64String(bytes)));
        }

        return families
            .Select(pair => new ImportStyleFont(
                    pair.Key, "upload", null, pair.Value))
            .ToList();
    }

    // ── Selection and role mapping ──────────────────────────────────────

    /// <summary>
    /// The declarations that set a role: every rule with a selector that answers
    /// one of <paramref name="selectors"/> is folded in, in the order the
    /// manuscript stylesheet wrote them, so a later rule overrides an earlier one.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Pick(
        IReadOnlyList<CssRule> rules,
        params string[] selectors)
    {
        var decl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in rules)
        {
            foreach (var part in rule.Selector.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!SelectorMatches(part, selectors)) continue;
                foreach (var (property, value) in rule.Declarations)
                    decl[property] = value;
                // A rule is folded in at most once, even when several of its comma-separated
                // selectors match.
                break;
            }
        }
        return decl;
    }

    private static bool SelectorMatches(string selector, string[] wanted)
    {
        // A pseudo-element or -class is dropped before comparing: only the
        // rule's own effect is read here, not when a rendering engine happens
        // to apply it.
        var head = selector;
        var pseudo = head.IndexOf(':');
        // "p:first-letter" and ".drop-cap::first-letter" compare as "p" and ".drop-cap".
        if (pseudo >= 0) head = head[..pseudo];
        head = head.Trim();

        foreach (var name in wanted)
        {
            if (head.Equals(name, StringComparison.OrdinalIgnoreCase))
                return true;
            // A descendant selector matches on its last part, so "body .chapter-body p" answers
            // ".chapter-body p", and any "… p" rule also feeds the body role.
            if (head.EndsWith(" " + name, StringComparison.OrdinalIgnoreCase))
                return true;
            // A class name may also end a compound selector, so "p.drop-cap" answers ".drop-cap".
            if (name.StartsWith('.') && head.EndsWith(name, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static BookStyleType? TypeFrom(
        IReadOnlyDictionary<string, string> decl,
        string? font,
        decimal? sizePt,
        decimal? leading,
        string? align,
        decimal? indent)
    {
        // When no size is forced, an em or unitless font-size becomes SizeEm and leaves SizePt
        // null. For example, "1.4em" gives SizeEm 1.4, and "14pt" gives SizePt 14.
        var sizeEm = sizePt is null ? SizeEm(decl) : null;
        var size = sizePt ?? (sizeEm is null ? TrySizePt(decl) : null);

        var type = new BookStyleType
        {
            Font = font,
            SizePt = size,
            SizeEm = sizeEm,
            LineHeight = leading ?? LineHeightOf(decl, size ?? 11m),
            Weight = WeightOf(decl),
            Italic = Has(decl, "font-style", "italic") || Has(decl, "font-style", "oblique")
                ? true : null,
            LetterSpacingEm = TrackingEm(decl),
            Transform = TransformOf(decl),
            Align = align ?? AlignCss(decl),
            FirstLineIndentEm = indent ?? IndentEm(decl)
        };

        return type;
    }

    /// <summary>
    /// Only a type that actually carries something is recorded. An empty
    /// override would still round-trip, but it would pin that role to the
    /// import's defaults rather than letting it follow the chosen preset, which
    /// is the whole point of importing onto a preset rather than a copy of one.
    /// </summary>
    private static void Overlay(
        Dictionary<string, BookStyleType> elements,
        string role,
        BookStyleType? type)
    {
        // A role whose type carries nothing is left out, so it follows the preset's own rule.
        if (type is null || IsMostlyEmpty(type)) return;
        elements[role] = type;
    }

    private static bool IsMostlyEmpty(BookStyleType type)
        => string.IsNullOrWhiteSpace(type.Font)
           && type.SizePt is null
           && type.SizeEm is null
           && type.LineHeight is null
           && type.Weight is null
           && type.Italic is null
           && type.LetterSpacingEm is null
           && string.IsNullOrWhiteSpace(type.Transform)
           && string.IsNullOrWhiteSpace(type.Align)
           && type.FirstLineIndentEm is null;

    // ── Whole-manuscript signals ────────────────────────────────────────

    private static string? DetectPreset(
        IReadOnlyList<string> xhtml,
        string bodyFont,
        decimal bodySize,
        decimal lineHeight,
        string alignment)
    {
        // A manuscript the platform itself exported names its preset, and that
        // is authoritative: the CSS is the authorial source, but the preset is
        // the named intent, and it is the only signal that tells a Compact
        // book from a Trade paperback that happens to share point sizes.
        foreach (var html in xhtml)
        {
            // The first document carrying a valid data-preset decides, and shape detection is not
            // consulted.
            var preset = DataAttr(html, "data-preset");
            if (BookStylePresets.IsValid(preset)) return preset;
        }

        // Everything else is shape, and shape does confuse presets, ordered so
        // the unambiguous cases win: a publisher's courier body is a manuscript
        // or a system log, and manuscript is the one that reads as a choice.
        if (bodyFont == "courier" && lineHeight >= 1.8m)
            return "manuscript";
        // For example, a 10pt justified body imports as compact, while 11pt justified does not.
        if (bodySize <= 10.5m && alignment == "justified")
            return "compact";

        // Anything else imports as a trade paperback.
        return "trade_paperback";
    }

    private static string? DetectPageSize(IReadOnlyList<string> xhtml)
    {
        foreach (var html in xhtml)
        {
            var size = DataAttr(html, "data-page-size");
            if (BookStylePageSizes.IsValid(size)) return size;
        }
        return null;
    }

    private static string? DetectPaper(IReadOnlyList<string> xhtml)
    {
        foreach (var html in xhtml)
        {
            var stock = DataAttr(html, "data-paper");
            if (BookStylePaper.IsValid(stock)) return stock;
        }
        return null;
    }

    private static string DetectOpener(string css, IReadOnlyList<string> xhtml)
    {
        // A class name in either the CSS or the markup is enough to select the title-page opener.
        if (css.Contains("chapter-title-page", StringComparison.OrdinalIgnoreCase))
            return "title_page";
        foreach (var html in xhtml)
        {
            if (html.Contains("chapter-title-page", StringComparison.OrdinalIgnoreCase))
                return "title_page";
        }
        return "inline";
    }

    private static string? DataAttr(string html, string name)
    {
        // The attribute is found anywhere in the document text, and its first occurrence wins; an
        // empty value never matches.
        var match = Regex.Match(
            html,
            name + @"\s*=\s*""([^""]+)""",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    private static string Summary(BookStyle style, HtmlMarkdownHints hints, int fontCount)
    {
        var parts = new List<string>
        {
            BookStylePresets.Label(style.Preset),
            BookStyleFonts.Label(style.BodyFont) + " body",
            BookStyleFonts.Label(style.HeadingFont) + " headings"
        };

        if (style.DropCap) parts.Add("drop cap");
        if (style.SpecialBlocks) parts.Add("letter / status blocks");
        if (hints.QuoteClasses.Count > 0) parts.Add("quoted letters");
        if (fontCount > 0)
            parts.Add(fontCount == 1 ? "1 embedded font" : fontCount + " embedded fonts");

        return "Detected typesetting: " + string.Join(" · ", parts)
               + ". Applied on Style when you create the book.";
    }

    // ── HTML signals ────────────────────────────────────────────────────

    private static bool LooksLikeQuote(string cls, IReadOnlyDictionary<string, string> decl)
    {
        if (HtmlMarkdownHintsDefaults.Quote.Contains(cls, StringComparer.OrdinalIgnoreCase))
            return true;

        // Any class indented off the body or carrying a left border is almost
        // certainly a letter, quotation or excerpt block, whatever it is called.
        var indent = Em(decl, "margin-left") ?? Em(decl, "padding-left");
        // An indent of 1em or more marks a quote block, whether it comes from margin or padding.
        if (indent is not null && indent.Value >= 1m)
            return true;

        return decl.ContainsKey("border-left") || decl.ContainsKey("border-left-width");
    }

    private static bool LooksLikeSceneBreak(string cls, IReadOnlyDictionary<string, string> decl)
    {
        if (HtmlMarkdownHintsDefaults.SceneBreak.Contains(cls, StringComparer.OrdinalIgnoreCase))
            return true;

        // A rule whose only job is a centred asterism.
        return Has(decl, "content", "*")
               && (Has(decl, "text-align", "center") || cls.Contains("break", StringComparison.OrdinalIgnoreCase));
    }

    private static bool LooksLikeDropCap(string cls, IReadOnlyDictionary<string, string> decl)
    {
        if (HtmlMarkdownHintsDefaults.DropCap.Contains(cls, StringComparer.OrdinalIgnoreCase))
            return true;

        if (cls.Contains("drop", StringComparison.OrdinalIgnoreCase)
            && cls.Contains("cap", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A floated first letter is the classic drop-cap markup.
        if (Has(decl, "float", "left"))
        {
            var size = SizeEm(decl);
            if (size is not null && size.Value >= 2m) return true;
            var pt = TrySizePt(decl);
            if (pt is not null && pt.Value >= 20m) return true;
        }

        return false;
    }

    private static bool LooksLikeLetterPanel(IReadOnlyDictionary<string, string> decl)
    {
        // A bordered or shaded block is a letter panel, and so is a bare
        // monospace block; if it turns out to be a call-out instead, the
        // special-block treatment is harmless there.
        if (!decl.ContainsKey("border")
            && !decl.ContainsKey("border-top")
            && !decl.ContainsKey("background")
            && !decl.ContainsKey("background-color"))
        {
            var family = FamilyOf(decl);
            return family is not null && Fold(family).Contains("courier", StringComparison.Ordinal);
        }

        return true;
    }

    // ── CSS values ──────────────────────────────────────────────────────

    private static string? FamilyOf(IReadOnlyDictionary<string, string> decl)
        => decl.TryGetValue("font-family", out var value) ? value : null;

    /// <summary>
    /// Splits a <c>font-family</c> stack into its literal family names,
    /// dropping the generic keywords. Quotes are stripped, and a quote of the
    /// other kind inside a quoted family is kept, which matters for embedded
    /// display faces such as "It's Book", whose family name carries a real apostrophe.
    /// </summary>
    private static IEnumerable<string> Families(string value)
    {
        var current = new System.Text.StringBuilder();
        // This holds the quote character currently open, or '\0' outside quotes; while a quote is
        // open, the other kind of quote is kept as text.
        char quoted = '\0';

        foreach (var ch in value)
        {
            if (quoted != '\0')
            {
                if (ch == quoted)
                {
                    quoted = '\0';
                    continue;
                }
                current.Append(ch);
                continue;
            }

            if (ch == '"' || ch == '\'')
            {
                quoted = ch;
                continue;
            }

            if (ch == ',')
            {
                // Quotes are trimmed again after whitespace, in case a name was only partly
                // quoted.
                var name = current.ToString().Trim().Trim('"').Trim('\'');
                if (name.Length > 0 && !IsGenericFamily(name))
                    yield return name;
                current.Clear();
                continue;
            }

            current.Append(ch);
        }

        var last = current.ToString().Trim().Trim('"').Trim('\'');
        if (last.Length > 0 && !IsGenericFamily(last))
            yield return last;
    }

    private static bool IsGenericFamily(string name)
    {
        var key = Fold(name);
        // Generic keywords carry no face to map, so they are never offered to MapFont.
        return key is "serif" or "sans-serif" or "monospace" or "cursive" or "fantasy" or "system-ui";
    }

    /// <summary>
    /// A size in points, with <c>em</c> and <c>rem</c> read against an 11pt
    /// base, or null for a percentage or a keyword.
    /// </summary>
    private static decimal? TrySizePt(IReadOnlyDictionary<string, string> decl)
        => decl.TryGetValue("font-size", out var value) ? ParsePt(value, 11m) : null;

    private static decimal? SizeEm(IReadOnlyDictionary<string, string> decl)
        => decl.TryGetValue("font-size", out var value) ? ParseEm(value) : null;

    private static decimal? LineHeightOf(
        IReadOnlyDictionary<string, string> decl,
        decimal bodyPt)
    {
        if (!decl.TryGetValue("line-height", out var value)) return null;

        var raw = value.Trim();
        if (raw.Equals("normal", StringComparison.OrdinalIgnoreCase)) return null;

        if (raw.EndsWith("%", StringComparison.Ordinal)
            && TryNumber(raw[..^1], out var percent))
        {
            // 150% becomes 1.5, and anything outside 100–250% is pulled to the nearest bound
            // rather than dropped.
            return Clamp(percent / 100m, 1.0m, 2.5m);
        }

        // A unitless number is the leading itself.
        if (TryNumber(raw, out var unitless) && raw.IndexOfAny(new[] { 'p', 'e', 'm', 'x' }) < 0)
        {
            // Unlike the percentage form, an out-of-range unitless value is discarded rather than
            // clamped, so "line-height: 3" leaves the leading unset.
            return unitless >= 1.0m && unitless <= 2.5m
                ? Math.Round(unitless, 2, MidpointRounding.AwayFromZero)
                : null;
        }

        // A fixed length is leading relative to the body size: 17pt on an
        // 11pt face is 1.55.
        var lengthPt = LengthPt(raw, bodyPt);
        if (lengthPt is not null && bodyPt > 0)
            return Clamp(lengthPt.Value / bodyPt, 1.0m, 2.5m);

        return ParseEm(raw);
    }

    private static string AlignmentOf(IReadOnlyDictionary<string, string> decl)
        => Has(decl, "text-align", "justify")
            ? "justified"
            : "rag";

    private static string? AlignCss(IReadOnlyDictionary<string, string> decl)
        => decl.TryGetValue("text-align", out var value)
            ? ManuscriptMarkup.NormaliseAlign(value)
            : null;

    private static decimal? IndentEm(IReadOnlyDictionary<string, string> decl)
    {
        if (!decl.TryGetValue("text-indent", out var value)) return null;
        var em = ParseEm(value);
        if (em is not null) return em;

        var pt = LengthPt(value, 11m);
        // A fixed indent is turned into em against an 11pt base: 22px is 16.5pt, which is 1.5em.
        return pt is null ? null : pt.Value / 11m;
    }

    private static decimal? LengthPt(string value, decimal emBase)
    {
        var raw = value.Trim();
        if (raw.EndsWith("pt", StringComparison.OrdinalIgnoreCase)
            && TryNumber(raw[..^2], out var pt))
        {
            return pt;
        }
        if (raw.EndsWith("px", StringComparison.OrdinalIgnoreCase)
            && TryNumber(raw[..^2], out var px))
        {
            // CSS px -> pt at 96dpi: 1px = 0.75pt.
            return px * 0.75m;
        }
        if (raw.EndsWith("em", StringComparison.OrdinalIgnoreCase)
            && TryNumber(raw[..^2], out var em))
        {
            return em * emBase;
        }
        // The em branch above has already failed on a value such as "1.2rem", because "1.2r" is
        // not a number, so rem is still reached here and is read against the same base as em.
        if (raw.EndsWith("rem", StringComparison.OrdinalIgnoreCase)
            && TryNumber(raw[..^3], out var rem))
        {
            return rem * emBase;
        }
        return null;
    }

    private static decimal? TrackingEm(IReadOnlyDictionary<string, string> decl)
    {
        if (!decl.TryGetValue("letter-spacing", out var value)) return null;
        return ParseEm(value);
    }

    private static int? WeightOf(IReadOnlyDictionary<string, string> decl)
    {
        if (!decl.TryGetValue("font-weight", out var value)) return null;

        if (value.Equals("bold", StringComparison.OrdinalIgnoreCase)
            || value.Equals("bolder", StringComparison.OrdinalIgnoreCase))
        {
            return 700;
        }
        if (value.Equals("normal", StringComparison.OrdinalIgnoreCase)) return 400;

        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
               && number >= 100
               && number <= 900
            ? number / 100 * 100
            : null;
    }

    private static string? TransformOf(IReadOnlyDictionary<string, string> decl)
    {
        if (Has(decl, "text-transform", "uppercase")) return "uppercase";
        if (Has(decl, "font-variant", "small-caps")
            || Has(decl, "font-variant-caps", "small-caps"))
        {
            return "small-caps";
        }
        return null;
    }

    private static string? ContentGlyph(IReadOnlyDictionary<string, string> decl)
    {
        if (!decl.TryGetValue("content", out var value)) return null;
        var glyph = value.Trim().Trim('"', '\'');
        return string.IsNullOrWhiteSpace(glyph) ? null : glyph.Trim();
    }

    private static decimal? ParsePt(string value, decimal emBase)
        => LengthPt(value, emBase) is { } pt ? Clamp(pt, 8m, 18m) : null;

    private static decimal? ParseEm(string value)
    {
        var raw = value.Trim();
        if (raw.EndsWith("em", StringComparison.OrdinalIgnoreCase)
            && TryNumber(raw[..^2], out var em))
        {
            return em;
        }
        if (TryNumber(raw, out var unitless) && raw.IndexOfAny(new[] { 'p', '%', 'x' }) < 0)
            return unitless;
        return null;
    }

    private static decimal? Em(IReadOnlyDictionary<string, string> decl, string property)
    {
        if (!decl.TryGetValue(property, out var value)) return null;
        var first = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[0];
        // Only the first token of a shorthand is read, so "margin-left: 16px 0" gives 12pt, about
        // 1.09em. ParseDecls never keeps an empty value, so the split always has a first token.
        return ParseEm(first) ?? (ParsePt(first, 11m) is { } pt ? pt / 11m : null);
    }

    private static bool Has(IReadOnlyDictionary<string, string> decl, string property, string expected)
        => decl.TryGetValue(property, out var value)
           && value.Contains(expected, StringComparison.OrdinalIgnoreCase);

    private static bool TryNumber(string value, out decimal number)
        => decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out number);

    private static decimal Clamp(decimal value, decimal min, decimal max)
        => value < min ? min : value > max ? max : Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private static string Fold(string value) => value.Trim().ToLowerInvariant();

    // ── CSS reading ─────────────────────────────────────────────────────

    /// <summary>
    /// A deliberately small CSS reader: block comments, then selector-and-block
    /// pairs, then the declarations inside. No cascade and no specificity,
    /// because the only question asked of it is "which properties does this
    /// block set". At-rules are skipped rather than entered, since a
    /// typesetting summary does not need to know what a screen query changes.
    /// </summary>
    internal static IReadOnlyList<CssRule> Parse(string css)
    {
        // Comments are stripped before braces are counted, so a brace inside a comment cannot open
        // or close a block. A null stylesheet reads as empty.
        var cleaned = Comment().Replace(css ?? "", "");
        var rules = new List<CssRule>();
        var i = 0;

        while (i < cleaned.Length)
        {
            var open = cleaned.IndexOf('{', i);
            if (open < 0) break;

            var selector = cleaned[i..open].Trim();
            // Braces are balanced, so an at-rule with nested rules is consumed whole, and the
            // rules inside an @media block are never read.
            var close = IndexOfClose(cleaned, open);
            // An unterminated block stops parsing; the rules read before it are still returned.
            if (close < 0) break;

            var body = cleaned[(open + 1)..close];
            i = close + 1;

            if (selector.StartsWith('@')) continue;   // skip queries and font/keyframes
            var decl = ParseDecls(body);
            // A rule that declares nothing, or has no selector, is not recorded.
            if (decl.Count > 0 && selector.Length > 0)
                rules.Add(new CssRule(selector, decl));
        }

        return rules;
    }

    private static int IndexOfClose(string css, int open)
    {
        var depth = 0;
        for (var i = open; i < css.Length; i++)
        {
            if (css[i] == '{') depth++;
            else if (css[i] == '}')
            {
                depth--;
                if (depth == 0) return i;
            }
        }
        return -1;
    }

    private static Dictionary<string, string> ParseDecls(string body)
    {
        var decl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in body.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only the first colon separates property from value, so a value that carries its own
            // colon keeps it.
            var colon = raw.IndexOf(':');
            // A fragment without a colon, or one that starts with a colon, is ignored rather than
            // failing the block.
            if (colon <= 0) continue;

            var property = raw[..colon].Trim();
            var value = raw[(colon + 1)..].Trim();
            if (property.Length == 0 || value.Length == 0) continue;

            // Last declaration wins, as in CSS itself.
            decl[property] = value;
        }
        return decl;
    }

    private static IEnumerable<string> ClassesOf(string selector)
    {
        foreach (Match match in ClassName().Matches(selector))
            yield return match.Groups[1].Value;
    }

    /// <summary>
    /// Lazy and single-line, so each comment is removed on its own, even across lines.
    /// </summary>
    [GeneratedRegex(@"/\*.*?\*/", RegexOptions.Singleline)]
    private static partial Regex Comment();

    [GeneratedRegex(@"<style\b[^>]*>(.*?)</style>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex StyleBlock();

    /// <summary>
    /// A class must start with a letter or underscore after an optional hyphen, so a number such as
    /// ".5" is not taken as a class.
    /// </summary>
    [GeneratedRegex(@"\.(-?[_a-zA-Z]+[_a-zA-Z0-9-]*)")]
    private static partial Regex ClassName();
}
