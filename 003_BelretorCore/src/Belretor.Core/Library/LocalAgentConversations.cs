/*
 * Defines the records for local agent conversations: their scope, metadata and transcript paging,
 * plus a cached knowledge entity. A scope always names a library and series. Non-series kinds add
 * a book, and chapter or passage kinds also add a chapter. Validate checks that shape against an
 * optional passage source, while ValidateIdentity checks it without one and is what conversation
 * validation calls. From derives the kind from WholeChapter, so it matches the source check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Belretor.Core.Library;

public sealed record LocalAgentScope(
    Guid LibraryId,
    Guid SeriesId,
    string Kind,
    /// <summary>Resolved library-local book. Series scope leaves it empty.</summary>
    Guid? BookId = null,
    /// <summary>Resolved library-local chapter for chapter or passage scope.</summary>
    Guid? ChapterId = null)
{
    public void Validate(LocalPassageContext? source)
    {
        // Example: kind "book" with a ChapterId fails because false != true. Kind "chapter" or
        // "passage" with no source fails even when its ids are well formed.
        if (LibraryId == Guid.Empty || SeriesId == Guid.Empty ||
            BookId is Guid b && b == Guid.Empty ||
            ChapterId is Guid c && c == Guid.Empty ||
            Kind is not ("series" or "book" or "chapter" or "passage") ||
            (Kind == "series" && (BookId is not null || ChapterId is not null)) ||
            (Kind != "series" && (BookId is null || (Kind is "chapter" or "passage") != (ChapterId is not null))) ||
            (source is null && Kind is "chapter" or "passage"))
            throw new InvalidDataException("The conversation scope is invalid.");
        if (source is not null)
        {
            source.Validate();
            // A source must match every scope id and needs both book and chapter set, so a series
            // or book scope given a source throws here. WholeChapter must be true for "chapter"
            // and false for "passage".
            if (source.LibraryId != LibraryId || source.SeriesId != SeriesId ||
                BookId is not Guid book || source.BookId != book ||
                ChapterId is not Guid chapter || source.ChapterId != chapter ||
                Kind is ("chapter" or "passage") && (Kind == "chapter") != source.WholeChapter)
                throw new InvalidDataException("The conversation source does not match its scope.");
        }
    }

    public void ValidateIdentity()
    {
        if (Kind is "chapter" or "passage")
        {
            // Rechecks the ids as a book scope so that the chapter kinds' need for a source is
            // skipped. The chapter id is then checked on its own.
            var resolved = this with { Kind = "book", ChapterId = null };
            resolved.Validate(null);
            if (ChapterId is not Guid c || c == Guid.Empty)
                throw new InvalidDataException("A chapter scope needs a chapter.");
            return;
        }
        Validate(null);
    }

    public static LocalAgentScope From(LocalPassageContext source) =>
        new(source.LibraryId, source.SeriesId,
            source.WholeChapter ? "chapter" : "passage",
            source.BookId, source.ChapterId);
}

/// <summary>A user-visible agent conversation. Identity belongs to the store.</summary>
public sealed record LocalAgentConversation(
    Guid Id,
    LocalAgentScope Scope,
    string Title,
    DateTimeOffset CreatedAt,
    bool Archived = false,
    long Revision = 0)
{
    public void Validate()
    {
        if (Scope is null) throw new InvalidDataException("A conversation needs a scope.");
        Scope.ValidateIdentity();
        // Titles must be non-blank, at most 240 characters and free of control characters.
        if (Id == Guid.Empty ||
            string.IsNullOrWhiteSpace(Title) || Title.Length > 240 || Title.Any(char.IsControl) ||
            CreatedAt == default || Revision < 0)
            throw new InvalidDataException("The conversation metadata is invalid.");
    }

    /// <summary>
    /// The first 16 bytes of a SHA-256 hash over a fixed-format string, so the same library and
    /// book always give the same Guid.
    /// </summary>
    public static Guid LegacyId(Guid libraryId, Guid bookId) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"belretor:legacy-chat:{libraryId:D}:{bookId:D}"))[..16]);
}

/// <summary>A committed point in a newest-first transcript.</summary>
public sealed record LocalAgentTurnCursor(DateTimeOffset CreatedAt, Guid Id);

public sealed record LocalAgentTurnPage(
    IReadOnlyList<LocalAgentTurn> Turns,
    LocalAgentTurnCursor? Before);

/// <summary>A cached entity plus the series copy of its exact Bible reference.</summary>
public sealed record LocalKnowledgeEntity(
    Guid Id,
    Guid SeriesId,
    string Kind,
    string Name,
    IReadOnlyList<string> Aliases,
    long Revision = 0)
{
    public Guid? ReferenceId { get; init; }

    public LocalBibleEntry? ReferenceSnapshot { get; init; }
}
