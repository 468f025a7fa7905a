/*
 * Request shapes for creating a release and patching one; the patch makes every field nullable,
 * including Published.
 */
namespace Belretor.Domain.Contracts;

public sealed record CreateReleaseRequest(string VersionLabel, string Title, string Body, bool Published);

public sealed class OpsReleasePatchRequest
{
    public string? VersionLabel { get; init; }
    public string? Title { get; init; }
    public string? Body { get; init; }
    public bool? Published { get; init; }
}
