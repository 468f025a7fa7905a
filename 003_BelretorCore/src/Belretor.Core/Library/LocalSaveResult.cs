/*
 * Immutable save result holding a status, a nullable chapter and a nullable conflict-copy path.
 */
namespace Belretor.Core.Library;

public sealed record LocalSaveResult(
    LocalSaveStatus Status,
    LocalChapter? Current,
    string? ConflictCopyPath);
