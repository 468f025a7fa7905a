namespace Belretor.Domain;

/// <summary>Warning lifecycle stored in <c>canon_warnings.status</c> (migration 018).</summary>
public static class CanonWarningStatuses
{
    public const string Open = "open";
    public const string Dismissed = "dismissed";
}
