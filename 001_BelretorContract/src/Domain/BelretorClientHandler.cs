namespace Belretor.Domain;

/// <summary>
/// Outbound header stamp: the client label (`X-Belretor-Client`) and, when given, the desk client id
/// (`X-Belretor-Client-Id`). Headers already present on a request are left alone.
/// </summary>
public sealed class BelretorClientHandler : DelegatingHandler
{
    private BelretorDeskClientId? _deskClientId;

    /// <param name="clientLabel"><see cref="EngagementRules.NormaliseClient"/> values.</param>
    public BelretorClientHandler(string clientLabel, BelretorDeskClientId? deskClientId = null)
    {
        _deskClientId = deskClientId;
        ClientLabel = EngagementRules.NormaliseClient(clientLabel);
    }

    public string ClientLabel { get; }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        Apply(request.Headers, ClientLabel, _deskClientId);

        return base.SendAsync(request, cancellationToken);
    }

    public static void Apply(
        System.Net.Http.Headers.HttpRequestHeaders headers,
        string clientLabel,
        BelretorDeskClientId? deskClientId = null)
    {
        if (!headers.Contains("X-Belretor-Client"))
        {
            headers.TryAddWithoutValidation(
                "X-Belretor-Client",
                EngagementRules.NormaliseClient(clientLabel));
        }

        if (deskClientId is not null && !headers.Contains("X-Belretor-Client-Id"))
        {
            headers.TryAddWithoutValidation(
                "X-Belretor-Client-Id",
                deskClientId.Value);
        }
    }
}
