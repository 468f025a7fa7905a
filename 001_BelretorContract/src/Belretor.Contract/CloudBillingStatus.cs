/*
 * Immutable record of cloud billing state; transfer requests are disallowed by default when the
 * flag is omitted.
 */
namespace Belretor.Domain;

public sealed record CloudBillingStatus(
    bool CheckoutAvailable,
    bool CanManage,
    bool Entitled,
    string Status,
    bool CancelAtPeriodEnd,
    DateTimeOffset? PeriodEnd,
    bool CanRequestTransfer = false);
