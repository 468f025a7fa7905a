namespace Belretor.Domain;

/// <summary>
/// What an author may take away from the desk. They always own their words;
/// payment decides whether the finished EPUB/PDF pack may drop the honest watermark.
/// </summary>
public static class AuthorOwnership
{
    public const string NotOnYourDesk = "Not on your desk.";

    public const string LocalCopyPromise =
        "The manuscript is yours. Download a local working copy of the live draft " +
        "(markdown chapters + bible) whenever you like — including during the trial, " +
        "after it ends, and if your subscription is paused. That zip is not the watermarked EPUB/PDF pack.";

    public static bool CanDownloadLocalWorkingCopy(SubscriptionState state) => true;

    public static bool FinishedEbookMayBeWatermarked(SubscriptionState state) =>
        !state.IsPaid;

    public static bool CanDownloadFinishedPack(SubscriptionState state) => true;
}

/// <summary>Honest watermark label for an unpaid author-pass export (repo policy: labelled, credited).</summary>
public static class PackWatermarking
{
    public const string FreePrefix = "Belretor Free";

    public static PackWatermark? ForFinishedPack(SubscriptionState state, string? authorName)
    {
        if (!AuthorOwnership.FinishedEbookMayBeWatermarked(state))
            return null;

        var who = string.IsNullOrWhiteSpace(authorName) ? "author" : authorName.Trim();
        return new PackWatermark($"{FreePrefix} · {who} · not a store upload");
    }
}
