namespace Belretor.Domain.Contracts;

/// <summary>
/// A style conversation about one book, with its messages and the book style it uses.
/// </summary>
public sealed record StyleTalkDto(
    Guid BookId,
    bool GrokConfigured,
    IReadOnlyList<StyleTalkMessageDto> Messages,
    Guid Id = default,
    string Title = "New chat",
    BookStyleDto? Style = null);

public sealed record StyleTalkSummaryDto(Guid Id, string Title, DateTimeOffset UpdatedAt, int MessageCount);

/// <summary>
/// Sends a question to a style chat; TalkId names the chat.
/// </summary>
public sealed record SendStyleTalkRequest(string Question, Guid? TalkId = null);
