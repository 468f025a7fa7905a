/*
 * Records holding a book's preview HTML, staleness flag, optional build time, style and per-page
 * HTML entries.
 */
using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

public sealed record BookPreviewPageDto(string Kind, string Label, string Html);

public sealed record BookPreviewDto(
    Guid BookId,
    string Html,
    bool Stale,
    DateTimeOffset? BuiltAt,
    BookStyleDto Style,
    IReadOnlyList<BookPreviewPageDto> Pages);
