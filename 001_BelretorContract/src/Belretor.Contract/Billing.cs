/*
 * Data records for credit balance, billing status, Stripe billing details and a checkout request;
 * BillingDetailsDto bundles one status with one Stripe block.
 */
using System.Text.Json.Serialization;

namespace Belretor.Domain.Contracts;

/// <summary>
/// The three trailing counts default to 0, so callers passing only the first ten arguments still
/// compile.
/// </summary>
public sealed record CreditBalanceDto(string Plan, int Included, int Used, int Remaining, int UsedPercent, int Calls, IReadOnlyList<CreditKindSpendDto> ByKind, string RemainingCopy, string UsedCopy, bool Billed, int PlanRemaining = 0, int PackRemaining = 0, int PackUsed = 0);

/// <summary>
/// Both trial fields default to null when a caller omits them.
/// </summary>
public sealed record BillingStatusDto(bool Configured, string Mode, string Plan, string PlanDisplay, bool Paid, bool Paused, bool HasCustomer, int ExtraCredits, string Copy, bool DownloadOnly, string HoldReason, int? TrialDaysRemaining = null, string? TrialRemainingCopy = null);

public sealed record BillingDetailsDto(BillingStatusDto Status, BillingStripeDto Stripe);

public sealed class BillingStripeDto
{
    public bool Configured { get; init; }
    /// <summary>
    /// With no initializers, an instance reports Mode "off" and empty invoice and payment lists
    /// rather than null ones.
    /// </summary>
    public string Mode { get; init; } = "off";

    public string? Note { get; init; }

    public string? Error { get; init; }

    public OpsStripeSubscriptionDto? Subscription { get; init; }

    public IReadOnlyList<OpsStripeInvoiceDto> Invoices { get; init; } = Array.Empty<OpsStripeInvoiceDto>();

    public IReadOnlyList<OpsStripePaymentDto> Payments { get; init; } = Array.Empty<OpsStripePaymentDto>();

    public int PurchasedCreditPacks { get; init; }

    public int PurchasedCreditPackCredits { get; init; }
}

public sealed record BillingCheckoutRequest(string Plan, string ReturnTo);
