using System.Text.Json;
using KeySharp;

namespace Belretor.Desktop.Cloud;

/// <summary>
/// Keeps this computer's Cloud credentials in the operating system's credential store. When the store is missing
/// or refuses, reads give nothing and writes report false, so the window keeps them for this session only.
/// </summary>
public sealed class CloudCredentialVault(string service) : ICloudCredentialVault
{
    private const string Package = "Belretor", User = "device";

    public Task<CloudCredentials> ReadAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        try { return JsonSerializer.Deserialize<CloudCredentials>(Keyring.GetPassword(Package, service, User)); }
        catch (Exception error) when (Unavailable(error) || error is JsonException) { return null; }
    }, ct);

    /// <summary>Stores the credentials, or forgets them when given null.</summary>
    public Task<bool> WriteAsync(CloudCredentials? credentials, CancellationToken ct = default) => Task.Run(() =>
    {
        try
        {
            if (credentials is null) Keyring.DeletePassword(Package, service, User);
            else Keyring.SetPassword(Package, service, User, JsonSerializer.Serialize(credentials));
            return true;
        }
        catch (KeyringException error) when (credentials is null && error.Type == ErrorType.NotFound) { return true; }
        catch (Exception error) when (Unavailable(error)) { return false; }
    }, ct);

    private static bool Unavailable(Exception error) =>
        error is KeyringException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException;
}
