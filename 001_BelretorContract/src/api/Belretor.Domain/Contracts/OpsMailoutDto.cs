namespace Belretor.Domain.Contracts;

public sealed class OpsMailoutPageDto
{
    public IReadOnlyList<OpsMailoutDto> Items { get; init; } = [];

    /// <summary>How many recipients a fan-out would reach right now.</summary>
    public int EligibleCount { get; init; }
}

public sealed class OpsMailoutDto
{
    public Guid Id { get; init; }
    public required string Subject { get; init; }
    public required string Body { get; init; }
    public int RecipientCount { get; init; }
    public int SentCount { get; init; }
    public int FailedCount { get; init; }
    public int StubCount { get; init; }
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Set on a targeted mail to one author; null on a broadcast.</summary>
    public Guid? TargetUserId { get; init; }

    public required string Audience { get; init; }

    /// <summary>Ops-only note about why this went out.</summary>
    public required string Note { get; init; }
}

/// <summary>What an author sees on their own account: the mailouts addressed to them.</summary>
public sealed class OpsAuthorLetterDto
{
    public bool CanReceive { get; init; }

    /// <summary>Why delivery is off, or null when it is on.</summary>
    public string? Reason { get; init; }

    public string? Email { get; init; }
    public string? DisplayName { get; init; }
    public IReadOnlyList<OpsMailoutDto> Items { get; init; } = [];
}

public sealed class OpsMailoutPreviewDto
{
    public int EligibleCount { get; init; }

    /// <summary>The subject as recipients see it.</summary>
    public required string Subject { get; init; }

    /// <summary>The plain-text part.</summary>
    public required string Text { get; init; }

    public required string FeedbackUrl { get; init; }
}

public sealed record SendOpsMailoutRequest(string Subject, string Body);
