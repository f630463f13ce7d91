// Stands in for cTrader's account discovery, a sign-in service of the broker's that is not rebuilt:
// it lists no trading-scope accounts for any token, so a reconnect that needs one is refused, and
// it reads no address.
namespace WELVORO.CTrader.Api;

public static class CTraderDiscovery
{
    public static Task<IReadOnlyList<OpenAPI.Net.ProtoOACtidTraderAccount>> ExportTradingScopeAccountsAsync(
        string accessToken,
        string restBaseUrl,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<OpenAPI.Net.ProtoOACtidTraderAccount>>([]);
    }

    /// <summary>Nothing is cached, so there is nothing to drop.</summary>
    public static void InvalidateDiscoveryCache()
    {
    }
}

/// <summary>The broker's Open API addresses that the discovery takes; the stand-in reads none.</summary>
public static class CTraderOpenApiEndpoints
{
    public static class Demo
    {
        public const string Rest = "";
    }
}
