/*
 * Five kinds of billing change; Ignore is the default zero value.
 */
namespace Belretor.Domain;

public enum BillingChangeKind { Ignore, Subscription, Credits, PeriodReset, CloudSubscription }
