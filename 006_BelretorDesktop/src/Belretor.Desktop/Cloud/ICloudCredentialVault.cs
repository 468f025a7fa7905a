/*
 * Reads stored cloud credentials and writes new ones asynchronously, reporting a write's success
 * as a boolean.
 */
using Belretor.AgentTools;
using Belretor.Core;

namespace Belretor.Desktop.Cloud;

public interface ICloudCredentialVault
{
    Task<CloudCredentials> ReadAsync(CancellationToken ct = default);

    Task<bool> WriteAsync(CloudCredentials credentials, CancellationToken ct = default);
}
