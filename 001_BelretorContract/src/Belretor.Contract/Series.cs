using System.Collections.Generic;

namespace Belretor.Domain.Contracts
{
    public sealed record LibraryDto(IReadOnlyList<SeriesSummaryDto> Series, IReadOnlyList<BookSummaryDto> StandaloneBooks);
}
