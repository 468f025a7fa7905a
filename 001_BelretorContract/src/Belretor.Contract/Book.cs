using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts
{
    public sealed record ImportExtractProposalDto(
        Guid Id, Guid ExtractId, string EntryType, string Title, string BodyMarkdown,
        string Quote, Guid? ExistingEntryId, string? ExistingEntryTitle, bool NameCollision, string Status);

    public sealed record ImportExtractDto(
        Guid Id, Guid BookId, Guid SeriesId, string Status, string Summary, bool GrokConfigured,
        DateTimeOffset CreatedAt, IReadOnlyList<ImportExtractProposalDto> Proposals,
        string Progress = "", string Focus = "");

    public sealed record ImportExtractRequest(string? Focus = null);

    public sealed record UpdateImportExtractProposalRequest(string EntryType, string Title, string BodyMarkdown);
}
