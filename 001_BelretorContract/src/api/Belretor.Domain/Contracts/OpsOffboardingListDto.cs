namespace Belretor.Domain.Contracts;

/// <summary>Exit feed: recent offboardings with reasons, plus reason counts.</summary>
public sealed class OpsOffboardingListDto
{
    public IReadOnlyList<OpsOffboardingDto> Items { get; init; } = [];
    public IReadOnlyList<OpsOffboardingReasonDto> Reasons { get; init; } = [];
}

public sealed class OpsOffboardingDto
{
    public Guid Id { get; init; }
    public required string Kind { get; init; }
    public required string Reason { get; init; }

    /// <summary>Human-readable line for the chosen reason.</summary>
    public required string ReasonLabel { get; init; }

    /// <summary>The writer's own words, if they gave them.</summary>
    public string? Note { get; init; }

    /// <summary>Plan at the time of the exit.</summary>
    public string? Plan { get; init; }

    /// <summary>Account age at the exit, in whole days.</summary>
    public int? DaysOnDesk { get; init; }

    public DateTimeOffset CreatedAt { get; init; }
}

public sealed class OpsOffboardingReasonDto
{
    public required string Reason { get; init; }

    /// <summary>Human-readable line for the reason.</summary>
    public required string Label { get; init; }

    public int Count { get; init; }
}
