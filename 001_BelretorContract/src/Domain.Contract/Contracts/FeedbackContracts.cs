/*
 * Defines the shapes that author feedback and release notes take when passed across the contract.
 * The request records carry client input, and the DTO classes carry results whose required members
 * must be set when they are created. WhatsNewDto pairs the latest release with the reader's last
 * acknowledged release id.
 */
namespace Belretor.Domain.Contracts;

/// <summary>File an author bug report or feature request.</summary>
public sealed record CreateFeedbackRequest(
    string Kind,
    string Title,
    string Body,
    string PagePath,
    string? PageContext = null);

public sealed class AuthorFeedbackDto
{
    public Guid Id { get; init; }
    public required string Kind { get; init; }
    public required string Title { get; init; }
    public required string Body { get; init; }
    /// <summary>
    /// PagePath is nullable here, although CreateFeedbackRequest requires one.
    /// </summary>
    public string? PagePath { get; init; }
    public required string Status { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}

/// <summary>A release note.</summary>
public sealed class ProductReleaseDto
{
    public Guid Id { get; init; }
    public required string VersionLabel { get; init; }
    public required string Title { get; init; }
    public required string Body { get; init; }
    public bool Published { get; init; }
    /// <summary>
    /// PublishedAt is nullable and kept apart from the Published flag.
    /// </summary>
    public DateTimeOffset? PublishedAt { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}

/// <summary>"What's new" modal state.</summary>
public sealed class WhatsNewDto
{
    /// <summary>
    /// Latest is nullable, so it can be null.
    /// </summary>
    public ProductReleaseDto? Latest { get; init; }
    public Guid? LastSeenReleaseId { get; init; }
    public bool ShowModal { get; init; }
}

/// <summary>Acknowledge a release note.</summary>
public sealed record MarkReleaseSeenRequest(Guid ReleaseId);
