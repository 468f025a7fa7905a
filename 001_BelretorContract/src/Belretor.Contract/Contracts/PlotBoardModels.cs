/*
 * Immutable records carry request payloads and drafts for plot threads and cards; reorder requests
 * hold IDs as ordered lists.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belretor.Domain.Contracts;

public sealed record ReorderPlotThreadsRequest(IReadOnlyList<Guid> ThreadIds);

public sealed record CreatePlotCardRequest(string Title, string Body, Guid? ChapterId, Guid? BookId = null);

/// <summary>
/// ThreadId and BookId default to null, so callers may pass only title, body and chapter.
/// </summary>
public sealed record UpdatePlotCardRequest(string Title, string Body, Guid? ChapterId, Guid? ThreadId = null, Guid? BookId = null);

public sealed record ReorderPlotCardsRequest(IReadOnlyList<Guid> CardIds);

public sealed record PlotThreadDraft(string Title, Guid? BookId);

/// <summary>
/// Unlike the update request, ThreadId here is a required, non-nullable Guid.
/// </summary>
public sealed record PlotCardDraft(string Title, string Body, Guid ThreadId, Guid? BookId, Guid? ChapterId);
