/*
 * Maps symbols and timeframes to Alpaca history archive files and coverage identities, limits
 * requested time ranges to what the clock and feed delay allow, and parses bar timestamps and
 * prices from JSON. The public path and coverage methods turn a Timeframe into a download
 * resolution and resolve the symbol for the current data venue before building the path or
 * identity. HasVerifiedHistoryCoverage combines both of these with UTC-normalized bounds. The
 * download wrappers pass a per-range callback to DownloadRangeAsync. Feed, venue and crypto mode
 * are read from configuration each time they are used, so paths and identities follow the current
 * settings.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Concurrency;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
    /// <summary>
    /// Static, so this lock, the rate-limiter cache and the HTTP handler are shared by every
    /// instance of the service.
    /// </summary>
    private static readonly KeyedAsyncLock keyedAsyncLock;
    private static readonly ConcurrentDictionary<string, RequestRateLimiter> ClientCache;
    private static readonly SocketsHttpHandler sharedHandler;
    private readonly AlpacaApiConfiguration configuration;
    private readonly string dataFolder;
    private readonly ILogger<AlpacaDataService> logger;
    private readonly Lazy<AlpacaQuoteArchive> quoteArchive;
    private readonly HistoryLoader historyStore;
    private readonly HttpClient apiHttp;
    private readonly HttpClient marketDataHttp;
    private readonly RequestRateLimiter tradingRateLimiter;
    private readonly RequestRateLimiter dataRateLimiter;
    /// <summary>
    /// Injected clock used for range clamping, so the "now" used for limits can be controlled from
    /// outside.
    /// </summary>
    private readonly Func<DateTime> utcClock;
    private bool disposed;
    private EventHandler<AlpacaDownloadProgressEvent>? downloadProgressHandler;

    private string StockFeed => configuration.ResolveMarketDataFeed();
    private string StoreFeed => AlpacaStockFeeds.RequireStoreFeed(StockFeed);
    private string HistoryFeed => AlpacaStockFeeds.HistoryFeed(StockFeed);
    /// <summary>
    /// Crypto history has no delay; for stocks the delay depends on the configured feed.
    /// </summary>
    private TimeSpan HistoryDelay => configuration.UseCrypto ? TimeSpan.Zero : AlpacaStockFeeds.HistoryDelay(StockFeed);

    public const int BatchSymbols = 100;

    /// <summary>
    /// Tick timeframes map to Tick and Daily maps to Daily; every other timeframe maps to Minute
    /// and so shares the minute archive.
    /// </summary>
    public string GetHistoryArchivePath(string symbolText, Timeframe resolution)
        => GetHistoryArchivePath(symbolText, resolution.IsTick
            ? AlpacaDownloadResolution.Tick
            : resolution == Timeframe.Daily
                ? AlpacaDownloadResolution.Daily
                : AlpacaDownloadResolution.Minute);

    public MarketDataCoverageIdentity GetHistoryCoverageIdentity(string symbolText, Timeframe resolution)
        => GetHistoryCoverageIdentity(symbolText, resolution.IsTick
            ? AlpacaDownloadResolution.Tick
            : resolution == Timeframe.Daily
                ? AlpacaDownloadResolution.Daily
                : AlpacaDownloadResolution.Minute);

    /// <summary>
    /// The symbol is resolved for the crypto or stock data venue before the path is built, so
    /// aliases land in the same file.
    /// </summary>
    public string GetHistoryArchivePath(string symbolText, AlpacaDownloadResolution resolution)
        => BuildArchivePath(TradingVenueSymbolResolver.ResolveForDataFeed(symbolText, DataVenueId), resolution);

    public MarketDataCoverageIdentity GetHistoryCoverageIdentity(
        string symbolText,
        AlpacaDownloadResolution resolution)
        => BuildCoverageIdentity(TradingVenueSymbolResolver.ResolveForDataFeed(symbolText, DataVenueId), resolution);

    /// <summary>
    /// Both bounds are converted to UTC instants, and the same timeframe mapping builds both the
    /// path and the identity.
    /// </summary>
    public bool HasVerifiedHistoryCoverage(
        string symbolText,
        Timeframe resolution,
        DateTime fromUtc,
        DateTime toUtc)
        => MarketDataCoverage.Covers(
            GetHistoryArchivePath(symbolText, resolution),
            GetHistoryCoverageIdentity(symbolText, resolution),
            ToUtcInstant(fromUtc),
            ToUtcInstant(toUtc));

    /// <summary>
    /// Moves values later than "now minus feed delay" back to that point. For example, with a
    /// 15-minute delay and a clock of 12:00, a value of 11:50 becomes 11:45. With a zero delay the
    /// value is returned unchanged.
    /// </summary>
    private DateTime ClampToAvailableHistory(DateTime value)
    {
        TimeSpan delay = HistoryDelay;
        if (delay <= TimeSpan.Zero)
            return value;

        DateTime latestAvailable = utcClock() - delay;
        return value > latestAvailable ? latestAvailable : value;
    }

    private string BuildArchivePath(Symbol symbol, AlpacaDownloadResolution resolution)
    {
        // QuoteTick would fall through to "tick" here, but it returns earlier and never uses this
        // folder.
        string folder = resolution == AlpacaDownloadResolution.Daily
            ? "daily"
            : resolution == AlpacaDownloadResolution.Minute
                ? "minute"
                : "tick";
        // Quote ticks go to their own directory in both crypto and stock mode.
        if (resolution == AlpacaDownloadResolution.QuoteTick)
            return Path.Combine(
                AlpacaStoragePaths.ResolveQuoteTickDirectory(dataFolder),
                symbol.Ticker.ToLowerInvariant() + ".fx");

        // Stock bars are split by the market folder of the store feed, then by resolution. The
        // file is the lowercased ticker with an .fx extension.
        return configuration.UseCrypto
            ? AlpacaStoragePaths.ResolveCryptoDataPath(dataFolder, symbol.Ticker, folder)
            : Path.Combine(dataFolder, "stocks", AlpacaStockFeeds.MarketFolder(StoreFeed), folder, symbol.Ticker.ToLowerInvariant() + ".fx");
    }

    private MarketDataCoverageIdentity BuildCoverageIdentity(
        Symbol symbol,
        AlpacaDownloadResolution resolution)
    {
        string credentialProfileId = configuration.UseCrypto
            ? TradingVenueIds.AlpacaCrypto
            : TradingVenueIds.Alpaca;
        // The identity holds a SHA-256 hex digest of the API key instead of the key. A null key is
        // hashed as an empty string.
        string apiKeyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(configuration.ApiKey ?? string.Empty)));
        // The stock scope combines the base URL, the feed (always "v2" for quote ticks) and
        // whether exact historical symbols are used. The crypto scope is the base URL alone.
        string marketScope = configuration.UseCrypto
                ? $"crypto:{configuration.ResolveMarketDataBaseUrl().TrimEnd('/')}"
                : $"{configuration.ResolveMarketDataBaseUrl().TrimEnd('/')}:stocks:{(resolution == AlpacaDownloadResolution.QuoteTick ? "v2" : StoreFeed)}:" +
                  (configuration.ExactHistoricalSymbols ? "exact" : "raw");
        string quoteSource = resolution == AlpacaDownloadResolution.QuoteTick
            ? "alpaca:v2-quotes-ask-bid"
            : resolution == AlpacaDownloadResolution.Tick
                ? "alpaca:v2-bars-open-high-low-close"
                : "alpaca:v2-bars-open-high-low-close";
        // Only quote ticks without extended hours are tagged "regular-core"; every other case
        // records "all".
        string session = resolution == AlpacaDownloadResolution.QuoteTick && !configuration.EnableExtendedHours
                ? "regular-core"
                : "all";
        return new MarketDataCoverageIdentity(
            credentialProfileId,
            apiKeyHash,
            marketScope,
            symbol.Ticker,
            quoteSource,
            resolution.ToString(),
            session);
    }

    /// <summary>
    /// Wraps DownloadRangeAsync with a callback that downloads one sub-range through the overload
    /// that takes explicit from and to values.
    /// </summary>
    private Task<long> DownloadBarsAsync(
        Symbol symbol,
        string feed,
        AlpacaDownloadResolution resolution,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken,
        bool refreshClosedRangeCoverage = true)
        => DownloadRangeAsync(
            symbol,
            resolution,
            fromUtc,
            toUtc,
            cancellationToken,
            (from, to) => DownloadBarsAsync(symbol, feed, resolution, from, to, cancellationToken),
            refreshClosedRangeCoverage);

    /// <summary>
    /// Trades are stored under the Tick resolution. The last flag is passed in the same argument
    /// position as refreshClosedRangeCoverage in the bars wrapper.
    /// </summary>
    private Task<long> DownloadTradesAsync(
        Symbol symbol,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken,
        bool preemptive = true)
        => DownloadRangeAsync(
            symbol,
            AlpacaDownloadResolution.Tick,
            fromUtc,
            toUtc,
            cancellationToken,
            (from, to) => DownloadTradesAsync(symbol, from, to, cancellationToken),
            preemptive);

    /// <summary>
    /// Local times are converted; Unspecified times are relabelled as UTC without shifting.
    /// </summary>
    private static DateTime ToUtcInstant(DateTime value)
        => value.Kind == DateTimeKind.Local
            ? value.ToUniversalTime()
            : DateTime.SpecifyKind(value, DateTimeKind.Utc);

    private string DataVenueId => configuration.UseCrypto ? TradingVenueIds.AlpacaCrypto : TradingVenueIds.Alpaca;

    private static DateTime NormalizeToUtc(DateTime value)
        => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

    /// <summary>
    /// Rejects reversed ranges and ranges that start after "now", then caps the end. When
    /// truncationTicks is given, the cap is one tick before the start of the current period. For
    /// example, with one-minute truncation and a clock of 12:03:25, the limit is 12:02:59.9999999,
    /// which drops the unfinished minute.
    /// </summary>
    private (DateTime FromUtc, DateTime ToUtc) GetClampedRange(
        DateTime from,
        DateTime to,
        long? truncationTicks = null)
    {
        DateTime fromUtc = NormalizeToUtc(from);
        DateTime toUtc = NormalizeToUtc(to);
        DateTime latest = NormalizeToUtc(utcClock());
        if (toUtc < fromUtc)
            throw new ArgumentOutOfRangeException(nameof(to), "Date range must be an ordered UTC date range.");

        if (fromUtc > latest)
            throw new ArgumentOutOfRangeException(nameof(from), "Date range must not start in the future.");

        DateTime limit = truncationTicks is null
            ? latest
            : new DateTime(latest.Ticks - latest.Ticks % truncationTicks.Value, DateTimeKind.Utc).AddTicks(-1L);

        return (fromUtc, toUtc > limit ? limit : toUtc);
    }

    /// <summary>
    /// The regex requires seconds and an explicit Z or ±hh:mm offset, with an optional fraction.
    /// </summary>
    private static DateTime ParseTimestamp(JsonElement value, DateTime minUtc, DateTime maxUtc)
    {
        string raw = ReadRequiredProperty(value, "t", "bar");
        Match fractionalMatch = Regex.Match(raw, @"^(?<datetime>.+:\d{2}(?:\.(?<fraction>\d+))?)(?<zone>Z|[+-]\d{2}:\d{2})$", RegexOptions.CultureInvariant);
        Group fraction = fractionalMatch.Groups["fraction"];
        // DateTime holds at most 7 fractional digits, so a 9-digit fraction keeps its first 7
        // digits before parsing.
        if (fraction.Success && fraction.Length > 7)
            raw = raw.Remove(fraction.Index + 7, fraction.Length - 7);

        if (!fractionalMatch.Success ||
            !DateTimeOffset.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTimeOffset timestamp))
        {
            throw new InvalidDataException("Alpaca historical bar included an invalid timestamp.");
        }

        DateTime timestampUtc = timestamp.UtcDateTime;
        // Timestamps at or before the Unix epoch are rejected, as are any outside the inclusive
        // [minUtc, maxUtc] window.
        if (timestampUtc <= DateTime.UnixEpoch)
            throw new InvalidDataException("Alpaca returned an invalid historical bar timestamp.");

        if (timestampUtc < NormalizeToUtc(minUtc) || timestampUtc > NormalizeToUtc(maxUtc))
            throw new InvalidDataException("Alpaca returned an invalid historical bar timestamp.");

        return timestampUtc;
    }

    private static decimal ParseNonNegativeDecimal(JsonElement value, string key, string dataSet)
    {
        // Negative values throw. The encoded value is then discarded, so the parsed decimal is
        // returned unchanged.
        decimal price = GetDecimal(value, key, dataSet);
        if (price < 0m)
            throw new InvalidDataException($"Alpaca {dataSet} value {key} is negative.");

        _ = CryptoQuantityEncoding.Encode(price);
        return price;
    }
}
