using System;

namespace Belretor.Domain.Contracts;

/// <summary>One gallery image of a Bible entry. IsFace marks the entry's
/// portrait image.</summary>
public sealed record BibleImageDto(
    Guid Id,
    Guid EntryId,
    string ImagePath,
    bool IsFace,
    string? Source,
    string? Prompt,
    DateTimeOffset CreatedAt);
