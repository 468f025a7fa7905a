/*
 * Defines the data shapes exchanged for the owner (HQ) console: navigation badge counts, the
 * overview dashboard, paged author lists and per-author detail, Stripe billing snapshots, credit
 * gifts and AI usage reports. The types carry no logic apart from the money copy properties, which
 * call StripeMoney.Format with the stored minor-unit amount and currency on every read. Smaller
 * DTOs nest inside larger ones. Chart points feed both the overview and the usage page.
 * Subscription, invoice and payment records sit inside the Stripe snapshot that the author detail
 * carries. Every required string member must be set in each object initializer, and list members
 * default to shared empty arrays.
 */
using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

/// <summary>Badge counts for the HQ navigation.</summary>
public sealed class OpsNavCountsDto
{
    public int NewFeedback { get; init; }
    public int NewCancellations { get; init; }
}

/// <summary>Owner console home figures for HQ.</summary>
public sealed class OpsOverviewDto
{
    public int Authors { get; init; }
    public int SubscribedAuthors { get; init; }
    public int FreeAuthors { get; init; }
    public int Series { get; init; }
    public int Books { get; init; }
    public int Chapters { get; init; }
    /// <summary>
    /// Word and token totals are long while call and entity counts are int, leaving room for sums
    /// across all authors that could pass the int range.
    /// </summary>
    public long Words { get; init; }
    public int AiCalls { get; init; }
    public long PromptTokens { get; init; }
    public long CompletionTokens { get; init; }
    public int AiCallsLast7Days { get; init; }
    public long TokensLast7Days { get; init; }
    /// <summary>
    /// Money figures are decimal rather than double, so pound amounts avoid binary floating-point
    /// rounding.
    /// </summary>
    public decimal EstimatedAiCostGbp { get; init; }
    public decimal ListPriceMrrGbp { get; init; }
    public bool BillingOpen { get; init; }
    public int Cancellations { get; init; }
    /// <summary>
    /// Both notes are required, so building an overview without them does not compile.
    /// </summary>
    public required string BillingNote { get; init; }
    public required string CostNote { get; init; }
    /// <summary>
    /// The chart lists start as Array.Empty, so a consumer that never sets them sees empty lists
    /// instead of null.
    /// </summary>
    public IReadOnlyList<OpsChartPointDto> SignupsByDay { get; init; } = Array.Empty<OpsChartPointDto>();
    public IReadOnlyList<OpsChartPointDto> TokensByDay { get; init; } = Array.Empty<OpsChartPointDto>();
    public IReadOnlyList<OpsPlanMixDto> PlanMix { get; init; } = Array.Empty<OpsPlanMixDto>();
}

/// <summary>One day, or one hour when Hour is set.</summary>
public sealed class OpsChartPointDto
{
    /// <summary>
    /// Day is a non-nullable DateOnly, so a point that never sets it holds DateOnly.MinValue. For
    /// hourly points, Hour carries the full timestamp with its offset.
    /// </summary>
    public DateOnly Day { get; init; }
    public DateTimeOffset? Hour { get; init; }
    /// <summary>
    /// Value is long so the same point type can hold daily token totals as well as smaller counts
    /// such as signups.
    /// </summary>
    public long Value { get; init; }
}

/// <summary>Owner-readable plan allocation. Plan is a free string.</summary>
public sealed class OpsPlanMixDto
{
    /// <summary>
    /// Plan holds the raw plan string and DisplayName the owner-facing label, so the two may differ
    /// for the same row.
    /// </summary>
    public required string Plan { get; init; }
    public required string DisplayName { get; init; }
    public int Authors { get; init; }
    public decimal ListPriceMrrGbp { get; init; }
    public bool IsPaid { get; init; }
}

/// <summary>One result page for owner author administration, with the query, plan filter and sort it was built from.</summary>
public sealed class OpsAuthorListDto
{
    /// <summary>
    /// Total, Page and PageSize describe the wider result, while Items holds only the rows of this
    /// page.
    /// </summary>
    public int Total { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
    /// <summary>
    /// Query, Plan, Sort and Dir echo the inputs the page was built from, so a client can rebuild
    /// links for the next page or a re-sort.
    /// </summary>
    public required string Query { get; init; }
    public required string Plan { get; init; }
    public required string Sort { get; init; }
    public required string Dir { get; init; }
    public IReadOnlyList<OpsAuthorDto> Items { get; init; } = Array.Empty<OpsAuthorDto>();
}

/// <summary>Author row in owner administration.</summary>
public sealed class OpsAuthorDto
{
    public Guid Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Email { get; init; }
    public required string Plan { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public int SeriesCount { get; init; }
    public int BookCount { get; init; }
    public int ChapterCount { get; init; }
    public long WordCount { get; init; }
    public int AiCalls { get; init; }
    public long Tokens { get; init; }
    public DateTimeOffset? LastAiAt { get; init; }
    public bool LoginDisabled { get; init; }
    public string? OpsNote { get; init; }
    /// <summary>
    /// EngagementScore is an int with a separate EngagementDropping flag, so a falling trend is
    /// reported apart from the score's level.
    /// </summary>
    public int EngagementScore { get; init; }
    public bool EngagementDropping { get; init; }
    public DateTimeOffset? LastWroteAt { get; init; }
}

/// <summary>Owner detail for one author, including activation/onboarding/closure timestamps, credits, Stripe snapshot and AI usage summary.</summary>
public sealed class OpsAuthorDetailDto
{
    public Guid Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Email { get; init; }
    public required string Plan { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? LastAiAt { get; init; }
    public int SeriesCount { get; init; }
    public int BookCount { get; init; }
    public int ChapterCount { get; init; }
    public long WordCount { get; init; }
    public int AiCalls { get; init; }
    public long PromptTokens { get; init; }
    public long CompletionTokens { get; init; }
    public decimal EstimatedAiCostGbp { get; init; }
    public bool LoginDisabled { get; init; }
    public string? OpsNote { get; init; }
    public bool PlanPaused { get; init; }
    /// <summary>
    /// From here these members use set rather than init, so they can be assigned after the detail
    /// object has been constructed, unlike the init-only members above.
    /// </summary>
    public DateTimeOffset? ActivatedAt { get; set; }
    public DateTimeOffset? OnboardingCompletedAt { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public DateTimeOffset? LastWroteAt { get; set; }
    public int EngagementScore { get; set; }
    public bool EngagementDropping { get; set; }
    /// <summary>
    /// EngagementFormula defaults to an empty string rather than null, so it can be shown without a
    /// null check.
    /// </summary>
    public string EngagementFormula { get; set; } = "";
    /// <summary>
    /// Funnel starts as a fresh instance, so reading it on a newly built detail never meets null
    /// unless null is assigned later.
    /// </summary>
    public OpsAuthorFunnelDto Funnel { get; set; } = new();
    public string? StripeCustomerId { get; init; }
    public string? StripeSubscriptionId { get; init; }
    public int ExtraCredits { get; init; }
    public int IncludedCredits { get; init; }
    public int UsedCredits { get; init; }
    public int RemainingCredits { get; init; }
    public int GiftedCredits { get; init; }
    public string CreditsRemainingCopy { get; init; } = "";
    public IReadOnlyList<OpsCreditGiftDto> CreditGifts { get; init; } = Array.Empty<OpsCreditGiftDto>();
    /// <summary>
    /// Stripe starts as a new snapshot, whose Mode defaults to "off" with Configured false, until a
    /// real snapshot is assigned.
    /// </summary>
    public OpsStripeSnapshotDto Stripe { get; set; } = new();
    public IReadOnlyList<OpsAuthorSeriesDto> Series { get; init; } = Array.Empty<OpsAuthorSeriesDto>();
    public IReadOnlyList<OpsUsageKindDto> UsageByKind { get; init; } = Array.Empty<OpsUsageKindDto>();
}

/// <summary>One owner credit gift. Reason is optional.</summary>
public sealed class OpsCreditGiftDto
{
    public required string Id { get; init; }
    public int Packs { get; init; }
    public int Credits { get; init; }
    public string? Reason { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public string Summary { get; init; } = "";
}

/// <summary>Owner action to grant gifted AI credits. Packs defaults to 1; Reason is free-form.</summary>
public sealed class OpsGiftCreditsRequest
{
    /// <summary>
    /// Packs starts at 1, so a request that never sets it keeps that value.
    /// </summary>
    public int Packs { get; init; } = 1;
    public string? Reason { get; init; }
}

/// <summary>External Stripe view for one author. Mode defaults to "off".</summary>
public sealed class OpsStripeSnapshotDto
{
    /// <summary>
    /// With the "off" default and Configured left false, an unpopulated snapshot reads as Stripe
    /// being switched off.
    /// </summary>
    public string Mode { get; init; } = "off";
    public bool Configured { get; init; }
    public string? Error { get; init; }
    public string? Note { get; init; }
    public string? CustomerId { get; init; }
    public string? CustomerEmail { get; init; }
    public string? DashboardUrl { get; init; }
    public OpsStripeSubscriptionDto? Subscription { get; init; }
    /// <summary>
    /// Invoices and Payments default to empty arrays, so an off or failed snapshot still exposes
    /// iterable lists.
    /// </summary>
    public IReadOnlyList<OpsStripeInvoiceDto> Invoices { get; init; } = Array.Empty<OpsStripeInvoiceDto>();
    public IReadOnlyList<OpsStripePaymentDto> Payments { get; init; } = Array.Empty<OpsStripePaymentDto>();
    public int PurchasedCreditPacks { get; init; }
    public int PurchasedCreditPackCredits { get; init; }
}

/// <summary>Stripe subscription currently associated with an author. Money fields are minor units in Currency; AmountCopy is the formatted display value.</summary>
public sealed class OpsStripeSubscriptionDto
{
    public required string Id { get; init; }
    public required string Status { get; init; }
    public required string StatusLabel { get; init; }
    public string? Plan { get; init; }
    public string? PlanDisplayName { get; init; }
    public string? LookupKey { get; init; }
    public string? PriceId { get; init; }
    /// <summary>
    /// AmountPence is in minor units of Currency, so 1299 with "gbp" is twelve pounds ninety-nine.
    /// AmountCopy passes both fields to StripeMoney.Format on each read, so it is recomputed and
    /// never stored.
    /// </summary>
    public long AmountPence { get; init; }
    /// <summary>
    /// Currency defaults to the lowercase code "gbp", the form Stripe uses for currency codes.
    /// </summary>
    public string Currency { get; init; } = "gbp";
    public string AmountCopy => StripeMoney.Format(AmountPence, Currency);
    public DateTimeOffset? CurrentPeriodEnd { get; init; }
    public bool CancelAtPeriodEnd { get; init; }
    public bool Paused { get; init; }
    public string? PaymentBrand { get; init; }
    public string? PaymentLast4 { get; init; }
}

/// <summary>Stripe invoice snapshot.</summary>
public sealed class OpsStripeInvoiceDto
{
    public required string Id { get; init; }
    public string? Number { get; init; }
    public required string Status { get; init; }
    /// <summary>
    /// An invoice keeps both the amount due and the amount paid in minor units, and each has its
    /// own computed copy property.
    /// </summary>
    public long AmountDuePence { get; init; }
    public long AmountPaidPence { get; init; }
    public string Currency { get; init; } = "gbp";
    public string AmountPaidCopy => StripeMoney.Format(AmountPaidPence, Currency);
    public string AmountDueCopy => StripeMoney.Format(AmountDuePence, Currency);
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// PaidAt is nullable, so an unpaid invoice has no payment time even though CreatedAt is always
    /// present.
    /// </summary>
    public DateTimeOffset? PaidAt { get; init; }
    public string? HostedInvoiceUrl { get; init; }
    public string? Description { get; init; }
}

/// <summary>One-off Stripe payment. Brand/Last4/Description/ReceiptUrl may be absent.</summary>
public sealed class OpsStripePaymentDto
{
    public required string Id { get; init; }
    public required string Status { get; init; }
    /// <summary>
    /// As with subscriptions and invoices, AmountPence is in minor units and AmountCopy formats it
    /// on every read through StripeMoney.Format.
    /// </summary>
    public long AmountPence { get; init; }
    public string Currency { get; init; } = "gbp";
    public string AmountCopy => StripeMoney.Format(AmountPence, Currency);
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// Paid is a separate boolean alongside the Status string, so both can be read without parsing
    /// Status.
    /// </summary>
    public bool Paid { get; init; }
    public string? Brand { get; init; }
    public string? Last4 { get; init; }
    public string? Description { get; init; }
    public string? ReceiptUrl { get; init; }
}

/// <summary>Owner-visible: what a series is, how much exists, including per-series word count.</summary>
public sealed class OpsAuthorSeriesDto
{
    public Guid Id { get; init; }
    public required string Title { get; init; }
    public required string Kind { get; init; }
    public int BookCount { get; init; }
    public long WordCount { get; init; }
}

/// <summary>Owner-visible AI use grouped by feature kind.</summary>
public sealed class OpsUsageKindDto
{
    public required string Kind { get; init; }
    /// <summary>
    /// Calls and token totals here are aggregated per feature kind, with tokens kept as long
    /// because they are sums.
    /// </summary>
    public int Calls { get; init; }
    public long PromptTokens { get; init; }
    public long CompletionTokens { get; init; }
}

/// <summary>Mutation request for author administration from Ops.</summary>
public sealed class OpsAuthorPatchRequest
{
    /// <summary>
    /// Both members are nullable, so null stays distinct from false for LoginDisabled and from an
    /// empty string for OpsNote.
    /// </summary>
    public string? OpsNote { get; init; }
    public bool? LoginDisabled { get; init; }
}

/// <summary>Owner AI usage page: recent rows plus aggregates.</summary>
public sealed class OpsUsagePageDto
{
    /// <summary>
    /// The usage page combines three views: per-author rollups, recent ledger rows, and a token
    /// series that reuses the chart point type.
    /// </summary>
    public IReadOnlyList<OpsUsageRollupDto> ByAuthor { get; init; } = Array.Empty<OpsUsageRollupDto>();
    public IReadOnlyList<OpsUsageDto> Recent { get; init; } = Array.Empty<OpsUsageDto>();
    public IReadOnlyList<OpsChartPointDto> TokensByDay { get; init; } = Array.Empty<OpsChartPointDto>();
}

/// <summary>Usage grouped by author.</summary>
public sealed class OpsUsageRollupDto
{
    public Guid UserId { get; init; }
    public required string DisplayName { get; init; }
    public required string AuthorEmail { get; init; }
    public int Calls { get; init; }
    /// <summary>
    /// Rollup token totals are long because they sum many ledger rows, each of which stores its
    /// counts as int.
    /// </summary>
    public long PromptTokens { get; init; }
    public long CompletionTokens { get; init; }
    public DateTimeOffset? LastAt { get; init; }
}

/// <summary>One historical AI usage ledger row.</summary>
public sealed record OpsUsageDto
{
    /// <summary>
    /// As a record, OpsUsageDto compares by value, so two separate instances with identical fields
    /// are equal. Prompt and completion tokens are per-call int values.
    /// </summary>
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public required string AuthorEmail { get; init; }
    public required string Kind { get; init; }
    public required string Model { get; init; }
    public int PromptTokens { get; init; }
    public int CompletionTokens { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
