/*
 * Turns a venue name into live connection options for futures contract clients, and tears those
 * clients down. Rithmic resolution reads the stored credential's system name to decide whether the
 * connection is a demo. If that credential can't be read, it falls back to the configured system
 * name. Dispose and RemoveClientAsync both take clients out of the shared _clients map before
 * disposing them.
 */
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class FuturesContractClientCache : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Matching is exact and case-sensitive, so any name other than the two listed, including null,
    /// ends in a 400 UnknownVenue error.
    /// </summary>
    private LiveVenueConnectionOptions ResolveVenue(string venue) => venue switch
    {
        "Binance"  => ResolveBinanceVenue(),
        "Rithmic"  => ResolveRithmicVenue(),
        _          => throw new RithmicApiException(400,
                          "UnknownVenue",
                          $"Venue '{venue}' is not registered in FuturesContractClientCache."),
    };

    private LiveVenueConnectionOptions ResolveRithmicVenue()
    {
        // A missing Rithmic section becomes a default configuration, so the Enabled check below
        // still decides the outcome instead of a null dereference.
        var rithmicConfig = _welvoroConfig.Rithmic ?? new RithmicApiConfiguration();
        if (!rithmicConfig.Enabled)
        {
            throw new RithmicApiException(400,
                "NoLiveDataSourceConfigured",
                "No live data source is configured. A future setup wizard will require at least one supported source.");
        }
        // The configured system name stays as the fallback. Only the three listed exception types
        // are swallowed; anything else from the resolver propagates to the caller.
        string systemName = rithmicConfig.SystemName;
        try
        {
            systemName = RithmicCredentialResolver.Resolve(
                rithmicConfig, _welvoroConfig.DataFolder).SystemName;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Rithmic credential metadata is unavailable; using configured demo-account fallback.");
        }

        return new LiveVenueConnectionOptions
        {
            ProviderId = "Rithmic",
            IsDemo = RithmicVenueCredentials.IsDemoSystem(systemName),
        };
    }

    public void Dispose()
    {
        List<ILiveBrokerClient> clients;
        lock (_clients)
        {
            // Repeat calls return here, so each client is disposed at most once by this path.
            if (_disposed) return;
            _disposed = true;
            // Snapshot and clear inside the lock, then dispose outside it so slow client teardown
            // does not hold the lock.
            clients = _clients.Values.ToList();
            _clients.Clear();
        }

        foreach (var client in clients)
            DisposeClient(client);
    }

    private async Task RemoveClientAsync(string clientKey)
    {
        await _clientsGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_clients.Remove(clientKey, out var client))
                DisposeClient(client);
        }
        finally
        {
            _clientsGate.Release();
        }
    }

    private readonly ILiveBrokerClientFactory _factory;
    private readonly WelvoroConfiguration _welvoroConfig;
    private readonly ILogger<FuturesContractClientCache> _logger;
    private bool _disposed;
}
