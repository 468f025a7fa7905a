/*
 * Checks idea-card input, tests cards against book and character filters, and builds the board
 * preview and the text appended when a card is promoted into a bible entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belretor.Domain.Contracts;

namespace Belretor.Domain;

/// <summary>Validation for the Ideas board.</summary>
public static class IdeasRules
{
    public const int BodyMaxLength = 32000;
    public const int PreviewChars = 240;

    /// <summary>
    /// Returns the first failing message, checking kind, title, body length and column in that
    /// order, or null when all pass. A null body counts as empty and a blank column is allowed.
    /// </summary>
    public static string? Validate(string? kind, string? title, string? body, string? column = null)
    {
        if (!IdeaCardKinds.IsValid(kind)) return "Card kind must be premise, spark, beat, question, or cast.";
        var titleError = TitleRules.Validate(title);
        if (titleError is not null) return titleError;
        if ((body ?? "").Length > BodyMaxLength)
            return $"Card body must be {BodyMaxLength} characters or fewer.";
        if (!string.IsNullOrWhiteSpace(column) && !IdeaBoardColumns.IsSlug(column))
            return "Column slug must be letters, numbers, dashes, or underscores.";
        return null;
    }

    /// <summary>True when the card matches a book / character filter.</summary>
    public static bool MatchesFilter(IEnumerable<IdeaCardTagDto> tags, Guid? bookId, Guid? characterId)
    {
        // Materialised once because the tags may be scanned twice, once per filter.
        var tagList = tags as IList<IdeaCardTagDto> ?? tags.ToList();
        // A card is rejected when no tag has both the Book kind and the requested id. A null or
        // Guid.Empty filter is skipped, and when both filters are set the card must match both.
        if (bookId is { } book && book != Guid.Empty
            && tagList.All(tag => tag.Kind != IdeaTagKinds.Book || tag.Id != book))
            return false;
        if (characterId is { } character && character != Guid.Empty
            && tagList.All(tag => tag.Kind != IdeaTagKinds.Character || tag.Id != character))
            return false;
        return true;
    }

    /// <summary>HTML preview for the board, trimmed for the shelf.</summary>
    public static string PreviewHtml(string? body)
    {
        var text = (body ?? "").Trim();
        if (text.Length == 0) return "";
        // A 300-character body keeps its first 240 characters, with trailing spaces trimmed, plus
        // an ellipsis before markdown conversion.
        return MarkdownToHtml.Convert(text.Length <= PreviewChars ? text : text[..PreviewChars].TrimEnd() + "…");
    }

    /// <summary>Append a promoted card to an entity's bible body, separated by a markdown rule.</summary>
    public static string MergeIntoBible(string? existingBody, string cardTitle, string? cardBody)
    {
        // With existing body "Old" and card "Fox" / "Red", the result is "Old", a blank line,
        // "---", a blank line, then "Fox", a blank line and "Red".
        var body = string.IsNullOrWhiteSpace(cardBody)
            ? cardTitle.Trim()
            : cardTitle.Trim() + "\n\n" + cardBody.Trim();
        if (string.IsNullOrWhiteSpace(existingBody)) return body;
        return existingBody.TrimEnd() + "\n\n---\n\n" + body;
    }
}
