/*
 * One page of feedback items, carried with Total, the page settings and the query, kind and status
 * strings.
 */
namespace Belretor.Domain.Contracts;

public sealed class OpsFeedbackListDto
{
    public IReadOnlyList<OpsFeedbackDto> Items { get; init; } = [];
    public int Total { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
    public required string Query { get; init; }
    public required string Kind { get; init; }
    public required string Status { get; init; }
}
