/*
 * Fixed lowercase strings label each revision of a canon memory, so stored rows and comparisons
 * share one spelling.
 */
namespace Belretor.Domain;

/// <summary>Memory revision kinds stored in <c>canon_memory_revisions.revision_kind</c>.</summary>
public static class CanonRevisionKinds
{
    public const string Confirmed = "confirmed";
    public const string Edited = "edited";
    public const string Rejected = "rejected";
    public const string Removed = "removed";
}
