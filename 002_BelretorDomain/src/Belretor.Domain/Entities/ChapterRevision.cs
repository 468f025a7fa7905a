namespace Belretor.Domain.Entities;

public sealed class ChapterRevision
{
    public Guid Id { get; init; }
    public Guid ChapterId { get; init; }
    public Guid UserId { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public required string Title { get; init; }

    public int WordCount { get; init; }

    /// <summary>Storage key of body-markdown.md. Null when content equals current.</summary>
    public string? StorageKey { get; init; }

    /// <summary>Snapshot body (Markdown / HTML). Empty for metadata-only saves or legacy rows.</summary>
    public string BodyMarkdown { get; init; } = "";

    /// <summary>save | import | manual | review | feedback | wizard-prose | wizard-build.</summary>
    public string Source { get; init; } = "save";
}
