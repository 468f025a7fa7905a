/*
 * One immutable record describes a run: its status, progress, link, note count and last update
 * time.
 */
namespace Belretor.Domain.Contracts;

public sealed record DeskAiRunDto(
	Guid Id,
	string Kind,
	string Status,
	string Title,
	string Progress,
	string Href,
	int NoteCount,
	DateTimeOffset UpdatedAt);
