/*
 * Immutable, value-compared record holding a chapter's title, Markdown body and an optional number
 * that defaults to null.
 */
namespace Belretor.Domain.Contracts;

public sealed record CommitImportChapterRequest(
    string Title,
    string BodyMarkdown,
    int? Number = null);
