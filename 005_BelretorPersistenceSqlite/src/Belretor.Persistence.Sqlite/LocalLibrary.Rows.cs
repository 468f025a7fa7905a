/*
 * Declares the private data shapes that LocalLibrary uses. Immutable records carry sync payloads
 * and cloud-application state. Mutable row classes have settable properties that Dapper fills from
 * query results by matching column names. BookRow and ChapterRow turn their text ids into Guids
 * through Model, so a stored id that is not a valid Guid makes Guid.Parse throw FormatException.
 * The other rows hold their values as stored and leave any conversion to callers.
 */
using Dapper;
using Belretor.Core.Cloud;
using Belretor.Core.Library;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Belretor.Persistence.Sqlite;

public sealed partial class LocalLibrary : ILocalAgentLibrary, ILocalBookAnalysisLibrary, ICloudSyncLibrary, ILocalContinuityLibrary, ILocalConversationLibrary,
    ILocalLibrary, IAsyncDisposable, ILocalDerivedChangeSource, ILocalKnowledgeLibrary, ILocalProposalQueueLibrary, ILocalAgentProposalLibrary, ILocalProposalReviewLibrary, ILocalSeriesGuidanceLibrary
{
    private sealed record SyncBook(Guid Id, Guid SeriesId, string Title, int SortOrder, string CoverAsset);

    private sealed record SyncChapter(Guid Id, Guid BookId, string Title, int SortOrder, string BodyMarkdown);

    private sealed record SyncBible(Guid Id, Guid SeriesId, string EntryType, string Title, string BodyMarkdown, string Aliases);

    private sealed record SyncAsset(string Path, byte[] Bytes);

    private sealed record CloudFileBefore(string Path, string Hash);

    /// <summary>
    /// Groups three lists: the incoming records, the records they replace, and the path and hash
    /// pairs held in CloudFileBefore.
    /// </summary>
    private sealed record CloudApplyJournal(IReadOnlyList<CloudSyncRecord> Records, IReadOnlyList<CloudSyncRecord> Previous, IReadOnlyList<CloudFileBefore> Before);

    /// <summary>
    /// Because it derives from IOException, any catch for IOException also catches it. The message
    /// is always the same, so Key is the only thing that tells conflicts apart.
    /// </summary>
    private sealed class CloudFileConflictException : IOException
    {
        public CloudFileConflictException(string key) : base("A file changed during cloud application.") {
            Key = key;
        }

        public string Key { get; }
    }

    private sealed class BookRow
    {
        public string Id { get; set; } = "";
        public string SeriesId { get; set; } = "";
        public string Title { get; set; } = "";
        public int SortOrder { get; set; }
        /// <summary>
        /// Nullable here, unlike CoverAsset in SyncBook, so a NULL column reaches LocalBook as
        /// null.
        /// </summary>
        public string? CoverAsset { get; set; }

        public LocalBook Model() => new(Guid.Parse(Id), Guid.Parse(SeriesId), Title, SortOrder, CoverAsset);
    }

    private sealed class ChapterRow
    {
        public string Id { get; set; } = "";
        public string BookId { get; set; } = "";
        public string SeriesId { get; set; } = "";
        public string Title { get; set; } = "";
        public int SortOrder { get; set; }
        public long Revision { get; set; }
        public int WordCount { get; set; }
        public string ContentHash { get; set; } = "";

        /// <summary>
        /// The body is not one of this row's columns, so the caller passes it in. WordCount is read
        /// but not handed to LocalChapter.
        /// </summary>
        public LocalChapter Model(string body) => new(Guid.Parse(Id), Guid.Parse(BookId), Guid.Parse(SeriesId), Title, SortOrder, Revision, body, ContentHash);
    }

    private sealed class AgentProposalRow
    {
        public string TurnId { get; set; } = "";
        public string BookId { get; set; } = "";
        public string ChapterId { get; set; } = "";
        public string ChapterTitle { get; set; } = "";
        /// <summary>
        /// The timestamp stays as text and is not parsed here.
        /// </summary>
        public string CreatedAt { get; set; } = "";
        public string Proposal { get; set; } = "";
    }

    private sealed class AgentDenialRow
    {
        public string TurnId { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string Question { get; set; } = "";
        public string Proposal { get; set; } = "";
    }

    private sealed class PublishingSettingsRow
    {
        public int FormatVersion { get; set; }
        public string Payload { get; set; } = "";
    }

    private sealed class PublishingFontRow
    {
        public int FormatVersion { get; set; }
        public string FileName { get; set; } = "";
        public string Family { get; set; } = "";
        public int Weight { get; set; }
        public bool Italic { get; set; }
        public string Format { get; set; } = "";
        /// <summary>
        /// The empty default means a newly built row never holds a null array before Dapper fills
        /// it.
        /// </summary>
        public byte[] Bytes { get; set; } = Array.Empty<byte>();
        public string LicenceText { get; set; } = "";
        public string Source { get; set; } = "";
    }

    private sealed class PublishingImageRow
    {
        public int FormatVersion { get; set; }
        public string Path { get; set; } = "";
        public string ContentType { get; set; } = "";
        public byte[] Bytes { get; set; } = Array.Empty<byte>();
    }

    private sealed partial class RevisionRow
    {
        /// <summary>
        /// Only Revision is declared in this part, which fits a query that returns a single
        /// revision column.
        /// </summary>
        public long Revision { get; set; }
    }
}
