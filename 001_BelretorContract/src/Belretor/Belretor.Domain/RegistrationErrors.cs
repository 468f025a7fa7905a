/*
 * Turns registration error text into short query codes and codes back into shown messages, so only
 * these constants reach the query.
 */
namespace Belretor.Domain;

public static class RegistrationErrors
{
    public const string Terms = "terms";
    public const string Password = "password";

    /// <summary>
    /// The generic registration failure — never the exception text behind it.
    /// </summary>
    public const string Failed = "1";
    public const string PasswordMessage =
        "That password does not meet the requirements. Use at least 8 characters.";
    public const string FailedMessage = "That registration could not be completed.";

    /// <summary>
    /// The exact terms sentence maps to terms. Null, blank or text without "Password" (any case)
    /// maps to "1". For example, "Password too short" gives password.
    /// </summary>
    public static string QueryCode(string? error) =>
        string.Equals(error, "Please confirm you have read the privacy policy and terms.", StringComparison.Ordinal)
            ? Terms
            : string.IsNullOrWhiteSpace(error) || !error.Contains("Password", StringComparison.OrdinalIgnoreCase)
                ? Failed
                : Password;

    /// <summary>
    /// Unknown or null codes, including "1", fall back to the generic failure message.
    /// </summary>
    public static string Message(string? code) => code switch
    {
        Terms => "Please confirm you have read the privacy policy and terms.",
        Password => PasswordMessage,
        _ => FailedMessage,
    };
}
