using System;
namespace Belretor.Domain.Contracts;
/// <summary>Cover image state for a book (migration 021). Placeholder PNG, optional Grok artwork, or uploaded JPEG/PNG under the catalog root.</summary>
public sealed record BookCoverDto(
    Guid BookId,
    bool HasCover,
    string? Source,
    string? ContentType,
    string? Prompt,
    bool Generated,
    bool GrokConfigured,
    string? ImagePath,
    string Disclosure,
    PrintCoverDto? Print = null);
