using System.Diagnostics.CodeAnalysis;

namespace Belretor.Desktop.Cloud;

/// <summary>
/// Where Belretor Cloud lives: the API, and the Subscribe and Manage pages in the browser. Read from
/// BELRETOR_CLOUD_API, BELRETOR_CLOUD_SUBSCRIBE and BELRETOR_CLOUD_MANAGE; Cloud stays off without the API.
/// </summary>
public sealed record CloudServiceLinks(Uri? Api = null, Uri? Subscribe = null, Uri? Manage = null)
{
    [MemberNotNullWhen(true, nameof(Api))]
    public bool SyncAvailable => Api is not null;

    [MemberNotNullWhen(true, nameof(Subscribe), nameof(Manage))]
    public bool Available => Subscribe is not null && Manage is not null;

    public static CloudServiceLinks FromEnvironment() =>
        new(Read("BELRETOR_CLOUD_API"), Read("BELRETOR_CLOUD_SUBSCRIBE"), Read("BELRETOR_CLOUD_MANAGE"));

    private static Uri? Read(string name) =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(name), UriKind.Absolute, out var uri) ? uri : null;
}
