/*
 * Generates screen CSS from a BookStyle for rendered book packs and for the manuscript writing
 * desk. Pack builds one stylesheet in order: font loading (a catalog @import and/or @font-face
 * rules), then a layout for a single-page leaf view or a scrolling spread of page-sized blocks,
 * then fixed component rules. After those come either the standard type rules with special blocks
 * and extra CSS or the author's Advanced-mode CSS, and last the leaf overrides and watermark
 * rules. Desk and Pack both rely on TypeRules, which turns each resolved element style into a rule
 * through Write and AppendOptional. Append order matters, because later rules of equal specificity
 * win.
 */
using System.Globalization;
using System.Text;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

public static class BookStyleSheet
{
    /// <summary>
    /// widthIn and heightIn size the page blocks only in the non-leaf spread. format feeds both the
    /// flag below and the choice of author CSS.
    /// </summary>
    public static string Pack(
        BookStyle style,
        decimal widthIn,
        decimal heightIn,
        PackWatermark? watermark,
        bool leaf,
        IReadOnlyList<BookStyleFontFile>? fonts = null,
        bool googleImport = false,
        string? format = null)
    {
        // The flag named ebook is true when PackFormats.IsEbook reports false. It alone selects
        // paper colour versus white, the margin-driven leaf layout and whether reader scaling
        // applies below.
        var ebook = !PackFormats.IsEbook(format);
        var surface = ebook ? BookStylePaper.Css(style.PaperStock) : "#ffffff";
        // Pack uses pixels at 96 per inch, e.g. 5.5m gives "528px" and 0.75m gives "72px".
        var width = Inches(widthIn);
        var height = Inches(heightIn);
        var body = BookStyleElements.Resolve(style, "body");
        // The body element's own size and line height override the style-wide values when set.
        var bodySize = body.SizePt ?? style.BodySizePt;
        var lineH = body.LineHeight ?? style.LineHeight;
        // Only a leaf with the flag unset is rescaled through PackFormats.ReaderBodyPt and
        // ReaderLineHeight; every other case uses the resolved values directly.
        var bodyPt = Number(leaf && !ebook ? PackFormats.ReaderBodyPt(bodySize) : bodySize, "0.#");
        var lineHeight = Number(leaf && !ebook ? PackFormats.ReaderLineHeight(lineH) : lineH, "0.##");
        var bodyFont = BookStyleFonts.Css(body.Font ?? style.BodyFont);
        var marginTop = Inches(style.MarginTopIn);
        var marginBottom = Inches(style.MarginBottomIn);
        var marginInside = Inches(style.MarginInsideIn);
        var marginOutside = Inches(style.MarginOutsideIn);
        var css = new StringBuilder();
        var embedded = fonts;
        if (googleImport)
        {
            if (leaf && fonts is { Count: > 0 })
            {
                // In a leaf, catalog families are dropped from the embedded list, so the @import
                // supplies them instead of inline font data.
                embedded = fonts.Where(f => !GoogleFontCatalog.Contains(f.Family)).ToList();
            }
            // Families that are still embedded are excluded from the import, so no family is both
            // imported and embedded. A null set means there is nothing to exclude.
            var shipped = embedded is { Count: > 0 }
                ? embedded.Select(f => f.Family).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : null;
            var importFamilies = BookStyleElements.GoogleFamiliesUsed(style)
                .Where(family => shipped is null || !shipped.Contains(family));
            css.Append(GoogleFontCatalog.CssImport(importFamilies));
        }
        // Relative fonts/ URLs are used only when no import is emitted and fonts remain. With an
        // import, any remaining fonts are inlined as data URLs, and a null or empty list emits no
        // @font-face at all.
        var packFonts = !googleImport && embedded is { Count: > 0 };
        css.Append(FontFaces(embedded, packFonts));
        if (leaf)
        {
            // The leaf view fills its frame, with scrolling and scrollbars suppressed.
            css.Append("html,body{margin:0;padding:0;width:100%;height:100%;overflow:hidden !important;scrollbar-width:none;background:")
               .Append(surface).Append(";color:#161311;color-scheme:light;}");
            css.Append("html::-webkit-scrollbar,body::-webkit-scrollbar{display:none;width:0;height:0;}");
            css.Append("body{font-family:").Append(bodyFont)
               .Append(";font-size:").Append(bodyPt).Append("pt;line-height:").Append(lineHeight).Append(";}");
            if (ebook)
            {
                // Page margins become padding. The horizontal sides come from --edge-in and
                // --edge-out, so one rule serves both sides of a spread.
                css.Append(".spread{box-sizing:border-box;position:relative;display:flex;flex-direction:column;width:100%;height:100%;background:")
                   .Append(surface)
                   .Append(";padding:")
                   .Append(marginTop)
                   .Append(" var(--edge-out) ")
                   .Append(marginBottom)
                   .Append(" var(--edge-in);}");
                // Recto puts the inside margin on the left and verso swaps the two. A body without
                // data-side is treated as recto.
                css.Append("body[data-side=\"recto\"]{--edge-in:").Append(marginInside).Append(";--edge-out:").Append(marginOutside).Append(";}");
                css.Append("body[data-side=\"verso\"]{--edge-in:").Append(marginOutside).Append(";--edge-out:").Append(marginInside).Append(";}");
                css.Append("body:not([data-side]){--edge-in:").Append(marginInside).Append(";--edge-out:").Append(marginOutside).Append(";}");
                // The running header and footer sit absolutely in the top and bottom margin bands,
                // spanning the text width between the edge variables and aligned toward the text
                // block.
                css.Append(".running-header,.running-footer{position:absolute;left:var(--edge-in);right:var(--edge-out);box-sizing:border-box;margin:0;border:0;display:flex;justify-content:center;font-size:inherit;}");
                css.Append(".running-header{top:0;height:").Append(marginTop).Append(";align-items:flex-end;padding-bottom:.35em;border-bottom:0;z-index:2;}");
                css.Append(".running-footer{bottom:0;height:").Append(marginBottom).Append(";align-items:flex-start;padding-top:.35em;border-top:0;z-index:2;}");
                // Content blocks share the remaining height and clip overflow. The .28in bottom
                // padding keeps text clear of the footer band.
                css.Append(".title-page,.toc,.chapter,.colophon,.about-author{box-sizing:border-box;flex:1 1 auto;min-height:0;overflow:hidden;padding:0 0 .28in;z-index:0;}");
            }
            else
            {
                // With the flag unset, the leaf uses small fixed em padding on white, hides
                // running heads and tightens the chapter-opener gap.
                css.Append(".spread{box-sizing:border-box;display:flex;flex-direction:column;width:100%;height:100%;background:#fff;padding:.85em .9em 1.1em;}");
                css.Append(".running-header,.running-footer{display:none;}");
                css.Append(".title-page,.toc,.chapter,.colophon,.about-author{box-sizing:border-box;flex:1 1 auto;min-height:0;overflow:hidden;padding:0;}");
                css.Append(".chapter-open{margin-bottom:1em;}");
            }
        }
        else
        {
            // Non-leaf output is a scrolling spread on a neutral backdrop, centred and capped at
            // the page width.
            css.Append("html,body{margin:0;padding:0;background:#e8e0d2;color:#161311;color-scheme:light;}");
            css.Append("body{font-family:").Append(bodyFont)
               .Append(";font-size:").Append(bodyPt)
               .Append("pt;line-height:").Append(lineHeight).Append(";}");
            css.Append(".spread{max-width:").Append(width)
               .Append(";margin:1.5rem auto 3rem;background:")
               .Append(surface).Append(";color:#161311;box-shadow:0 18px 50px -28px rgb(22 19 17 / 0.35);}");
            // Each block is one page: page width, at least page height, and padding of top,
            // outside, bottom, inside with no recto/verso mirroring.
            css.Append(".title-page,.toc,.chapter,.colophon,.about-author{box-sizing:border-box;width:")
               .Append(width).Append(";min-height:").Append(height)
               .Append(";padding:").Append(marginTop).Append(' ')
               .Append(marginOutside).Append(' ')
               .Append(marginBottom).Append(' ')
               .Append(marginInside).Append(";}");
        }
        css.Append(".title-page{display:flex;flex-direction:column;justify-content:center;text-align:center;}");
        if (leaf && !ebook)
        {
            // Appended after the generic title-page rule so it wins, moving the title from centred
            // to 22% down.
            css.Append(".title-page{justify-content:flex-start;padding-top:22%;}");
        }
        css.Append(".kicker{letter-spacing:.14em;text-transform:uppercase;font-size:10px;color:#7a7165;}");
        css.Append(".subtitle{font-style:italic;color:#5b5349;}");
        css.Append(".byline{margin-top:2rem;}");
        css.Append(".toc ol{padding-left:1.2em;}");
        css.Append(".toc a{color:#161311;text-decoration:none;border-bottom:1px solid #e4d9c8;}");
        css.Append(".chapter-open{margin-bottom:1.75em;text-align:center;}");
        // Chapter title-page rules are added only when BookStyleOpeners.OwnsPage says the opener
        // takes its own page. The flag chooses between a centred page with short rules above and
        // below the heading and title, and a padded block.
        if (BookStyleOpeners.OwnsPage(style.ChapterOpener))
        {
            if (ebook)
            {
                css.Append(".chapter-title-page{display:flex;flex-direction:column;justify-content:center;align-items:center;min-height:100%;margin:0;text-align:center;}");
                css.Append(".chapter-title-page .chapter-heading::before,.chapter-title-page .chapter-heading::after,.chapter-title-page .chapter-title::before,.chapter-title-page .chapter-title::after{border-top:.5pt solid #777;content:\"\";display:block;margin:.55em auto;width:1.15in;}");
            }
            else
            {
                css.Append(".chapter-title-page{box-sizing:border-box;min-height:72%;margin:0;padding-top:28%;text-align:center;}");
            }
        }
        css.Append(".chapter-kicker,.chapter-number{display:block;}");
        css.Append("h1.chapter-heading{margin:0;text-align:center;}");
        // The spread view keeps in-flow running heads with divider lines; the leaf views either
        // position or hide them above.
        if (!leaf)
        {
            css.Append(".running-header{padding-bottom:.6em;margin-bottom:1em;border-bottom:1px solid #e4d9c8;}");
            css.Append(".running-footer{padding-top:.6em;margin-top:1.4em;border-top:1px solid #e4d9c8;}");
        }
        css.Append(".colophon{font-size:.85em;color:#5b5349;display:flex;align-items:flex-end;}");
        css.Append(".about-author{text-align:center;}");
        css.Append(".about-author img{display:block;margin:0 auto 1.1em;max-width:8rem;max-height:10rem;object-fit:cover;}");
        var advanced = BookStyleModes.IsAdvanced(style.StyleMode);
        if (!advanced)
        {
            // Standard mode uses an empty prefix, so the body rule targets .chapter-body p and the
            // chapter-only rules are included.
            css.Append(TypeRules(style, ""));
            if (leaf && !ebook)
            {
                // Repeated after TypeRules so the reader-scaled size and line height beat any body
                // element values at equal specificity.
                css.Append("body,.chapter-body p{font-size:")
                   .Append(bodyPt).Append("pt;line-height:")
                   .Append(lineHeight).Append(";}");
                css.Append(".chapter-body p{margin-bottom:.35em;}");
            }
        }
        if (advanced)
        {
            // Advanced mode replaces the standard type rules with the author's CSS for this
            // format. It falls back to BookStyleCssTemplate when nothing is stored, and leaf packs
            // pass it through ForScreenPreview.
            var advancedCss = BookStylePrintLayout.AuthorCss(style, format);
            if (advancedCss.Length == 0)
            {
                advancedCss = BookStyleCssTemplate.ForFormat(style, format);
            }
            if (leaf)
            {
                advancedCss = BookStyleExtraCss.ForScreenPreview(advancedCss);
            }
            css.Append(advancedCss);
        }
        else
        {
            // SpecialBlocks adds the message, system-line and subtitle styles, and only in
            // Standard mode.
            if (style.SpecialBlocks)
            {
                css.Append(SpecialBlockRules());
            }
            var extra = BookStyleExtraCss.Sanitise(style.ExtraCss);
            if (extra.Length > 0)
            {
                // Extra CSS is appended after all generated rules so it can override them.
                css.Append(leaf ? BookStyleExtraCss.ForScreenPreview(extra) : extra);
            }
        }
        if (leaf && ebook)
        {
            // Appended last with !important so neither earlier rules nor author CSS can bring back
            // scrolling, page-height minimums or padding inside the leaf.
            css.Append("html,body{background:").Append(surface).Append(" !important;overflow:hidden !important;}");
            css.Append(".spread{overflow:hidden;}");
            css.Append(".title-page,.print-toc,.toc,.pdf-about,.about-author,.chapter,.chapter-title-page{min-height:0 !important;height:auto;flex:1 1 auto;padding:0 !important;}");
            css.Append(".title-page{justify-content:center;align-items:center;text-align:center;}");
            css.Append(".chapter{display:flex;flex-direction:column;justify-content:flex-start;}");
            css.Append(".chapter-body{flex:0 1 auto;margin:0;}");
            css.Append(".chapter-title-page{break-before:auto !important;break-after:auto !important;page-break-before:auto !important;page-break-after:auto !important;}");
        }
        if (watermark is not null)
        {
            // Only the presence of a watermark is checked here; its contents are not read.
            css.Append(".arc-banner{margin:0;padding:.7rem 1rem;background:#161311;color:#f4efe6;font-size:12px;letter-spacing:.04em;text-align:center;}");
            css.Append(".arc-mark{pointer-events:none;position:fixed;inset:12vh 0 0;opacity:.12;font-size:18px;letter-spacing:.08em;text-transform:uppercase;transform:rotate(-28deg);white-space:nowrap;text-align:center;}");
        }
        return css.ToString();
    }

    /// <summary>
    /// The desk inlines every font as a data URL and sizes text through --manuscript-zoom (default
    /// 1) wherever zoomSize is passed, so the surface scales without regenerating the sheet.
    /// </summary>
    public static string Desk(BookStyle style, IReadOnlyList<BookStyleFontFile>? fonts = null)
    {
        var css = new StringBuilder();
        css.Append(FontFaces(fonts, relative: false));
        var body = BookStyleElements.Resolve(style, "body");
        css.Append(".manuscript-surface,.manuscript-desk{");
        AppendOptional(css, body, zoomSize: true);
        css.Append('}');
        css.Append(TypeRules(style, ".manuscript-surface", writingSurface: true));
        var scene = BookStyleElements.Resolve(style, "scene_break");
        // The glyph goes through BookStyleCss.Quote, which escapes quotes, backslashes and "<"; a
        // null glyph becomes an empty string.
        css.Append(".manuscript-surface hr::after{content:").Append(CssQuote(style.SceneBreakGlyph)).Append(';');
        AppendOptional(css, scene, zoomSize: true);
        css.Append('}');
        return css.ToString();
    }

    public static string TypeRules(BookStyle style, string prefix, bool writingSurface = false)
    {
        var css = new StringBuilder();
        // An empty prefix is the pack case: body text targets .chapter-body p, and the chapter
        // elements and drop cap are added. With a prefix, selectors are scoped by Join and those
        // extras are skipped.
        var empty = string.IsNullOrEmpty(prefix);
        Write(css, prefix, empty ? ".chapter-body p" : "p", BookStyleElements.Resolve(style, "body"), paragraph: true, writingSurface: writingSurface);
        Write(css, prefix, "h1", BookStyleElements.Resolve(style, "h1"));
        Write(css, prefix, "h2", BookStyleElements.Resolve(style, "h2"));
        Write(css, prefix, "h3", BookStyleElements.Resolve(style, "h3"));
        Write(css, prefix, "h4", BookStyleElements.Resolve(style, "h4"));
        Write(css, prefix, "blockquote", BookStyleElements.Resolve(style, "blockquote"));
        Write(css, prefix, "code,pre", BookStyleElements.Resolve(style, "code"));
        if (empty)
        {
            Write(css, prefix, ".chapter-number", BookStyleElements.Resolve(style, "chapter_number"));
            Write(css, prefix, ".chapter-title", BookStyleElements.Resolve(style, "chapter_title"));
            Write(css, prefix, ".scene-break", BookStyleElements.Resolve(style, "scene_break"));
            Write(css, prefix, ".running-header,.running-footer", BookStyleElements.Resolve(style, "running"));
            var drop = BookStyleElements.Resolve(style, "drop_cap");
            // The drop-cap letter gets a fixed float and spacing; AppendOptional then adds
            // whatever properties the drop_cap element sets.
            css.Append(".chapter-body p.drop-cap .drop-cap-letter{float:left;line-height:.8;padding:.08em .12em 0 0;");
            AppendOptional(css, drop);
            css.Append('}');
        }
        return css.ToString();
    }

    public static string FontFaces(IReadOnlyList<BookStyleFontFile>? fonts, bool relative)
    {
        if (fonts is null || fonts.Count == 0)
        {
            return "";
        }
        var css = new StringBuilder();
        foreach (var font in fonts)
        {
            // relative pairs with files stored under fonts/ by PackFileName; otherwise the font
            // bytes are inlined as a base64 data URL.
            var src = relative
                ? "url('fonts/" + PackFileName(font) + "') format('" + BookFontFormats.CssFormat(font.Format) + "')"
                : "url('" + DataUrl(font.Bytes, font.Format) + "') format('" + BookFontFormats.CssFormat(font.Format) + "')";
            css.Append("@font-face{font-family:").Append(CssQuote(font.Family));
            css.Append(";font-style:").Append(font.Italic ? "italic" : "normal");
            css.Append(";font-weight:").Append(font.Weight);
            css.Append(";src:").Append(src);
            // font-display:block is applied only to inlined fonts.
            if (!relative)
            {
                css.Append(";font-display:block");
            }
            css.Append(";}");
        }
        return css.ToString();
    }

    public static string PackFileName(BookStyleFontFile font)
    {
        var slug = FileSlug.From(font.Family);
        var style = font.Italic ? "italic" : "normal";
        // For example, a weight-700 italic font with Format "woff2" gives
        // "<slug>-700-italic.woff2"; the extension is font.Format exactly as stored.
        return $"{slug}-{font.Weight}-{style}.{font.Format}";
    }

    public static string DataUrl(byte[] bytes, string format)
    {
        var mime = BookFontFormats.ContentType(format);
        return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
    }

    static void Write(StringBuilder css, string prefix, string selector, BookStyleType type, bool paragraph = false, bool writingSurface = false)
    {
        var target = string.IsNullOrEmpty(prefix) ? selector : Join(prefix, selector);
        css.Append(target).Append('{');
        // zoomSize follows writingSurface, so only calls that pass writingSurface get the zoom
        // calc from this path.
        AppendOptional(css, type, zoomSize: writingSurface);
        if (paragraph)
        {
            // The desk ignores indent settings: paragraphs always get a 1.55em bottom gap and no
            // indent.
            if (writingSurface)
            {
                css.Append("margin:0 0 1.55em;text-indent:0;");
                css.Append('}');
                return;
            }
            // A positive indent switches to indented print style; zero or null falls through to
            // spaced paragraphs.
            if (type.FirstLineIndentEm is { } indent && indent > 0)
            {
                // Indented paragraphs carry no extra vertical margin — the
                // first-line indent does the separating, as in print.
                css.Append("margin:0;hyphens:auto;text-indent:").Append(Number(indent, "0.##")).Append("em;");
                css.Append('}');
                if (string.IsNullOrEmpty(prefix))
                {
                    // The indent is cleared where a paragraph opens a section: after headings, on
                    // the first paragraph after a chapter opener, after a scene break and on
                    // drop-cap paragraphs.
                    css.Append("h1+p,h2+p,h3+p,h4+p,.chapter-open+.chapter-body>p:first-child,.scene-break+p,.chapter-body p.drop-cap{text-indent:0;}");
                }
                else
                {
                    // The prefixed form clears the indent only after h1 to h3 and inside
                    // blockquotes.
                    css.Append(prefix).Append(" h1+p,").Append(prefix).Append(" h2+p,").Append(prefix).Append(" h3+p,").Append(prefix)
                       .Append(" blockquote p{text-indent:0;}");
                }
                return;
            }
            // This shorthand follows AppendOptional's output in the same block, so it overrides
            // any margin-top or margin-bottom from SpaceBeforeEm or SpaceAfterEm. The indented
            // branch's margin:0 does the same.
            css.Append("margin:0 0 .85em;hyphens:auto;");
        }
        css.Append('}');
    }

    static void AppendOptional(StringBuilder css, BookStyleType type, bool zoomSize = false)
    {
        // Only properties the element sets are emitted, so unset values inherit from surrounding
        // rules.
        if (!string.IsNullOrWhiteSpace(type.Font))
        {
            css.Append("font-family:").Append(BookStyleFonts.Css(type.Font)).Append(';');
        }
        // SizePt wins over SizeEm when both are set. With zoomSize, a 12pt size becomes calc(12pt
        // * var(--manuscript-zoom, 1)).
        if (type.SizePt is { } size)
        {
            css.Append("font-size:");
            if (zoomSize)
            {
                css.Append("calc(")
                   .Append(Number(size, "0.#"))
                   .Append("pt * var(")
                   .Append("--manuscript-zoom")
                   .Append(", 1))");
            }
            else
            {
                css.Append(Number(size, "0.#")).Append("pt");
            }
            css.Append(';');
        }
        else if (type.SizeEm is { } units)
        {
            css.Append("font-size:").Append(Number(units, "0.##")).Append("em;");
        }
        if (type.LineHeight is { } line)
        {
            css.Append("line-height:").Append(Number(line, "0.##")).Append(';');
        }
        if (type.Weight is { } weight)
        {
            css.Append("font-weight:").Append(weight).Append(';');
        }
        if (type.Italic is { } italic)
        {
            css.Append("font-style:").Append(italic ? "italic" : "normal").Append(';');
        }
        if (type.LetterSpacingEm is { } letter)
        {
            css.Append("letter-spacing:").Append(Number(letter, "0.###")).Append("em;");
        }
        // Only "uppercase" and "small-caps" produce output, and small caps map to font-variant,
        // not text-transform.
        if (type.Transform == "uppercase")
        {
            css.Append("text-transform:uppercase;");
        }
        else if (type.Transform == "small-caps")
        {
            css.Append("font-variant:small-caps;");
        }
        if (!string.IsNullOrWhiteSpace(type.Align))
        {
            // Any non-blank Align value is written as given.
            css.Append("text-align:").Append(type.Align == "justify" ? "justify" : type.Align).Append(';');
        }
        if (type.SpaceBeforeEm is { } beforeGap)
        {
            css.Append("margin-top:").Append(Number(beforeGap, "0.##")).Append("em;");
        }
        if (type.SpaceAfterEm is { } afterGap)
        {
            css.Append("margin-bottom:").Append(Number(afterGap, "0.##")).Append("em;");
        }
    }

    static string Join(string prefix, string selector)
    {
        // For example, (".manuscript-surface", "code,pre") gives ".manuscript-surface
        // code,.manuscript-surface pre". Comma parts always get a space, even when a part starts
        // with a dot.
        if (selector.Contains(','))
        {
            return string.Join(',', selector.Split(',').Select(part => prefix + " " + part.Trim()));
        }
        if (selector.StartsWith('.'))
        {
            // A class selector attaches to the same element, e.g. ".manuscript-surface.x"; other
            // selectors become descendants.
            return prefix + selector;
        }
        return prefix + " " + selector;
    }

    static string Inches(decimal value) => (value * 96m).ToString("0.##", CultureInfo.InvariantCulture) + "px";
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator whatever the host locale.
    /// </summary>
    static string Number(decimal value, string format) => value.ToString(format, CultureInfo.InvariantCulture);

    static string CssQuote(string value) => BookStyleCss.Quote(value);

    static string SpecialBlockRules()
    {
        // These are fixed rules that do not depend on any style value.
        return ".message-block,.system-line,.chapter-subtitle{text-indent:0;}"
            + ".message-block p,.system-line,.chapter-subtitle{text-indent:0;}"
            + ".message-block{font-family:\"Courier New\",Courier,monospace;font-size:.9em;line-height:1.32;"
            + "margin:1.05em .4em;padding:.52em .62em;text-align:left;background:#f7f7f4;"
            + "border:.6pt solid #9a9a92;}"
            + ".message-block p{margin:.38em 0;}"
            + ".system-line{font-family:\"Courier New\",Courier,monospace;font-size:.82em;letter-spacing:.04em;line-height:1.35;"
            + "margin:1em .5em;padding:.5em .56em;text-align:left;background:#eeeeea;"
            + "border-top:1.1pt solid #222;border-bottom:1.1pt solid #222;}"
            + ".chapter-subtitle{display:table;margin:0 auto 1.4em;padding:.25em .18in;"
            + "border-top:.5pt solid #777;border-bottom:.5pt solid #777;text-align:center;font-style:italic;}";
    }
}
