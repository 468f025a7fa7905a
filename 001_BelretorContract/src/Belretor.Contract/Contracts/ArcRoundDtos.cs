using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

/// <summary>Author opens a round for the chosen readers, with an optional expiry.</summary>
public sealed record SendArcRoundRequest(IReadOnlyList<CreateArcReaderRequest>? Readers = null, DateTimeOffset? ExpiresAt = null);

/// <summary>A round plus the invites the send generated.</summary>
public sealed record ArcRoundSendDto(ArcRoundDto Round, IReadOnlyList<ArcReaderCreatedDto> Invites);

/// <summary>What the reader sees for the round they were invited to.</summary>
public sealed record ArcReadDto(Guid RoundId, string BookTitle, string? BookSubtitle, string ReaderName, string Status, string Html, IReadOnlyList<ArcSnapshotChapterDto> Chapters, DateTimeOffset SentAt, DateTimeOffset? ExpiresAt);
