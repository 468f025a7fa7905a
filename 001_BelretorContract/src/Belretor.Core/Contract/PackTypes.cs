using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>One block of a pack chapter file.</summary>
public sealed record PackBlock(
    PackBlockKind Kind,
    string Text,
    int Level = 0,
    IReadOnlyList<string>? Items = null,
    string? Align = null,
    string? CssClass = null);

/// <summary>An inline run: plain text, or one with emphasis styling.</summary>
public sealed record PackInline(
    string Text,
    bool Bold = false,
    bool Italic = false,
    bool Code = false,
    bool Underline = false);
