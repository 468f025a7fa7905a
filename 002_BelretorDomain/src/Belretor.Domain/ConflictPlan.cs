using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>Both sides of a save conflict: the local draft as the editor
/// would save it, and the chapter as the server holds it.</summary>
public sealed record ConflictPlan(
    string LocalTitle,
    string LocalBody,
    int LocalWordCount,
    string? ServerTitle,
    string? ServerBody)
{
    /// <summary>Builds the plan from the server's chapter and the local title
    /// and body. The local title goes through <c>TitleRules.Normalise</c> so it
    /// compares like a saved one; a missing body counts as empty.</summary>
    public static ConflictPlan From(Chapter server, string? localTitle, string? localBody)
    {
        // Only the server chapter is required. Its title and body may be null and pass through
        // unchanged.
        ArgumentNullException.ThrowIfNull(server);
        // The word count uses the same empty fallback as LocalBody, so both describe one text.
        return new(
            TitleRules.Normalise(localTitle),
            localBody ?? "",
            WordCounter.Count(localBody ?? ""),
            server.Title,
            server.BodyMarkdown);
    }
}
