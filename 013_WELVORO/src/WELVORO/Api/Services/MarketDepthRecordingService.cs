/*
 * Reports on and supports continuous recording of live market depth per provider and symbol.
 * GetRecordings merges the saved symbol plan with symbol directories already on disk under each
 * provider's live bid/ask folder, and derives a runtime state from the current session and the
 * last exit error. GetCachedSummary memoizes coverage summaries of recording files, and
 * VenueConnectionOptions builds per-provider connection settings or throws when a provider cannot
 * be used. The nested RecordingSession holds the event channel, counters and per-symbol targets,
 * and deletes dated files older than a cutoff.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.Security;
using WELVORO.Api.Models;
using WELVORO.Data.Loading;
using WELVORO.Data.MarketDepth;
using App.Conversion;

namespace WELVORO.Api.Services;

/// <summary>Continuously records provider market depth and trade tape facts per venue and symbol.</summary>
public sealed partial class MarketDepthRecordingService(
    WelvoroConfiguration configuration,
    IBrokerCredentialService credentials,
    ILiveBrokerClientFactory clientFactory,
    MarketDepthRecordingSettingsStore store,
    ILogger<MarketDepthRecordingService> logger) : IHostedService, IAsyncDisposable
{
    internal const int MaxQueuedEvents = 20_000;
    internal const long LiveRetentionBytes = 300_000L;
    private static readonly TimeSpan CanonicalRetentionMaintenanceInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan ConfigurationPollInterval = TimeSpan.FromSeconds(2);
    private const string RecorderLockFileName = "recorder.lock";

    /// <summary>
    /// Null whenever no recording is running; GetRecordings treats null as stopped or failed and
    /// reports zero event counts.
    /// </summary>
    private RecordingSession? _session;
    private FileStream? _recorderLock;
    /// <summary>
    /// Volatile so status reads see the latest value. GetRecordings shows it only when no session
    /// exists and the config is enabled with at least one symbol.
    /// </summary>
    private volatile string? _exitError;
    private Task? _configurationPoller;
    private bool _configurationPollStarted;

    /// <summary>Returns the persisted plan, runtime status, and finite recording coverage.</summary>
    public MarketDepthRecordingsResponse GetRecordings()
    {
        // Both fields are read once into locals, so the whole response describes a single
        // configuration and a single session even if either field is replaced during the call.
        var config = _config;
        var session = _session;
        // The tuple key orders the result by provider and then by symbol key. It also lets
        // configured symbols and on-disk directories collapse into one entry.
        var symbols = new SortedDictionary<(string Provider, string Key), MarketDepthRecordingSymbolStatusDto>();

        foreach (var requested in config.Symbols)
        {
            // Alpaca symbols are mapped to their file-name stem. Other symbols are lowercased, for
            // example "ESZ5" becomes "esz5", so they can match directory names found on disk.
            var key = requested.Provider == Constants.ExchangeAlpaca
                ? CryptoDataPaths.GetFileNameStem(requested.Symbol)
                : requested.Symbol.ToLowerInvariant();
            // With no session there is no live target, and the status is built from configuration
            // and disk alone.
            var target = session is not null ? session.FindTarget(requested.Provider, requested.Symbol) : null;
            symbols[(requested.Provider, key)] = GetSymbolStatus(
                requested.Provider,
                requested.Symbol,
                active: true,
                target,
                ownedByService: session is not null);
        }

        // Other directories are historical depth recordings already stored on disk.
        string[] capabilityProviders =
        [
            Constants.ExchangeRithmic,
            Constants.ExchangeCqg,
            Constants.ExchangeAlpaca
        ];
        for (var i = 0; i < capabilityProviders.Length; i++)
        {
            var provider = capabilityProviders[i];
            // Resolves to DataFolder / asset folder / provider / live bid-ask folder. Providers
            // without that directory are skipped rather than failing the request.
            var providerPath = Path.Combine(
                configuration.DataFolder,
                TryGetAssetFolder(provider),
                provider,
                RecordingFilePaths.LiveBidAskFolderName);
            if (!Directory.Exists(providerPath))
                continue;

            foreach (var symbolDirectory in Directory.EnumerateDirectories(providerPath))
            {
                var key = Path.GetFileName(symbolDirectory);
                // Directory names that fail the segment check are ignored, so they never appear in
                // the response.
                if (!MarketDepthRecordingPaths.IsSafeSegment(key))
                    continue;
                // Disk entries only fill gaps. A directory whose lowercased name matches a
                // configured key keeps the active entry. Any other directory is listed as inactive
                // under its uppercased name, so "nqh6" is reported as "NQH6".
                if (!symbols.ContainsKey((provider, key.ToLowerInvariant())))
                    symbols[(provider, key.ToLowerInvariant())] = GetSymbolStatus(
                        provider,
                        key.ToUpperInvariant(),
                        active: false,
                        null,
                        ownedByService: session is not null);
            }
        }

        // An error is reported only when recording should be running but is not, because the
        // config is enabled with symbols and no session exists.
        var error = session is null && config.Enabled && config.Symbols.Count > 0 ? _exitError : null;
        // The state is Running when a session exists, InitializationFailed when the error above is
        // present, and Stopped otherwise.
        var runtimeState = session is not null
            ? MarketDepthRecordingServiceState.Running
            : error is not null ? MarketDepthRecordingServiceState.InitializationFailed : MarketDepthRecordingServiceState.Stopped;
        return new MarketDepthRecordingsResponse
        {
            Config = config,
            ConfigSource = _configSource,
            Version = ComputeConfigVersion(config),
            Status = new MarketDepthRecordingServiceStatusDto
            {
                State = runtimeState,
                Error = error,
                Running = session is not null,
                StartedAtUtc = session?.StartedAtUtc,
                EventsWritten = session?.EventsWritten ?? 0,
                EventsDropped = session?.EventsDropped ?? 0,
                EventsRejected = session?.EventsRejected ?? 0
            },
            Symbols = symbols.Values.ToList()
        };
    }

    /// <summary>
    /// Reuses a cached summary while the file's length and last write time are unchanged. A null
    /// summary is never cached, so the file is summarized again on the next call. Once the cache
    /// passes 10,000 entries it is cleared entirely, which bounds its size.
    /// </summary>
    private MarketDepthRecordingFileSummary? GetCachedSummary(string path, DateOnly date)
    {
        var info = new FileInfo(path);
        if (_summaryCache.TryGetValue(path, out var cached) &&
            cached.Length == info.Length &&
            cached.LastWriteTimeUtc == info.LastWriteTimeUtc)
            return cached.Summary;

        var summary = MarketDepthRecordingCoverage.Summarize(path, date);
        if (summary is null)
            return null;
        if (_summaryCache.Count > 10_000)
            _summaryCache.Clear();
        _summaryCache[path] = (info.Length, info.LastWriteTimeUtc, summary);
        return summary;
    }

    private LiveVenueConnectionOptions VenueConnectionOptions(string provider)
    {
        if (provider == Constants.ExchangeAlpaca)
        {
            // Alpaca credentials and URLs are all resolved with the demo flag set to true, and the
            // options are marked IsDemo = true. The call throws when no credential pair resolves.
            var alpaca = (configuration.Alpaca ?? new AlpacaApiConfiguration()).ForVenue(provider);
            var resolved = BrokerConnectionFactory.ResolveCredentialPair(
                alpaca,
                credentials,
                true,
                alpaca.ResolveTradingBaseUrl(true),
                null,
                null,
                null,
                null);
            if (resolved is null)
                throw new InvalidOperationException("Alpaca credentials must be configured before depth recording.");
            return new LiveVenueConnectionOptions
            {
                ProviderId = provider,
                IsDemo = true,
                ApiKey = resolved.ApiKey,
                ApiSecret = resolved.ApiSecret,
                BaseUrl = alpaca.ResolveTradingBaseUrl(true),
                WebSocketUrl = alpaca.ResolveTradingWebSocketUrl(true),
                MarketDataBaseUrl = alpaca.ResolveMarketDataBaseUrl(),
                MarketDataWebSocketUrl = alpaca.ResolveMarketDataWebSocketUrl(),
                MarketDataFeed = alpaca.ResolveMarketDataFeed(),
                EnableExtendedHours = alpaca.EnableExtendedHours
            }.Normalize();
        }

        if (provider == Constants.ExchangeRithmic)
        {
            var rithmic = configuration.Rithmic ?? new RithmicApiConfiguration();
            if (!rithmic.Enabled)
                throw new InvalidOperationException("Rithmic API connectivity must be enabled before depth recording.");

            // Starts from the configured system name and replaces it with the stored one when
            // resolution succeeds. Only the three listed exception types fall back to the
            // configured name; any other exception propagates to the caller.
            var systemName = rithmic.SystemName;
            try { systemName = RithmicCredentialResolver.Resolve(rithmic, configuration.DataFolder).SystemName; }
            catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                logger.LogDebug(exception, "Stored Rithmic system metadata is unavailable; falling back to the configured system name.");
            }

            // The demo flag is derived from whichever system name survived the fallback above.
            return new LiveVenueConnectionOptions
            {
                ProviderId = provider,
                IsDemo = RithmicVenueCredentials.IsDemoSystem(systemName)
            };
        }

        // Only Alpaca, Rithmic and CQG are accepted. Any other provider id throws before any
        // connection is attempted.
        if (provider != Constants.ExchangeCqg)
            throw new InvalidOperationException($"Live depth recording is not supported for '{provider}'.");

        var cqg = configuration.Cqg ?? new CqgApiConfiguration();
        if (!cqg.Enabled) throw new InvalidOperationException("CQG API connectivity must be enabled before depth recording.");

        // Same fallback as for Rithmic: the stored server URI is preferred, and the configured URI
        // is used when the stored metadata cannot be read.
        var uri = cqg.Uri;
        try { uri = CqgCredentialResolver.Resolve(cqg, configuration.DataFolder).Uri; }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            logger.LogDebug(exception, "Stored CQG server metadata is unavailable; falling back to the configured URI.");
        }

        return new LiveVenueConnectionOptions
        {
            ProviderId = provider,
            IsDemo = CqgApiConfiguration.IsDemoServer(uri)
        };
    }

    private sealed partial class RecordingSession
    {
        private readonly MarketDepthRecordingService _service;
        private readonly MarketDepthRecordingConfigDto _config;
        private readonly CancellationTokenSource _cancellation;
        /// <summary>
        /// Events flow through this channel from the market data callbacks to the writer. The
        /// queued, written, dropped and rejected counters below track that flow for status
        /// reporting.
        /// </summary>
        private readonly Channel<RecordedEvent> _events;
        private readonly ConcurrentQueue<PendingWrite> _pendingWrites;
        /// <summary>
        /// Holds one recorder per string key, and each target pairs a symbol with its recording
        /// directory and current active file.
        /// </summary>
        private readonly Dictionary<string, SymbolRecorder> _recorders;
        private readonly List<RecordingTarget> _targets;
        private readonly List<Task> _tasks;
        private long _eventsWritten;
        private long _eventsDropped;
        private long _eventsRejected;
        private long _eventsQueued;
        private DateTime _lastRetentionUtc;
        private DateTime _lastStatusUtc;
        private readonly DateTime _startedAtUtc;

        /// <summary>
        /// Deletes only files dated strictly before the cutoff. A file dated the day before the
        /// cutoff is removed, while one dated on the cutoff is kept. A target's active file is
        /// never deleted, even when its date is old. Failures on a single file are logged as
        /// warnings and the sweep continues.
        /// </summary>
        private void DeleteExpiredFiles(DateOnly cutoffDate)
        {
            foreach (var target in _targets)
            {
                foreach (var (date, path) in MarketDepthRecordingPaths.ListFiles(target.Directory))
                {
                    if (date >= cutoffDate)
                        continue;
                    if (target.ActiveFile?.Path == path)
                        continue;

                    try
                    {
                        File.Delete(path);
                        Logger.LogInformation("Deleted expired market depth recording {Path} (retention {RetentionDays} days).",
                            path, _config.RetentionDays);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        Logger.LogWarning("Could not delete expired market depth recording {Path}: {Error}",
                            path, exception.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Swallows cancellation so a waiting loop resumes normally and can check its token itself,
        /// instead of unwinding through an exception.
        /// </summary>
        private static async Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
