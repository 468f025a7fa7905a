namespace Belretor.Domain;

/// <summary>
/// One type specification. Every property is optional;
/// <see cref="BookStyleElements.Resolve"/> yields the resolved
/// specification for a role at compile.
/// </summary>
public sealed class BookStyleType
{
    public string? Font { get; set; }
    public decimal? SizePt { get; set; }
    public decimal? SizeEm { get; set; }
    public decimal? LineHeight { get; set; }
    public int? Weight { get; set; }
    public bool? Italic { get; set; }
    public decimal? LetterSpacingEm { get; set; }
    /// <summary>none | uppercase | small-caps</summary>
    public string? Transform { get; set; }
    /// <summary>left | center | right | justify</summary>
    public string? Align { get; set; }
    public decimal? SpaceBeforeEm { get; set; }
    public decimal? SpaceAfterEm { get; set; }
    public decimal? FirstLineIndentEm { get; set; }
}
