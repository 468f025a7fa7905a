/*
 * Immutable split result that pairs a status with two nullable chapters.
 */
namespace Belretor.Core.Library;

public sealed record LocalChapterSplitResult(
    LocalSaveStatus Status,
    LocalChapter? Original,
    LocalChapter? Next);
