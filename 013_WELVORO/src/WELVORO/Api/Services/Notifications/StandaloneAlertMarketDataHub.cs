using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Api;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// One shared broker connection per venue connection for the standalone alerts' symbol lookups:
/// the first acquirer connects it, later ones reuse it, and the last release closes it. Symbol
/// lists are served by cTrader connections only.
/// </summary>
public sealed class StandaloneAlertMarketDataHub(ILiveBrokerClientFactory clientFactory)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Connection> _connections = new(StringComparer.Ordinal);

    private sealed class Connection(CTraderClient client)
    {
        public CTraderClient Client { get; } = client;
        public int Users;
        public Task? Connecting;
    }

    /// <summary>The shared connection of these options, connected; dispose the releaser when done with it.</summary>
    public async Task<SubscriptionReleaser> AcquireAsync(LiveVenueConnectionOptions options, CancellationToken cancellationToken)
    {
        var key = string.Join('|', options.ProviderId, options.AccountId, options.IsDemo, options.BaseUrl, options.ClientId);
        Connection connection;
        lock (_gate)
        {
            if (!_connections.TryGetValue(key, out connection!))
            {
                var client = clientFactory.Create(options);
                if (client is not CTraderClient cTrader)
                {
                    client.Dispose();
                    throw new NotSupportedException($"Symbol lists are served for cTrader connections only, not {options.ProviderId}.");
                }

                connection = new Connection(cTrader);
                _connections[key] = connection;
            }

            connection.Users++;
            connection.Connecting ??= connection.Client.ConnectAsync(CancellationToken.None);
        }

        var releaser = new SubscriptionReleaser(this, key, connection.Client);
        try
        {
            await connection.Connecting.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            releaser.Dispose();
            throw;
        }

        return releaser;
    }

    private void Release(string key)
    {
        lock (_gate)
        {
            if (!_connections.TryGetValue(key, out var connection) || --connection.Users > 0)
                return;
            _connections.Remove(key);
            connection.Client.Dispose();
        }
    }

    /// <summary>A hold on a shared connection; disposing it lets the connection close when no one else holds it.</summary>
    public sealed class SubscriptionReleaser : IDisposable
    {
        private readonly StandaloneAlertMarketDataHub _hub;
        private readonly string _key;
        private int _released;

        internal SubscriptionReleaser(StandaloneAlertMarketDataHub hub, string key, CTraderClient client)
        {
            _hub = hub;
            _key = key;
            Client = client;
        }

        public CTraderClient Client { get; }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                _hub.Release(_key);
        }
    }
}
