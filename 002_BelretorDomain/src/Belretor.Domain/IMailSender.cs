/*
 * Contract for sending a mail draft asynchronously, plus the string names of two mail providers.
 */
namespace Belretor.Domain;

public interface IMailSender
{
    Task<MailSendResult> SendAsync(MailDraft draft, CancellationToken cancellationToken = default);
}

public static class MailProviders
{
    public const string Stub = "stub";
    public const string AhaSend = "ahasend";
}
