namespace Belretor.Domain;

/// <summary>
/// How the browser surfaces identify themselves to the API.
/// </summary>
public static class BelretorClient
{
    public const string Web = "web";
    public const string Marketing = "marketing";
    public const string Admin = "admin";
    public const string Other = "other";

    public const string ClientHeader = "X-Belretor-Client";
    /// <summary>Optional browser-stable client id.</summary>
    public const string ClientIdHeader = "X-Belretor-Client-Id";
    /// <summary>
    /// Header carrying the server-side internal key.
    /// </summary>
    public const string InternalKeyHeader = "X-Belretor-Internal-Key";
}
