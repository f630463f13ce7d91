/*
 * Keeps one screener feed, one history loader and one Binance data service for each Binance
 * profile, created on first request and reused after that. The profile is resolved from the
 * symbol, so symbols that share a profile share these objects. Each feed gets FetchHistoryAsync as
 * its history source, so its history downloads go through the per-profile data service cache. One
 * lock guards all three caches and the disposed flag, and after Dispose the lookup methods throw
 * ObjectDisposedException.
 */
using WELVORO.Api.Paths;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Api.Services.Data;
using WELVORO.Screener;
using WELVORO.Binance;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Screener;

public sealed class BinanceScreenerFeedHub : IDisposable
{
    private readonly ILiveBrokerClientFactory _brokerFactory;
    private readonly ILoggerFactory _loggerFactory;
    private readonly string? _dataFolderPath;
    /// <summary>
    /// Keyed by profile ignoring case, so profile ids that differ only in letter case map to one
    /// entry; the same holds for the two caches below.
    /// </summary>
    private readonly Dictionary<string, BinanceDataService> binanceServices = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SpotCryptoScreenerFeed> feeds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CryptoDataLoader> historyLoaders = new(StringComparer.OrdinalIgnoreCase);
    private readonly object syncRoot = new();
    private bool _disposed;

    public SpotCryptoScreenerFeed GetFeed(WELVORO.Core.Models.Symbol symbol)
    {
        var profile = ScreenerSymbolResolver.GetBinanceProfile(symbol);
        lock (syncRoot)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (feeds.TryGetValue(profile, out var existing))
                return existing;

            // Only the Demo profile is flagged as demo, and this configuration supplies the REST
            // and WebSocket URLs used in the connection options below.
            var configuration = new BinanceApiConfiguration { Profile = profile, IsDemo = profile == BinanceProfileCatalog.Demo };
            // The Testnet profile gets the testnet account code and every other profile gets the
            // live public codes.
            existing = new SpotCryptoScreenerFeed(
                _brokerFactory,
                new LiveVenueConnectionOptions
                {
                    ProviderId = BinanceProfileCatalog.ProviderId,
                    ProfileId = profile,
                    IsDemo = configuration.IsDemo,
                    BaseUrl = configuration.ResolveBaseUrl(),
                    WebSocketUrl = configuration.ResolveWebSocketUrl(),
                    AccountCode = profile == BinanceProfileCatalog.Testnet ? BinanceProfileCatalog.TestnetAccount : BinanceProfileCatalog.LivePublicCodes
                },
                _loggerFactory.CreateLogger<BinanceScreenerFeedHub>(),
                historyProvider: FetchHistoryAsync);
            feeds[profile] = existing;
            return existing;
        }
    }

    public IDataLoader? GetHistoryLoader(WELVORO.Core.Models.Symbol symbol)
    {
        // With no data folder configured no loader can be built, so null is returned before the
        // profile is resolved or the lock is taken.
        if (string.IsNullOrWhiteSpace(_dataFolderPath)) return null;
        var profile = ScreenerSymbolResolver.GetBinanceProfile(symbol);
        lock (syncRoot)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (historyLoaders.TryGetValue(profile, out var existing)) return existing;
            var provider = CryptoDataPaths.GetBinanceProvider(profile);
            existing = new CryptoDataLoader(_dataFolderPath, _loggerFactory.CreateLogger<CryptoDataLoader>(), provider, WELVORO.Data.DataDirectoryScope.Current);
            historyLoaders[profile] = existing;
            return existing;
        }
    }

    public void Dispose()
    {
        lock (syncRoot)
        {
            // A second call returns here, so feeds and services are disposed at most once; the
            // flag is set first, so later lookups throw.
            if (_disposed) return;
            _disposed = true;
            foreach (var feed in feeds.Values) feed.Dispose();
            foreach (var service in binanceServices.Values) service.Dispose();
            feeds.Clear();
        }
    }

    private async Task<IReadOnlyList<Bar>> FetchHistoryAsync(WELVORO.Core.Models.Symbol symbol, Timeframe timeframe, DateTime from, DateTime to, CancellationToken cancellationToken)
    {
        var profile = ScreenerSymbolResolver.GetBinanceProfile(symbol);
        BinanceDataService service;
        lock (syncRoot)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!binanceServices.TryGetValue(profile, out service!))
            {
                var configuration = new BinanceApiConfiguration { Profile = profile, IsDemo = profile == BinanceProfileCatalog.Demo };
                // With no data folder configured, the service works under the process's current
                // directory.
                service = new BinanceDataService(configuration, _dataFolderPath ?? Directory.GetCurrentDirectory(), _loggerFactory);
                binanceServices[profile] = service;
            }
        }
        // The download runs after the lock is released, so a slow fetch does not hold the lock
        // that every other lookup needs.
        var bars = await service.FetchBarsAsync(symbol.Ticker, timeframe, from, to, cancellationToken).ConfigureAwait(false);
        // Each bar is rebuilt with the symbol's string form as its symbol, keeping prices, volume,
        // time, timeframe and closed state, and the result is copied into an array.
        return bars.Select(bar => new Bar(symbol.ToString(), bar.Open, bar.High, bar.Low, bar.Close, bar.Volume, bar.Timestamp, bar.Timeframe)
        {
            IsClosed = bar.IsClosed
        }).ToArray();
    }
}
