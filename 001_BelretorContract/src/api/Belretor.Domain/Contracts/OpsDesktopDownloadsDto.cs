namespace Belretor.Domain.Contracts;

/// <summary>One facet row of desktop downloads.</summary>
public sealed class OpsDesktopDownloadRowDto
{
    public DateOnly Day { get; init; }

    /// <summary>Display version label.</summary>
    public required string Version { get; init; }

    public required string Platform { get; init; }

    public required string Format { get; init; }

    public required string Channel { get; init; }

    public int Count { get; init; }
}

/// <summary>
/// Roll-up of desktop downloads — one row per day / version / platform / format / channel.
/// </summary>
public sealed class OpsDesktopDownloadsDto
{
    /// <summary>When download tracking started, if known.</summary>
    public DateTimeOffset? TrackingStartedAt { get; init; }

    /// <summary>Inclusive lower bound of the day span.</summary>
    public DateOnly From { get; init; }

    /// <summary>Inclusive upper bound of the day span.</summary>
    public DateOnly To { get; init; }

    public IReadOnlyList<OpsDesktopDownloadRowDto> Rows { get; init; } = [];
}
