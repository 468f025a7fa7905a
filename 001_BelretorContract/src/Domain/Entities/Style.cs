namespace Belretor.Domain.Entities;

// The manuscript's typeset configuration.
//
// The font and page vocabularies are *named keys*, not free CSS blobs.
// "georgia", "baskerville", "letter", "pocket" are slugs the renderer maps to
// real values. Two reasons for the indirection: the render templates live next
// to those definitions and stay the single source of truth, and a named key is
// the same whether it lands in a CSS var, a PDFSharp page size, or a row.
public sealed record BookStyle
{
    public Guid BookId { get; init; }
    public string Preset { get; init; } = "trade_paperback";
    public string BodyFont { get; init; } = "georgia";
    public string HeadingFont { get; init; } = "palatino";
    public decimal BodySizePt { get; init; } = 11;
    public decimal LineHeight { get; init; } = 1.4m;
    public string Alignment { get; init; } = "justified";
    public string PageSize { get; init; } = "5.5x8.5";
    public decimal MarginTopIn { get; init; } = .75m;
    public decimal MarginBottomIn { get; init; } = .75m;
    public decimal MarginInsideIn { get; init; } = .85m;
    public decimal MarginOutsideIn { get; init; } = .65m;
    public bool ShowChapterNumber { get; init; } = true;
    public bool ShowChapterTitle { get; init; } = true;
    public bool DropCap { get; init; } = true;
    public string SceneBreakGlyph { get; init; } = "* * *";
    public string RunningHeader { get; init; } = "title";   // title | author | none
    public string RunningFooter { get; init; } = "page";    // page | none
    public string PaperStock { get; init; } = "cream";      // cream | white
    // The author's genre/preset choice for how a chapter opens. style_page.txt
    // rule 8 keeps the two drop caps apart: trade_paperback defaults to 'inline'
    // and reserves the sunk cap for the novel presets. Setting it on
    // trade_paperback opts that book into switched mode.
    public string ChapterOpener { get; init; } = "inline"; // inline | sunk
    public bool SpecialBlocks { get; init; } = true;
    public string ExtraCss { get; init; } = "";

    // The generation path. 'standard' runs the legacy EbookCss line below
    // through Tables.Css. 'context' runs DESIGN.md, which codegen turns into
    // EbookCss so the same file styles the web reader and the ebook renderer.
    // The legacy column stays, untouched, so turning this off restores exactly
    // what was there.
    public string StyleMode { get; init; } = "standard"; // standard | context

    // The full stylesheet the renderer uses, owned by the ebook skill pass and
    // applied on every preview/PDF/EPUB. This is what makes the look manuscript-
    // specific: bespoke .fleuron glyph, .display-line treatments, .entity-nav,
    // page-size rules. Empty (and ExtraCss empty) means the renderer falls back
    // to the canonical starter stylesheet, so a freshly-seeded book is never
    // unstyled. ExtraCss stays for quick user overrides and is appended after.
    public string EbookCss { get; init; } = "";

    // The reader's write-through of style_page.txt's element table: the roles
    // and the look each one could take, serialised. Built in the ebook pass.
    public string Elements { get; init; } = "{}";

    // The last rendered preview, so flipping between books doesn't re-render and
    // reopening a book doesn't start from blank. Tied to a fingerprint of the
    // inputs that shape the render — page_frame (which carries the rendered
    // page size, so a size change re-renders) and ebook_css. The client checks
    // the hash before reusing this. Empty until a preview has been generated.
    public string PreviewHtml { get; init; } = "";
    public string PreviewSourceHash { get; init; } = "";
    public DateTimeOffset? PreviewBuiltAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
