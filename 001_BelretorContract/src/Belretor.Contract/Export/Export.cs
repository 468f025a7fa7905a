/*
 * Request records for an export job and an email send, plus a send result.
 */
using System;

namespace Belretor.Domain.Contracts;

public sealed record CreateExportJobRequest(Guid BookId);

public sealed record SendKindleRequest(string Email);

public sealed record SendKindleResult(string Status, string Message, string? Code = null);
