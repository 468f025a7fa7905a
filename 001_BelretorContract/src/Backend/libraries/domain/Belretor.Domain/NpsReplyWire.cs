namespace Belretor.Domain;

/// <summary>Whether an author should see the recommendation prompt.</summary>
public sealed class NpsPromptDto
{
    public bool Show { get; init; }
}

/// <summary>An author's reply to the prompt.</summary>
public sealed record SubmitNpsRequest(int? Score, string? Comment);

/// <summary>Body of the desk send. <see cref="Segment"/> is one of <see cref="NpsSegments"/>.</summary>
public sealed record SendNpsReplyRequest(string? Segment, Guid? AuthorId, string? Subject, string? Body);

/// <summary>
/// The ops recommendation page.
/// </summary>
public sealed class OpsNpsPageDto
{
    /// <summary>Window key.</summary>
    public string Window { get; init; } = "6m";

    /// <summary>Wording for the window.</summary>
    public string WindowLabel { get; init; } = "";

    /// <summary>Chosen score, or null for all eleven.</summary>
    public int? Score { get; init; }

    /// <summary>How the whole-band score reads in the page heading, e.g. "+44".</summary>
    public string ScoreLabel { get; init; } = "—";

    public int Responses { get; init; }
    public int Authors { get; init; }
    public int Promoters { get; init; }
    public int Passives { get; init; }
    public int Detractors { get; init; }
    public int PromoterShare { get; init; }
    public int PassiveShare { get; init; }
    public int DetractorShare { get; init; }

    /// <summary>Promoters who can receive a letter.</summary>
    public int MailablePromoters { get; init; }

    /// <summary>Passives who can receive a letter.</summary>
    public int MailablePassives { get; init; }

    /// <summary>Detractors who can receive a letter.</summary>
    public int MailableDetractors { get; init; }

    /// <summary>Respondents who can receive a letter.</summary>
    public int MailableRespondents { get; init; }

    /// <summary>Zero through ten, index by value.</summary>
    public IReadOnlyList<int> Distribution { get; init; } = new int[11];

    public IReadOnlyList<OpsNpsResponseDto> Recent { get; init; }
        = Array.Empty<OpsNpsResponseDto>();

    public IReadOnlyList<OpsNpsLetterDto> Letters { get; init; }
        = Array.Empty<OpsNpsLetterDto>();
}

/// <summary>One recommendation answer.</summary>
public sealed class OpsNpsResponseDto
{
    public Guid Id { get; init; }
    public Guid AuthorId { get; init; }
    public string AuthorName { get; init; } = "";
    public string AuthorEmail { get; init; } = "";
    public int Score { get; init; }

    public string Band { get; init; } = "";
    public string BandLabel { get; init; } = "";
    public string? Comment { get; init; }
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Whether this answer's author can be written to.
    /// </summary>
    public bool CanReceive { get; init; }
    public string? Reason { get; init; }
}

/// <summary>A letter already sent from this desk.</summary>
public sealed class OpsNpsLetterDto
{
    public Guid Id { get; init; }

    public string Segment { get; init; } = "";
    public string Audience { get; init; } = "";
    public Guid? TargetUserId { get; init; }
    public string Subject { get; init; } = "";
    public string Body { get; init; } = "";
    public int RecipientCount { get; init; }
    public int SentCount { get; init; }
    public int FailedCount { get; init; }
    public int StubCount { get; init; }
    public string Note { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
}

/// <summary>
/// What the desk needs to preview one letter without sending anything yet.
/// </summary>
public sealed class OpsNpsPreviewDto
{
    public string Subject { get; init; } = "";
    public string Text { get; init; } = "";
    public string Audience { get; init; } = "";
    public int EligibleCount { get; init; }
}
