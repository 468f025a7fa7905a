/*
 * One message with a role and body, where StyleActions is optional and defaults to null.
 */
namespace Belretor.Domain.Contracts;

public sealed record StyleTalkMessageDto(Guid Id, string Role, string Body, DateTimeOffset CreatedAt, IReadOnlyList<StyleTalkAction>? StyleActions = null);
