/*
 * A knowledge view with an optional point of view and a book or chapter cutoff.
 */
namespace Belretor.Core.Library;

public sealed record LocalKnowledgeLens(Guid? PovEntityId, Guid? CutoffBookId, Guid? CutoffChapterId)
{
    public Guid? PovReferenceId { get; init; }
    public bool HasPov => PovEntityId is not null || PovReferenceId is not null;
}
