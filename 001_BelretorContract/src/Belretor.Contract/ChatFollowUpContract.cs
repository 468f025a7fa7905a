/*
 * Status strings for a chat follow-up: pending, applied or dismissed.
 */
namespace Belretor.Domain;

public static class ChatFollowUpStatuses
{
    public const string Pending = "pending";
    public const string Applied = "applied";
    public const string Dismissed = "dismissed";
}
