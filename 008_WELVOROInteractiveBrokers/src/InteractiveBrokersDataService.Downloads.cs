/*
 * Works out where Interactive Brokers bar history is stored and how its coverage is identified,
 * connects a broker client, and downloads or checks that history. DownloadHistoryAsync first
 * clamps the requested range with GetUtcRange. When an archive exists, it reads the coverage
 * marker while holding the provider hydration lock. It refetches bars when the marker is
 * unverified, reports a gap, or gives no usable bar count. It then rewrites the archive and checks
 * the marker again. Without an archive it hands the work to DownloadHistoryInternalAsync. The
 * client field is shared state: ConnectAsync sets it for good, while hydration may set it for one
 * call and clear it again.
 */
using WELVORO.Core.Concurrency;
using WELVORO.Core.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Data.Loading;
using WELVORO.Data;
using WELVORO.Engine.Native;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WELVORO.InteractiveBrokers
{
    public sealed partial class InteractiveBrokersDataService : IDisposable
    {
        /// <summary>
        /// Keys compare ignoring case, so "aapl" and "AAPL" resolve to the same cached route entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, InteractiveBrokersMarketDataRoute> routeCache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Both lock tables ignore case in their keys. knownCurrencies drives IsKnownCurrencyPair:
        /// a six-letter symbol counts as forex only when both three-letter halves appear in this
        /// set.
        /// </summary>
        static InteractiveBrokersDataService()
        {
            archiveLocks = new KeyedAsyncLock(StringComparer.OrdinalIgnoreCase);
            historyLocks = new KeyedAsyncLock(StringComparer.OrdinalIgnoreCase);
            knownCurrencies = new HashSet<string>
            {
                "USD", "EUR", "GBP", "JPY", "CHF", "AUD", "CAD", "NZD",
                "SEK", "NOK", "DKK", "HKD", "SGD", "MXN", "ZAR", "CNH"
            };
        }

        /// <summary>
        /// config and dataFolder are required. When a client is injected here, ConnectAsync returns
        /// true at once and never creates another one.
        /// </summary>
        public InteractiveBrokersDataService(
            InteractiveBrokersConfiguration config,
            string dataFolder,
            ILoggerFactory? loggerFactory = null,
            IInteractiveBrokersClient? client = null)
        {
            this.configuration = config ?? throw new ArgumentNullException(nameof(config));
            this.dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
            this.loggerFactory = loggerFactory;
            logger = loggerFactory?.CreateLogger<InteractiveBrokersDataService>();
            this.client = client;
        }

        /// <summary>
        /// The timeframe is checked before any path work, so unsupported resolutions throw. In
        /// crypto-only mode the CryptoDataPaths layout is used with the normalized pair. Otherwise
        /// the path is dataFolder/asset/iv1/D1-or-M1/ticker.csv. For example, "AAPL.STK" at Daily
        /// gives dataFolder/stocks/iv1/D1/aapl.csv. Any asset class other than forex or equity
        /// falls into the crypto folder.
        /// </summary>
        public string GetHistoryArchivePath(string symbolText, Timeframe resolution)
        {
            EnsureSupportedTimeframe(resolution);
            string resolutionFolder = resolution == Timeframe.Daily ? "D1" : "M1";
            if (configuration.CryptoOnly)
                return CryptoDataPaths.GetFilePath(dataFolder, "iv1",
                    InteractiveBrokersCryptoRules.NormalizePair(symbolText), resolutionFolder);

            Symbol symbol = ParseSymbol(symbolText);
            string assetFolder = symbol.AssetClass == AssetClass.Forex
                ? "forex"
                : symbol.AssetClass == AssetClass.Equity ? "stocks" : "crypto";
            string[] segments = { dataFolder, assetFolder, "iv1", resolutionFolder, symbol.Ticker.ToLowerInvariant() + ".csv" };
            return Path.Combine(segments);
        }

        /// <summary>
        /// The account code enters the identity only as an uppercase SHA-256 hex digest. When a
        /// route resolves, its conids, source, security type, currency and magnifier are appended
        /// to the feed. A non-crypto equity with no route gets "|trades", and every other case gets
        /// nothing. The same identity is paired with the archive path in Covers and DescribeGap, so
        /// any change to these strings changes what stored coverage is compared against.
        /// </summary>
        public MarketDataCoverageIdentity GetHistoryCoverageIdentity(string symbolText, Timeframe resolution)
        {
            EnsureSupportedTimeframe(resolution);
            bool requested = !configuration.CryptoOnly && ParseSymbol(symbolText).AssetClass == AssetClass.Equity;
            bool isLive = this.TryGetRoute(symbolText, out var route);
            string liveRouteIdentity = isLive
                ? FormattableString.Invariant($"|{route.ExecutionConid}|{route.DataConid}|{route.Source}|{route.DataSecurityType}|{route.Currency}|{route.PriceMagnifier.ToString(CultureInfo.InvariantCulture)}")
                : requested ? "|trades" : string.Empty;
            string endpointIdentity = configuration.CryptoOnly ? "ib-crypto" : "iv1";
            string accountIdentity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(configuration.AccountCode)));
            string feed = $"{configuration.HistoryEndpointIdentity}|historical|{(isLive ? route.Source : "trade_or_quote")}|{configuration.IsDemo}{liveRouteIdentity}";
            string symbol = configuration.CryptoOnly ? InteractiveBrokersCryptoRules.NormalizePair(symbolText) : requested ? NormalizeInstrument(symbolText) : NormalizeSymbol(symbolText).ToUpperInvariant();
            return new MarketDataCoverageIdentity(endpointIdentity, accountIdentity, feed, symbol, "ohlcv", resolution == Timeframe.Daily ? "Day_1" : "Minute_1", "IBAPI_IB");
        }

        /// <summary>
        /// Returns false as soon as no archive exists. Otherwise the bounds go through
        /// NormalizeToUtc, so Unspecified times are read as UTC rather than shifted.
        /// </summary>
        public bool HasVerifiedHistoryCoverage(string symbolText, Timeframe resolution, DateTime fromUtc, DateTime toUtc)
        {
            if (!this.HasHistoryArchive(symbolText, resolution))
            return false;
            return MarketDataCoverage.Covers(GetHistoryArchivePath(symbolText, resolution),
                GetHistoryCoverageIdentity(symbolText, resolution), NormalizeToUtc(fromUtc), NormalizeToUtc(toUtc));
        }

        /// <summary>
        /// From is floored to midnight, and To is pushed to the last tick of its day. To is then
        /// capped one tick before the bucket that is still open. Example at 10:37:25 with Minute
        /// resolution: the bucket starts at 10:37:00, so To is capped at 10:36:59.9999999. With
        /// Daily, today is excluded altogether, so a request starting today returns To earlier than
        /// From.
        /// </summary>
        private static (DateTime From, DateTime To) GetUtcRange(DateTime from, DateTime to, Timeframe resolution)
        {
            var fromDate = NormalizeToUtc(from).Date;
            var toDate = NormalizeToUtc(to).Date.AddDays(1).AddTicks(-1);
            DateTime now = DateTime.UtcNow;
            long durationTicks = resolution == Timeframe.Daily
            ? TimeSpan.TicksPerDay
            : TimeSpan.TicksPerMinute;
            var latestClosedBucket = new DateTime(now.Ticks - now.Ticks % durationTicks, DateTimeKind.Utc).AddTicks(-1);
            return (fromDate, toDate > latestClosedBucket ? latestClosedBucket : toDate);
        }

        /// <summary>
        /// Only Minute and Daily pass this check; every other timeframe throws
        /// NotSupportedException.
        /// </summary>
        private static void EnsureSupportedTimeframe(Timeframe resolution)
        {
            if (resolution != Timeframe.Minute && resolution != Timeframe.Daily)
            throw new NotSupportedException("Interactive Brokers history supports M10 and Daily resolutions only.");
        }

        /// <summary>
        /// Local values are converted. Utc and Unspecified values keep their clock time and are
        /// only relabeled as UTC.
        /// </summary>
        private static DateTime NormalizeToUtc(DateTime value) => value.Kind == DateTimeKind.Local
            ? value.ToUniversalTime()
            : DateTime.SpecifyKind(value, DateTimeKind.Utc);

        /// <summary>
        /// The native client is tried first. If it cannot be created, or its connect fails with
        /// anything other than cancellation, the factory client is used instead and the native
        /// failure is logged with it.
        /// </summary>
        public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (this.client is not null)
            return true;

            IInteractiveBrokersClient? connectedClient = null;
            bool ownsClient = false;
            Exception? nativeFailure = null;
            try
            {
                connectedClient = NativeInteractiveBrokersClient.TryCreatePreferred(configuration, loggerFactory, out nativeFailure);
                if (connectedClient is not null)
                {
                    ownsClient = true;
                    try
                    {
                        await connectedClient.ConnectAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so the outer handler can dispose the native
                        // client this method created.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        nativeFailure = ex;
                        // The failed native client is disposed and cleared so that the factory
                        // fallback on the next step takes over.
                        connectedClient.Dispose();
                        connectedClient = null;
                    }
                }

                connectedClient ??= InteractiveBrokersClientFactory.Create(configuration, loggerFactory, dataFolder);
                this.client = connectedClient;
                logger?.LogInformation(
                    nativeFailure is null
                        ? "Interactive Brokers data service connected using {Backend}#{Version}."
                        : $"Interactive Brokers data service connected using CLRNet#1 after native CPAPI {nativeFailure.GetType().Name}.",
                    connectedClient.BackendName, connectedClient.BackendVersion);
                return true;
            }
            catch (OperationCanceledException)
            {
                // ownsClient is only set for a native client created here, so an injected or
                // existing client is never disposed by this path.
                if (ownsClient)
                    connectedClient?.Dispose();
                throw;
            }
            catch (Exception error)
            {
                if (ownsClient)
                    connectedClient?.Dispose();
                logger?.LogWarning(error, "Failed to connect to Interactive Brokers data service.");
                throw;
            }
        }

        public async Task<long> DownloadHistoryAsync(
            string symbolText,
            Timeframe resolution,
            DateTime fromDateUtc,
            DateTime toDateUtc,
            CancellationToken cancellationToken = default)
        {
            EnsureSupportedTimeframe(resolution);
            // An empty range, such as a Daily request starting today, downloads nothing and
            // returns 0.
            var (fromDate, toDate) = GetUtcRange(fromDateUtc, toDateUtc, resolution);
            if (toDate < fromDate)
                return 0;
            if (this.HasHistoryArchive(symbolText, resolution))
            {
                string path = GetHistoryArchivePath(symbolText, resolution);
                var identity = GetHistoryCoverageIdentity(symbolText, resolution);
                // The lock stays held across reading the marker, fetching, rewriting the archive
                // and rechecking, so these steps happen as one unit.
                using var providerLock = CryptoDataPaths.AcquireProviderHydrationLock(
                cancellationToken);
                try
                {
                string coveragePath = CryptoDataPaths.GetCoveragePath(path);
                string coverageReason = string.Empty;
                long coveredBars = 0;
                bool coverageMarkerExists = File.Exists(coveragePath);
                bool markerVerified = false;
                if (coverageMarkerExists && MarketDataCoverageMarker.TryRead(coveragePath, out var marker))
                {
                    markerVerified = marker.Verified;
                    coverageReason = MarketDataCoverage.DescribeGap(identity, fromDate, toDate, marker, default, verifyArchive: false);
                    // The recorded count is only trusted when it is positive and fits in a uint.
                    // It is zeroed, which forces a refetch below, as soon as any segment yields a
                    // block and the marker reports that segment as covering the requested ticks.
                    if (marker.NativeRecordedBarCount > 0 && marker.NativeRecordedBarCount <= uint.MaxValue)
                    {
                        coveredBars = (long)marker.NativeRecordedBarCount;
                        bool hasRecordedSegments = marker.Segments.Count > 0;
                        for (int gap = 0; gap < marker.Segments.Count; gap++)
                        {
                            if (!hasRecordedSegments ||
                                (MarketDataCoverage.TryGetBlock(marker, gap, out var fromTicks, out var toTicks) &&
                                 marker.CoversArchiveRange(fromDate.Ticks, toDate.Ticks, gap)))
                            {
                                coveredBars = 0;
                                break;
                            }
                        }
                    }
                }

                // Any one of these conditions is enough to refetch: the marker is missing or
                // unverified, a gap reason exists, or there is no usable bar count.
                if (!markerVerified ||
                    coverageReason.Length != 0 ||
                    coveredBars <= 0)
                {
                IInteractiveBrokersClient? hydrationClient = null;
                bool ownsHydrationClient = false;
                try
                {
                    // With no connected client, a temporary one is created, stored in the field so
                    // the calls below can use it, and connected. The finally block clears and
                    // disposes it, leaving the service unconnected again.
                    if (this.client is null)
                    {
                        hydrationClient = NativeInteractiveBrokersClient.TryCreatePreferred(configuration, loggerFactory, out _)
                        ?? InteractiveBrokersClientFactory.Create(configuration, loggerFactory, dataFolder);
                        this.client = hydrationClient;
                        ownsHydrationClient = true;
                        await this.client.ConnectAsync(cancellationToken);
                    }
                    var route = await this.client.ResolveMarketDataRouteAsync(symbolText, cancellationToken);
                    var bars = await GetNativeHistoricalBarsAsync(route, resolution, fromDate, toDate, cancellationToken);
                    // The source label names the native history source only when both the backend
                    // name and the adapter version match exactly. Daily data adds a suffix to the
                    // label.
                    string source = this.client.BackendName == NativeInteractiveBrokersClient.NativeBackendName &&
                    string.Equals(this.client.BackendVersion,
                    InteractiveBrokersNativeAdapter.SemanticVersion, StringComparison.Ordinal)
                    ? InteractiveBrokersNativeAdapter.NativeHistorySource
                    : InteractiveBrokersClient.CompatibilityClientName;
                    if (resolution == Timeframe.Daily)
                        source += "-DailyTradesAdjusted";
                    // Bars are written in open-time order. Both evidence flags depend on whether
                    // the native backend produced the bars.
                    long published = CryptoDataPaths.UpsertMarketDataWithCoverage(path,
                    bars.OrderBy(bar => bar.OpenTimeMs), identity, source, fromDate, toDate,
                    (uint)bars.Count,
                    collapseAdjacentEvidence: this.client.BackendName != NativeInteractiveBrokersClient.NativeBackendName,
                    providerConfirmedEmptyACatalogedGap: this.client.BackendName == NativeInteractiveBrokersClient.NativeBackendName);
                    logger?.LogInformation("IB history {Symbol} {Timeframe} covered {From:o}..{To:o}; rewrote {Rows} rows into {Path}.", symbolText, resolution, fromDate, toDate, published, path);
                    // The marker is read again after the rewrite so the final check judges the new
                    // state. If reading fails, a default marker is passed and DescribeGap decides.
                    coveragePath = CryptoDataPaths.GetCoveragePath(path);
                    coverageMarkerExists = File.Exists(coveragePath);
                    coverageReason = MarketDataCoverage.DescribeGap(identity, fromDate, toDate,
                    MarketDataCoverageMarker.TryRead(coveragePath, out var refreshed) ? refreshed : default);
                }
                finally
                {
                    if (ownsHydrationClient)
                    {
                        this.client = null;
                        hydrationClient?.Dispose();
                    }
                }
                }
                // When the existing marker already showed full coverage, no fetch happens and the
                // code goes straight here.
                if (!coverageMarkerExists || coverageReason.Length != 0)
                {
                    string reason = coverageMarkerExists ? coverageReason : "coverage marker is missing";
                    throw new InvalidDataException($"IB history for {symbolText} {resolution} is incomplete: {reason}.");
                }

                // The result is the row count of the whole archive file, not the number of bars
                // fetched in this call.
                return CryptoDataPaths.CountNormalizedFileRows(path);
            }
            catch (FormatException error)
            {
                // Only the branch for an existing archive is wrapped here. Format and IO errors
                // both come out as InvalidDataException with the original error kept as the inner
                // exception.
                throw new InvalidDataException($"IB history for {symbolText} {resolution} is not in the exact WELVORO canonical archive format or its coverage marker is invalid: {error.Message}.", error);
            }
            catch (IOException error)
            {
                throw new InvalidDataException($"IB history archive for {symbolText} {resolution} could not be decoded strictly: {error.Message}", error);
            }
            }

            // When no archive exists yet, the already clamped range is passed on.
            return await this.DownloadHistoryInternalAsync(symbolText, resolution, fromDate, toDate, cancellationToken);
        }

        /// <summary>
        /// The disposed flag makes repeat calls do nothing. Only the client currently held in the
        /// field is disposed.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;
            ((IDisposable?)client)?.Dispose();
        }

        /// <summary>
        /// Checks run in order: a ".STK" suffix means equity, with its four characters removed. A
        /// crypto venue suffix means crypto, cut at the last dot. A six-letter pair of known
        /// currencies means forex. Anything else is crypto. So "EURUSD" is forex, "BTC.PAXOS"
        /// becomes crypto "BTC", and "BTCUSD" is crypto because BTC is not in the set.
        /// </summary>
        private static Symbol ParseSymbol(string symbolText)
        {
            string symbol = NormalizeSymbol(symbolText).ToUpperInvariant();
            if (symbol.EndsWith(".STK", StringComparison.OrdinalIgnoreCase))
                return new Symbol(symbol.Substring(0, symbol.Length - 4), AssetClass.Equity, Market.InteractiveBrokers, null);
            if (symbol.EndsWith(".PAXOS", StringComparison.OrdinalIgnoreCase) ||
                symbol.EndsWith(".ZEROHASH", StringComparison.OrdinalIgnoreCase) ||
                symbol.EndsWith(".CRYPTO", StringComparison.OrdinalIgnoreCase) ||
                symbol.EndsWith(".SPOT", StringComparison.OrdinalIgnoreCase))
                return new Symbol(symbol.Substring(0, symbol.LastIndexOf('.')), AssetClass.Crypto, Market.InteractiveBrokers, null);
            if (symbol.Length == 6 && IsKnownCurrencyPair(symbol))
                return new Symbol(symbol, AssetClass.Forex, Market.InteractiveBrokers, null);
            return new Symbol(symbol, AssetClass.Crypto, Market.InteractiveBrokers, null);
        }

        private static string NormalizeSymbol(string symbolText) =>
            NativeEngine.NormalizeInteractiveBrokersSymbol(symbolText);

        /// <summary>
        /// The caller has already checked the length of six, so both Substring calls stay in
        /// bounds.
        /// </summary>
        private static bool IsKnownCurrencyPair(string symbol)
        {
            string baseCurrency = symbol.Substring(0, 3);
            string quoteCurrency = symbol.Substring(3);
            return knownCurrencies.Contains(baseCurrency) && knownCurrencies.Contains(quoteCurrency);
        }

        /// <summary>
        /// Precision outside 0–9 throws before the native conversion runs.
        /// </summary>
        private static decimal ConvertPrice(long value, int digits)
        {
            if (digits < 0 || digits > 9)
                throw new InvalidDataException($"IB price precision must be between 0 and 9 digits, but the provider reported {digits}.");
            return NativeEngine.ConvertProviderPrice(value, digits);
        }

        private sealed partial record ContractRouteKey(
            long ExecutionConid,
            long DataConid,
            string SecurityType,
            string Currency,
            string Source,
            decimal PriceMagnifier);
    }
}
