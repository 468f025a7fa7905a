/*
 * Compares a chapter's book id with the routed book id for plain equality.
 */
namespace Belretor.Domain;

public static class ChapterWorkspace
{
    public static bool BelongsToBook(System.Guid chapterBookId, System.Guid routedBookId) =>
        chapterBookId == routedBookId;
}
