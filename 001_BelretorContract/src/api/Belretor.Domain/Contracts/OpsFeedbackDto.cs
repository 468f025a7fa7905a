/*
 * Holds one feedback item as ops sees it, with the author's name and email, page context and an
 * ops status and note, plus a patch request that carries only those two fields.
 */
namespace Belretor.Domain.Contracts;

public sealed class OpsFeedbackDto
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public required string AuthorName { get; init; }
    public required string AuthorEmail { get; init; }
    public required string Kind { get; init; }
    public required string Title { get; init; }
    public required string Body { get; init; }
    public string? PagePath { get; init; }
    public string? PageContext { get; init; }
    public required string Status { get; init; }
    public required string OpsNote { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed class OpsFeedbackPatchRequest
{
    /// <summary>
    /// Both fields are nullable, so a request can leave either one unset.
    /// </summary>
    public string? Status { get; init; }
    public string? OpsNote { get; init; }
}
