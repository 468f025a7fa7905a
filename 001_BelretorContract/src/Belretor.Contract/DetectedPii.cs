/*
 * Immutable records that carry file copies, PDF previews, writing-reminder settings and waitlist
 * signup data.
 */
namespace Belretor.Domain.Contracts;
public sealed record LocalCopyBytes(string FileName,string ContentType,byte[] Bytes);
public sealed record LocalCopyFile(string FileName,byte[] Bytes);
public sealed record PdfPreviewFile(string FileName,byte[] Bytes,int PageCount);
public sealed record WritingRemindersDto(int QuietDays,bool DailyEnabled,int DailyMinuteOfDay,string TimeZone);
/// <summary>
/// Unlike the returned settings record, TimeZone may be left out here, and it then defaults to
/// null.
/// </summary>
public sealed record UpdateWritingRemindersRequest(int QuietDays,bool DailyEnabled,int DailyMinuteOfDay,string? TimeZone=null);
/// <summary>
/// Source defaults to null and MarketingOptIn defaults to false when callers leave them out.
/// </summary>
public sealed record WaitlistSignupRequest(string Email,string Name,bool WritingSeries, string? Source = null, bool MarketingOptIn = false);
public sealed record WaitlistSignupResponse(string Message,bool AlreadyOnList);
