/*
 * Generates the print and ebook pack stylesheets from a BookStyle as CSS text, and seeds
 * Advanced-mode styles with them. Print and Ebook follow the same path. Each resolves the body and
 * chapter-title type specs, falls back to the style-wide font, size and leading fields, formats
 * numbers through Number, picks opener and drop-cap snippets, then splices everything into a raw
 * interpolated template. ForFormat chooses between the two sheets, and SeedAdvanced calls them
 * only for sheets that are blank. LooksLikeFullSheet is a standalone check on stored CSS, and
 * PackSelectorGuide lists the selectors the templates style.
 */
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// Full stylesheets for Advanced packs. Selector names match what the pack
/// emits; packs may replace wholesale.
/// </summary>
public static class BookStyleCssTemplate
{
    /// <summary>Selector reference shown beside the Advanced editor.</summary>
    public const string PackSelectorGuide = """
        body[data-format="print"]  body[data-format="ebook"]
        :root --body-size --body-leading --body-font --title-font --subtitle-font --mono --print-page-width --print-page-height
        .title-page  .subtitle  .byline  .isbns
        .print-toc.toc
        .chapter-title-page  .chapter-title-page.first-chapter
        h1.chapter-heading  .chapter-kicker  .chapter-title
        .chapter-subtitle  .chapter-dateline
        .chapter-body  p  .drop-cap  .drop-cap-letter
        .scene-break
        .message-block  (letters / FROM: blocks)
        .system-block  .system-line  (ALL-CAPS status)
        h1 h2 h3 h4  blockquote  pre  code
        .about-author.pdf-about
        .running-header  .running-footer
        Print only: @page  @page :left  @page :right  @page frontmatter  @page first-chapter  @page backmatter
        """;

    /// <summary>
    /// True when stored CSS is worth replacing with the starter.
    /// Generic body-only text must not block master packs.
    /// </summary>
    public static bool LooksLikeFullSheet(string? css)
    {
        // Short or blank input is rejected before any search. A 300-character sheet that contains
        // "@page" still returns false, so only sheets of at least 400 characters can qualify.
        if (string.IsNullOrWhiteSpace(css) || css.Length < 400)
        {
            return false;
        }

        // Any one marker is enough. The searches are ordinal and therefore case-sensitive, so
        // ".Chapter-Title-Page" would not match. A 500-character sheet that styles only body and p
        // has none of the markers and returns false.
        return css.Contains(".chapter-title-page", StringComparison.Ordinal)
            || css.Contains(".chapter-kicker", StringComparison.Ordinal)
            || css.Contains(".message-block", StringComparison.Ordinal)
            || css.Contains("@page", StringComparison.Ordinal);
    }

    /// <summary>
    /// Opening a master pack should show filled editors.
    /// Keeps any hand-authored Advanced body CSS.
    /// </summary>
    public static BookStyle SeedAdvanced(BookStyle style)
    {
        // The with expression builds a new copy and leaves the caller's style unchanged. The three
        // forced settings override whatever the stored style had.
        var next = style with
        {
            StyleMode = "advanced",
            SpecialBlocks = true,
            ChapterOpener = "title_page",
        };
        // The sheets are generated from next rather than style, so the forced ChapterOpener and
        // DropCap-independent overrides feed into the opener choice in Print and Ebook. An
        // ExtraCss holding only whitespace counts as empty and is regenerated; any other text is
        // kept verbatim.
        var extraCss = string.IsNullOrWhiteSpace(next.ExtraCss)
            ? Print(next)
            : next.ExtraCss!;
        // The ebook sheet is decided on its own. A style with hand-written print CSS but an empty
        // ebook sheet gets only its ebook sheet generated.
        var ebookCss = string.IsNullOrWhiteSpace(next.EbookCss)
            ? Ebook(next)
            : next.EbookCss!;
        // The second with applies both sheets at once. Because next already carries the forced
        // mode, the result has advanced mode plus both CSS fields filled.
        return next with
        {
            ExtraCss = extraCss,
            EbookCss = ebookCss,
        };
    }

    /// <summary>
    /// Any format that PackFormats.IsEbook does not accept, including an unrecognised string, gets
    /// the print sheet, so print is the default.
    /// </summary>
    public static string ForFormat(BookStyle style, string format)
    {
        if (!PackFormats.IsEbook(format))
        {
            return Print(style);
        }

        return Ebook(style);
    }

    /// <summary>
    /// Builds the print sheet. Each value comes from the role-resolved spec first and the
    /// style-wide field second. For example, a null body.SizePt with BodySizePt 11 gives
    /// "--body-size: 11pt".
    /// </summary>
    public static string Print(BookStyle style)
    {
        // Item1 and Item2 become --print-page-width and --print-page-height in inches. The height
        // variable also drives the page-owning opener's min-height and the title page's
        // min-height.
        var dims = BookStylePageSizes.Inches(style.PageSize);
        // Only the body and chapter-title roles are resolved here. Every other element in the
        // template uses fixed values regardless of its role settings.
        var body = BookStyleElements.Resolve(style, BookStyleRoles.Body);
        var title = BookStyleElements.Resolve(style, BookStyleRoles.ChapterTitle);
        // The chapter-title font falls back to HeadingFont. The subtitle font below takes
        // HeadingFont directly, so a role override never reaches h2–h4 or the kicker.
        var bodyFont = BookStyleFonts.Css(body.Font ?? style.BodyFont);
        var titleFont = BookStyleFonts.Css(title.Font ?? style.HeadingFont);
        var headFont = BookStyleFonts.Css(style.HeadingFont);
        // The monospace stack is fixed. It feeds the message, system, pre and code rules whatever
        // fonts the style chooses.
        var monoFont = BookStyleFonts.Css("courier");
        // Number trims the decimal, so 11.50 becomes "11.5" and 12 becomes "12".
        var bodyPt = Number(body.SizePt ?? style.BodySizePt);
        var bodyLeading = Number(body.LineHeight ?? style.LineHeight);
        // With no body indent set, the print default is 1.2em, while the ebook sheet uses 1.5em.
        var indent = Number(body.FirstLineIndentEm ?? 1.2m);
        // Only the exact string "rag" gives left alignment. Null, "justify" or any other value
        // gives justify.
        var align = style.Alignment == "rag" ? "left" : "justify";
        // This snippet is a list of bare declarations, spliced inside the .chapter-title-page
        // block. A page-owning opener starts on a right-hand page, forces a break after itself,
        // and reserves the page height minus 1.6in, so the flex column centres the title
        // vertically. Otherwise the title flows with the text and gets only top padding.
        var opener = BookStyleOpeners.OwnsPage(style.ChapterOpener)
            ? """
              break-before: right;
              break-after: page;
              page-break-before: right;
              page-break-after: always;
              min-height: calc(var(--print-page-height) - 1.6in);
              """
            : """
              break-before: auto;
              break-after: auto;
              min-height: 0;
              padding-top: 1.4rem;
              """;
        // With drop caps off, the rule is still emitted. It resets float, size and padding, so
        // markup carrying the drop-cap class renders as an ordinary letter; the ebook sheet emits
        // nothing in that case instead.
        var dropLetter = style.DropCap
            ? """
              .chapter-body p.drop-cap .drop-cap-letter {
                float: left;
                font-size: 3.1em;
                font-weight: 700;
                line-height: 0.8;
                padding: 0.08em 0.12em 0 0;
              }
              """
            : """
              .chapter-body p.drop-cap .drop-cap-letter {
                float: none;
                font-size: inherit;
                padding: 0;
              }
              """;
        // The $$ raw string uses double braces for interpolation, so CSS's single braces stay
        // literal. Whitespace before the closing quotes is stripped from every line, and inserted
        // snippets keep their own line breaks. The var(--print-margin-top, 0.75in) and
        // bottom-margin lookups use 0.75in whenever those variables are not defined on the page.
        return $$"""
            /* Belretor pack stylesheet — print
             *
             * Selectors the pack emits. Replace this file, or edit in place.
             * Faces come from Style → Fonts (injected as @font-face). Family
             * names here must match those faces.
             *
             *   body[data-format="print"]
             *   .title-page  .subtitle  .byline  .isbns
             *   .print-toc.toc
             *   .chapter-title-page  .chapter-title-page.first-chapter
             *   h1.chapter-heading  .chapter-kicker  .chapter-title
             *   .chapter-subtitle  .chapter-dateline
             *   .chapter-body  p  .drop-cap  .drop-cap-letter
             *   .scene-break
             *   .message-block  (letters / FROM: blocks)
             *   .system-block  .system-line  (ALL-CAPS status)
             *   h1 h2 h3 h4  blockquote  pre  code
             *   .about-author.pdf-about
             *   @page  @page :left  @page :right
             *   @page frontmatter  @page first-chapter  @page backmatter
             *
             * Trim size and mirrored margins are also injected from Page.
             * Override them here if you need to.
             */

            :root {
              --body-size: {{bodyPt}}pt;
              --body-leading: {{bodyLeading}};
              --body-font: {{bodyFont}};
              --title-font: {{titleFont}};
              --subtitle-font: {{headFont}};
              --mono: {{monoFont}};
              --print-page-width: {{Number(dims.Item1)}}in;
              --print-page-height: {{Number(dims.Item2)}}in;
            }

            html {
              font-size: var(--body-size);
            }

            body {
              color: #111;
              background: transparent;
              font-family: var(--body-font);
              font-size: 1rem;
              line-height: var(--body-leading);
              text-align: {{align}};
              margin: 0;
              hyphens: auto;
              -webkit-hyphens: auto;
              font-kerning: normal;
              font-variant-ligatures: common-ligatures;
              widows: 2;
              orphans: 2;
            }

            p {
              margin: 0;
              text-indent: {{indent}}em;
            }

            h1 + p,
            h2 + p,
            h3 + p,
            h4 + p,
            hr + p,
            .scene-break + p,
            .title-page + p,
            .print-toc + p,
            .pdf-about + p,
            .chapter-title-page + .chapter-body > p:first-child,
            .chapter-body p.drop-cap {
              text-indent: 0;
            }

            h1, h2, h3, h4 {
              break-after: avoid;
              page-break-after: avoid;
              hyphens: none;
              -webkit-hyphens: none;
              text-align: center;
            }

            h1 {
              font-family: var(--title-font);
              font-size: 1.35rem;
              font-weight: 700;
              letter-spacing: 0.14em;
              line-height: 1.25;
              margin: 2.5rem 0 2.25rem;
              text-transform: uppercase;
            }

            h2 {
              font-family: var(--subtitle-font);
              font-size: 1.1rem;
              font-weight: 600;
              letter-spacing: 0.04em;
              margin: 2rem 0 1rem;
            }

            h3 {
              font-family: var(--subtitle-font);
              font-size: 1rem;
              font-style: italic;
              font-weight: normal;
              margin: 1.5rem 0 0.75rem;
            }

            h4 {
              font-family: var(--subtitle-font);
              font-size: 0.95rem;
              font-weight: 600;
              margin: 1.2rem 0 0.6rem;
            }

            .title-page {
              page: frontmatter;
              break-after: right;
              page-break-after: right;
              display: flex;
              flex-direction: column;
              justify-content: center;
              text-align: center;
              min-height: calc(var(--print-page-height) - var(--print-margin-top, 0.75in) - var(--print-margin-bottom, 0.75in));
              padding: 0.55in 0;
            }

            .title-page h1 {
              break-before: auto;
              break-after: auto;
              font-size: 1.62rem;
              letter-spacing: 0.12em;
              line-height: 1.28;
              margin: 0 auto 0.58in;
              max-width: 3.45in;
            }

            .title-page::before,
            .title-page::after {
              border-top: 0.5pt solid #777;
              content: "";
              display: block;
              margin: 0 auto;
              width: 1.55in;
            }

            .title-page::before {
              margin-bottom: 0.32in;
            }

            .title-page p,
            .title-page .byline,
            .title-page .subtitle,
            .title-page .isbns {
              font-family: var(--subtitle-font);
              font-size: 0.95rem;
              text-indent: 0;
              letter-spacing: 0.12em;
              margin: 0 0 0.34in;
              text-transform: uppercase;
            }

            .print-toc,
            .toc {
              page: frontmatter;
              break-after: page;
              page-break-after: always;
              padding-top: 0.4in;
            }

            .print-toc h1,
            .print-toc h2,
            .toc h1,
            .toc h2 {
              font-size: 1rem;
              letter-spacing: 0.16em;
              margin: 0 0 1.1rem;
              text-transform: uppercase;
            }

            .print-toc ol,
            .toc ol {
              list-style: none;
              margin: 0;
              padding: 0;
            }

            .print-toc li,
            .toc li {
              line-height: 1.25;
              margin: 0.34rem 0;
            }

            .print-toc a,
            .toc a,
            a {
              color: inherit;
              text-decoration: none;
            }

            .chapter-title-page {
              align-items: center;
              display: flex;
              flex-direction: column;
              justify-content: center;
              text-align: center;
              {{opener}}
            }

            .chapter-title-page.first-chapter {
              page: first-chapter;
            }

            h1.chapter-heading {
              break-before: auto;
              break-after: avoid;
              margin: 0 auto;
              max-width: 4.45in;
              padding: 0;
            }

            h1.chapter-heading::before,
            h1.chapter-heading::after {
              border-top: 0.5pt solid #777;
              content: "";
              display: block;
              margin: 0 auto;
              width: 1.15in;
            }

            h1.chapter-heading::before {
              margin-bottom: 0.42rem;
            }

            h1.chapter-heading::after {
              margin-top: 0.7rem;
            }

            .chapter-kicker,
            .chapter-number {
              display: block;
              font-family: var(--subtitle-font);
              font-size: 0.67rem;
              font-weight: 600;
              letter-spacing: 0.22em;
              line-height: 1;
              margin-bottom: 0.44rem;
              text-transform: uppercase;
            }

            .chapter-title {
              display: block;
              font-family: var(--title-font);
              font-size: 1.58rem;
              font-weight: 700;
              letter-spacing: 0.13em;
              line-height: 1.18;
              text-transform: uppercase;
            }

            .chapter-subtitle,
            .chapter-dateline {
              border-bottom: 0.5pt solid #777;
              border-top: 0.5pt solid #777;
              display: table;
              font-family: var(--subtitle-font);
              font-size: 0.86rem;
              font-style: normal;
              font-weight: 400;
              margin: 1.15rem auto 0;
              padding: 0.25rem 0.18in;
              text-align: center;
              text-indent: 0;
            }

            .chapter-title-page .chapter-subtitle,
            .chapter-title-page .chapter-dateline {
              margin-top: 1.15rem;
            }

            .chapter-subtitle p,
            .chapter-dateline p,
            .message-block p,
            .system-block p,
            .system-line p,
            .pdf-about p,
            .about-author p {
              text-indent: 0;
            }

            .message-block,
            .system-block,
            .system-line {
              break-inside: avoid;
              page-break-inside: avoid;
            }

            .message-block {
              background: #f7f7f4;
              border: 0.6pt solid #9a9a92;
              font-family: var(--mono);
              font-size: 0.9rem;
              line-height: 1.32;
              margin: 1.05rem 0.16in;
              padding: 0.52rem 0.62rem;
              text-align: left;
            }

            .message-block p {
              margin: 0.38rem 0;
            }

            .message-block p:first-child {
              margin-top: 0;
            }

            .message-block p:last-child {
              margin-bottom: 0;
            }

            .message-block strong {
              font-family: var(--mono);
              font-size: 0.78rem;
              letter-spacing: 0.04em;
              text-transform: uppercase;
            }

            .system-block,
            .system-line {
              background: #eeeeea;
              border-bottom: 1.1pt solid #222;
              border-top: 1.1pt solid #222;
              font-family: var(--mono);
              font-size: 0.82rem;
              letter-spacing: 0.04em;
              line-height: 1.35;
              margin: 1rem 0.22in;
              padding: 0.5rem 0.56rem;
              text-align: left;
            }

            .system-block p,
            .system-line p {
              margin: 0.32rem 0;
            }

            hr,
            .scene-break {
              break-inside: avoid;
              page-break-inside: avoid;
              display: block;
              text-align: center;
              letter-spacing: 0.5em;
              margin: 1.5rem auto;
              border: 0;
            }

            blockquote {
              margin: 1.5em 1em;
              padding: 0.5em 1em;
              border-left: 3px solid #999;
              font-style: italic;
              color: #444;
            }

            blockquote p {
              text-indent: 0;
            }

            pre, code {
              font-family: var(--mono);
            }

            pre {
              font-size: 0.8rem;
              white-space: pre-wrap;
              break-inside: avoid;
              page-break-inside: avoid;
            }

            {{dropLetter}}

            .about-author,
            .pdf-about {
              page: backmatter;
              break-before: page;
              page-break-before: always;
              padding-top: 0.35in;
              text-align: center;
            }

            .about-author h2,
            .pdf-about h2 {
              font-family: var(--subtitle-font);
              font-size: 1rem;
              letter-spacing: 0.12em;
              margin: 0 0 1rem;
              text-transform: uppercase;
            }

            .about-author img {
              display: block;
              margin: 0 auto 1.1em;
              max-width: 8rem;
              max-height: 10rem;
              object-fit: cover;
            }

            .running-header,
            .running-footer {
              display: none;
            }
            """;
    }

    /// <summary>EPUB/MOBI sheet.</summary>
    public static string Ebook(BookStyle style)
    {
        // Resolution works the same way as in Print. The difference is that the body size and
        // leading pass through PackFormats.ReaderBodyPt and ReaderLineHeight before formatting. No
        // page dimensions are read, because the ebook sheet has no @page or page-height variables.
        var body = BookStyleElements.Resolve(style, BookStyleRoles.Body);
        var title = BookStyleElements.Resolve(style, BookStyleRoles.ChapterTitle);
        var bodyFont = BookStyleFonts.Css(body.Font ?? style.BodyFont);
        var titleFont = BookStyleFonts.Css(title.Font ?? style.HeadingFont);
        var headFont = BookStyleFonts.Css(style.HeadingFont);
        var monoFont = BookStyleFonts.Css("courier");
        var bodyPt = Number(PackFormats.ReaderBodyPt(body.SizePt ?? style.BodySizePt));
        var bodyLeading = Number(PackFormats.ReaderLineHeight(
            body.LineHeight ?? style.LineHeight));
        var indent = Number(body.FirstLineIndentEm ?? 1.5m);
        // The same "rag" rule as Print applies, so any other alignment value, including null,
        // justifies.
        var align = style.Alignment == "rag" ? "left" : "justify";
        // Unlike Print, each branch here is a complete rule set placed at the template's top
        // level. The page-owning branch pushes the title down with 28% top padding inside a 72vh
        // minimum height. The other branch also styles .chapter-open with a bottom margin.
        var opener = BookStyleOpeners.OwnsPage(style.ChapterOpener)
            ? """
              .chapter-title-page {
                box-sizing: border-box;
                min-height: 72vh;
                margin: 0;
                padding-top: 28%;
                text-align: center;
              }
              """
            : """
              .chapter-title-page,
              .chapter-open {
                margin: 0 0 1.5em;
                text-align: center;
              }
              """;
        // When drop caps are off, this is an empty string, which leaves the drop-cap span unstyled
        // so it takes the paragraph's own font and size.
        var dropLetter = style.DropCap
            ? """
              .chapter-body p.drop-cap .drop-cap-letter {
                float: left;
                font-size: 3em;
                line-height: 0.8;
                margin-right: 0.1em;
                margin-top: 0.1em;
              }
              """
            : "";
        // Here body sets font-size directly from --body-size, while print goes through html and
        // rem. As a result, em sizes in this sheet scale from the reader-adjusted body size.
        return $$"""
            /* Belretor pack stylesheet — ebook
             *
             * Same selectors as print. No @page, no running headers.
             * Upload this to replace the ebook sheet; Print CSS is separate.
             */

            :root {
              --body-size: {{bodyPt}}pt;
              --body-leading: {{bodyLeading}};
              --body-font: {{bodyFont}};
              --title-font: {{titleFont}};
              --subtitle-font: {{headFont}};
              --mono: {{monoFont}};
            }

            body {
              font-family: var(--body-font);
              font-size: var(--body-size);
              line-height: var(--body-leading);
              text-align: {{align}};
              hyphens: auto;
              -webkit-hyphens: auto;
            }

            p {
              margin: 0 0 0.35em;
              text-indent: {{indent}}em;
            }

            h1 + p,
            h2 + p,
            h3 + p,
            h4 + p,
            .scene-break + p,
            .chapter-title-page + .chapter-body > p:first-child,
            .chapter-body p.drop-cap {
              text-indent: 0;
            }

            h1, h2, h3, h4 {
              text-align: center;
              hyphens: none;
              -webkit-hyphens: none;
              page-break-after: avoid;
            }

            h1 {
              font-family: var(--title-font);
              font-size: 1.8em;
              font-weight: 700;
              margin: 2em 0 1.5em;
              text-transform: uppercase;
              letter-spacing: 0.1em;
            }

            h2 {
              font-family: var(--subtitle-font);
              font-size: 1.4em;
              font-weight: 600;
              margin: 1.5em 0 1em;
            }

            h3 {
              font-family: var(--subtitle-font);
              font-size: 1.1em;
              font-weight: 400;
              font-style: italic;
              margin: 1.2em 0 0.8em;
            }

            .title-page {
              text-align: center;
              padding-top: 22%;
            }

            .title-page h1 {
              margin: 0 0 1em;
            }

            .subtitle {
              font-style: italic;
            }

            .byline {
              margin-top: 2rem;
              letter-spacing: 0.08em;
              text-transform: uppercase;
            }

            {{opener}}

            h1.chapter-heading {
              margin: 0;
            }

            .chapter-kicker,
            .chapter-number {
              display: block;
              font-family: var(--subtitle-font);
              font-size: 0.58em;
              font-weight: 600;
              letter-spacing: 0.24em;
              line-height: 1;
              margin-bottom: 0.8em;
              text-transform: uppercase;
            }

            .chapter-title {
              display: block;
              font-family: var(--title-font);
              font-size: 1em;
              font-weight: 700;
              letter-spacing: 0.12em;
              line-height: 1.25;
              text-transform: uppercase;
            }

            .chapter-subtitle,
            .chapter-dateline {
              font-family: var(--subtitle-font);
              font-size: 0.95em;
              margin: 1.4em auto 0;
              text-align: center;
              text-indent: 0;
            }

            .scene-break {
              display: block;
              text-align: center;
              margin: 1.5em 0;
              letter-spacing: 0.5em;
            }

            .message-block {
              font-family: var(--mono);
              font-size: 0.88em;
              line-height: 1.35;
              margin: 1.4em 0.5em;
              padding: 0.8em;
              text-align: left;
              text-indent: 0;
              background-color: #f2f2ee;
              border: 1px solid #999;
            }

            .system-block,
            .system-line {
              font-family: var(--mono);
              font-size: 0.88em;
              line-height: 1.35;
              margin: 1.4em 0.5em;
              padding: 0.8em;
              text-align: left;
              text-indent: 0;
              background-color: #e9e9e2;
              border-bottom: 2px solid #333;
              border-top: 2px solid #333;
            }

            .message-block p,
            .system-block p,
            .system-line p,
            .chapter-subtitle p {
              margin: 0.35em 0;
              text-indent: 0;
            }

            blockquote {
              margin: 1.5em 1em;
              padding: 0.5em 1em;
              border-left: 3px solid #999;
              font-style: italic;
              color: #444;
            }

            blockquote p {
              text-indent: 0;
            }

            pre, code {
              font-family: var(--mono);
              font-size: 0.85em;
            }

            code {
              background-color: #f0f0f0;
              padding: 0.1em 0.3em;
            }

            pre {
              background-color: #1a1a2e;
              color: #00ff88;
              padding: 1em;
              margin: 1.5em 0.5em;
              border-left: 3px solid #00ff88;
              white-space: pre-wrap;
              text-align: left;
              text-indent: 0;
            }

            {{dropLetter}}

            .about-author,
            .pdf-about {
              text-align: center;
            }

            .about-author img {
              display: block;
              margin: 0 auto 1.1em;
              max-width: 8rem;
              max-height: 10rem;
              object-fit: cover;
            }

            .running-header,
            .running-footer {
              display: none;
            }

            .toc ol,
            .print-toc ol {
              list-style-type: none;
              padding-left: 0;
            }
            """;
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator a '.', which CSS needs; under a culture that
    /// uses commas, 1.5 would print as "1,5" and break the declaration. "0.##" keeps at most two
    /// decimals and drops trailing zeros, so 1.333 becomes "1.33" and 1.20 becomes "1.2".
    /// </summary>
    private static string Number(decimal value) =>
        value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
