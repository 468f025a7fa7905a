/*
 * Turns an ops-side Stripe snapshot into the billing DTO the Desk page reads. It picks one note
 * sentence through a fixed order of checks and copies the subscription, invoices, payments and
 * credit pack figures across as they are. Only the load-failure branch sets Error; every other
 * branch leaves it null.
 */
using Belretor.Domain.Contracts;

namespace Belretor.Domain;

/// <summary>
/// What the Desk billing page shows, read-only, on top of what the operator can already see.
/// </summary>
public static class DeskBillingSnapshot
{
    public const string NoCustomerNote = "Invoices and receipts appear here after you subscribe.";

    public const string LiveNote = "Invoices, receipts, and the card on file come from Stripe. Payment method lives in Stripe billing.";

    public const string LoadFailedNote = "Could not load Stripe invoices just now. Try again, or open Stripe billing.";

    public static BillingStripeDto FromOps(OpsStripeSnapshotDto ops)
    {
        ArgumentNullException.ThrowIfNull(ops);
        string? error = null;
        string note;
        if (!ops.Configured)
        {
            note = "Billing is not configured. Subscribing will not take payment.";
        }
        else if (!string.IsNullOrWhiteSpace(ops.Error)
                 && !string.Equals(ops.Error, "Stripe has no customer with the id stored on this desk.",
                     StringComparison.Ordinal))
        {
            error = LoadFailedNote;
            note = LoadFailedNote;
        }
        else if (string.IsNullOrWhiteSpace(ops.CustomerId)
                 || string.Equals(ops.Error, "Stripe has no customer with the id stored on this desk.",
                     StringComparison.Ordinal))
        {
            note = NoCustomerNote;
        }
        else
        {
            note = LiveNote;
        }

        // A blank or whitespace mode is reported as "off"; any other value passes through
        // unchanged.
        return new BillingStripeDto
        {
            Configured = ops.Configured,
            Mode = string.IsNullOrWhiteSpace(ops.Mode) ? "off" : ops.Mode,
            Note = note,
            Error = error,
            Subscription = ops.Subscription,
            Invoices = ops.Invoices,
            Payments = ops.Payments,
            PurchasedCreditPacks = ops.PurchasedCreditPacks,
            PurchasedCreditPackCredits = ops.PurchasedCreditPackCredits,
        };
    }
}
