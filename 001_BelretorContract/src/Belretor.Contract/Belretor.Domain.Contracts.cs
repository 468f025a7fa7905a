/*
 * Defines immutable data carriers for blog hero images, public blog lookups and book chapters,
 * with no behaviour beyond holding values. The records are built through explicit constructors,
 * and each has a matching Deconstruct method in the same parameter order, so positional
 * construction and deconstruction line up field for field. ChapterSummaryDto carries the same
 * fields as ChapterDto except the body text and update time, and both default Kind to "numbered"
 * when the caller omits it. The two blog hero types hold the same pair of strings, one as a
 * value-equal record and one as a class whose strings start empty.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable enable

namespace Belretor.Domain.Contracts
{
    /// <summary>
    /// Because this is a record, two proposals with equal Prompt and Alt compare equal, and the
    /// init-only properties mean with-expressions produce modified copies rather than changing the
    /// original.
    /// </summary>
    public sealed record BlogHeroProposal
    {
        public string Prompt { get; init; }

        public string Alt { get; init; }

        /// <summary>
        /// Stores both strings exactly as given; nothing here rejects null despite the non-nullable
        /// annotations.
        /// </summary>
        public BlogHeroProposal(string Prompt, string Alt)
        {
            this.Prompt = Prompt;
            this.Alt = Alt;
        }

        /// <summary>
        /// Lets callers write var (prompt, alt) = proposal, with outputs in the same order as the
        /// constructor parameters.
        /// </summary>
        public void Deconstruct(out string Prompt, out string Alt)
        {
            Prompt = this.Prompt;
            Alt = this.Alt;
        }
    }

    /// <summary>
    /// Unlike BlogHeroProposal, this class compares by reference, and both strings default to
    /// empty, so an object initializer that sets neither still yields non-null values.
    /// </summary>
    public sealed class BlogHeroRequest
    {
        public string Prompt { get; init; } = "";

        public string Alt { get; init; } = "";
    }

    public sealed class BlogPublicDto
    {
        /// <summary>
        /// The required modifier makes the compiler reject any object initializer that omits Kind,
        /// while Post and RedirectSlug may be left null.
        /// </summary>
        public required string Kind { get; init; }

        public BlogPostDto? Post { get; init; }

        public string? RedirectSlug { get; init; }
    }

    public sealed record ChapterSummaryDto
    {
        public Guid Id { get; init; }

        public Guid BookId { get; init; }

        public int SortOrder { get; init; }

        public string Title { get; init; }

        public int WordCount { get; init; }

        public string Status { get; init; }

        public int? Number { get; init; }

        public string Kind { get; init; }

        public Guid Etag { get; init; }

        public StoryDateDto? StoryStart { get; init; }

        public StoryDateDto? StoryEnd { get; init; }

        public string? StoryLabel { get; init; }

        /// <summary>
        /// Only the first six arguments are mandatory; omitted ones fall back to a null Number,
        /// Kind "numbered", a default Guid Etag and null story fields. For example, new
        /// ChapterSummaryDto(id, bookId, 3, "Title", 1200, status) leaves Number, StoryStart,
        /// StoryEnd and StoryLabel null.
        /// </summary>
        public ChapterSummaryDto(
            Guid Id,
            Guid BookId,
            int SortOrder,
            string Title,
            int WordCount,
            string Status,
            int? Number = null,
            string Kind = "numbered",
            Guid Etag = default(Guid),
            StoryDateDto? StoryStart = null,
            StoryDateDto? StoryEnd = null,
            string? StoryLabel = null)
        {
            this.Id = Id;
            this.BookId = BookId;
            this.SortOrder = SortOrder;
            this.Title = Title;
            this.WordCount = WordCount;
            this.Status = Status;
            this.Number = Number;
            this.Kind = Kind;
            this.Etag = Etag;
            this.StoryStart = StoryStart;
            this.StoryEnd = StoryEnd;
            this.StoryLabel = StoryLabel;
        }

        /// <summary>
        /// Has no optional outputs, so positional deconstruction must name or discard all twelve
        /// values, in constructor order.
        /// </summary>
        public void Deconstruct(
            out Guid Id,
            out Guid BookId,
            out int SortOrder,
            out string Title,
            out int WordCount,
            out string Status,
            out int? Number,
            out string Kind,
            out Guid Etag,
            out StoryDateDto? StoryStart,
            out StoryDateDto? StoryEnd,
            out string? StoryLabel)
        {
            Id = this.Id;
            BookId = this.BookId;
            SortOrder = this.SortOrder;
            Title = this.Title;
            WordCount = this.WordCount;
            Status = this.Status;
            Number = this.Number;
            Kind = this.Kind;
            Etag = this.Etag;
            StoryStart = this.StoryStart;
            StoryEnd = this.StoryEnd;
            StoryLabel = this.StoryLabel;
        }
    }

    /// <summary>
    /// Full form of a chapter: it adds BodyMarkdown and UpdatedAt to the summary fields, and here
    /// Etag is a mandatory constructor argument rather than defaulted.
    /// </summary>
    public sealed record ChapterDto
    {
        public Guid Id { get; init; }

        public Guid BookId { get; init; }

        public int SortOrder { get; init; }

        public string Title { get; init; }

        public string BodyMarkdown { get; init; }

        public int WordCount { get; init; }

        public string Status { get; init; }

        public DateTimeOffset UpdatedAt { get; init; }

        public Guid Etag { get; init; }

        public int? Number { get; init; }

        public string Kind { get; init; }

        public StoryDateDto? StoryStart { get; init; }

        public StoryDateDto? StoryEnd { get; init; }

        public string? StoryLabel { get; init; }

        /// <summary>
        /// The nine arguments through Etag are mandatory, and the remaining ones take the same
        /// defaults as in ChapterSummaryDto. WordCount is stored as passed and is not derived from
        /// BodyMarkdown here.
        /// </summary>
        public ChapterDto(
            Guid Id,
            Guid BookId,
            int SortOrder,
            string Title,
            string BodyMarkdown,
            int WordCount,
            string Status,
            DateTimeOffset UpdatedAt,
            Guid Etag,
            int? Number = null,
            string Kind = "numbered",
            StoryDateDto? StoryStart = null,
            StoryDateDto? StoryEnd = null,
            string? StoryLabel = null)
        {
            this.Id = Id;
            this.BookId = BookId;
            this.SortOrder = SortOrder;
            this.Title = Title;
            this.BodyMarkdown = BodyMarkdown;
            this.WordCount = WordCount;
            this.Status = Status;
            this.UpdatedAt = UpdatedAt;
            this.Etag = Etag;
            this.Number = Number;
            this.Kind = Kind;
            this.StoryStart = StoryStart;
            this.StoryEnd = StoryEnd;
            this.StoryLabel = StoryLabel;
        }

        /// <summary>
        /// Outputs fourteen values in the constructor's order, so a deconstructed chapter can be
        /// passed straight back into the constructor to rebuild an equal record.
        /// </summary>
        public void Deconstruct(
            out Guid Id,
            out Guid BookId,
            out int SortOrder,
            out string Title,
            out string BodyMarkdown,
            out int WordCount,
            out string Status,
            out DateTimeOffset UpdatedAt,
            out Guid Etag,
            out int? Number,
            out string Kind,
            out StoryDateDto? StoryStart,
            out StoryDateDto? StoryEnd,
            out string? StoryLabel)
        {
            Id = this.Id;
            BookId = this.BookId;
            SortOrder = this.SortOrder;
            Title = this.Title;
            BodyMarkdown = this.BodyMarkdown;
            WordCount = this.WordCount;
            Status = this.Status;
            UpdatedAt = this.UpdatedAt;
            Etag = this.Etag;
            Number = this.Number;
            Kind = this.Kind;
            StoryStart = this.StoryStart;
            StoryEnd = this.StoryEnd;
            StoryLabel = this.StoryLabel;
        }
    }
}
