namespace Belretor.Desktop.Views;

/// <summary>
/// A queued request to run a review for one book.
/// <see cref="RunId"/> optionally identifies the review run for this job.
/// </summary>
public sealed record BookReviewJob(
    Guid Id,
    Guid LibraryId,
    Guid BookId,
    string BookTitle,
    Guid? RunId = null);
