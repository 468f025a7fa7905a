/*
 * Immutable records for appearance and spelling settings, account closure and AI memory entries.
 */
namespace Belretor.Domain.Contracts;

public sealed record AppearanceDto(string Appearance);
public sealed record UpdateAppearanceRequest(string Appearance);
public sealed record SpellingDto(string Locale);
public sealed record UpdateSpellingRequest(string Locale);
/// <summary>
/// Reason and Note default to null, so callers may leave out both.
/// </summary>
public sealed record CloseAccountRequest(string? Reason = null, string? Note = null);
public sealed record AuthorAiMemoryDto(Guid Id, string Title, string Body, int SortOrder, DateTimeOffset UpdatedAt);
