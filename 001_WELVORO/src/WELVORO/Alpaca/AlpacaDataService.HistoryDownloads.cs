/*
 * Sets up an Alpaca downloader that owns two HTTP clients, one for the trading base URL and one
 * for the market-data base URL, both built with the configured key and secret. Each client is
 * paired with a request rate limiter taken from a shared cache. Public entry points check or parse
 * their inputs and delegate to other members of the class, and the internal history getters first
 * normalize the symbol for the data venue. Static helpers compute uncovered time gaps, wrap a
 * value in quotes and derive a positive hash. Dispose releases only the two HTTP clients, and only
 * once.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;
using Orders;
using Bar = Orders.Bar;

namespace WELVORO.Alpaca;

/// <summary>
/// Downloads historical market data from Alpaca.
/// </summary>
public sealed partial class AlpacaDataService : IDisposable
{
    /// <summary>
    /// Raised whenever a download updates its completion percentage.
    /// </summary>
    public event EventHandler<AlpacaDownloadProgressEvent>? ProgressChanged
    {
        // Subscriptions are combined into the downloadProgressHandler delegate field, so every
        // handler added here receives each progress event raised through that field.
        add => downloadProgressHandler += value;
        remove => downloadProgressHandler -= value;
    }

    /// <summary>
    /// Initializes a new Alpaca downloader.
    /// </summary>
    /// <param name="configuration">Alpaca API configuration.</param>
    /// <param name="dataFolder">Destination dataset folder.</param>
    /// <param name="loggerFactory">Optional logger factory.</param>
    /// <param name="httpMessageHandler">Optional HTTP handler override, primarily for tests.</param>
    public AlpacaDataService(
        AlpacaApiConfiguration configuration,
        string dataFolder,
        ILoggerFactory? loggerFactory = null,
        HttpMessageHandler? httpMessageHandler = null)
        : this(configuration, dataFolder, loggerFactory, httpMessageHandler, () => DateTime.UtcNow)
    {
    }

    /// <summary>
    /// The clock is injectable so tests can fix "now". The public constructor passes
    /// DateTime.UtcNow.
    /// </summary>
    internal AlpacaDataService(
        AlpacaApiConfiguration configuration,
        string dataFolder,
        ILoggerFactory? loggerFactory,
        HttpMessageHandler? httpMessageHandler,
        Func<DateTime> utcNowProvider)
    {
        utcClock = utcNowProvider ?? throw new ArgumentNullException(nameof(utcNowProvider));
        this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        this.dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
        // A null API key is hashed as an empty string, so it never throws. The limiter cache keys
        // then carry this hex digest rather than the key itself.
        var apiKeySalt = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(this.configuration.ApiKey ?? string.Empty)));
        logger = loggerFactory?.CreateLogger<AlpacaDataService>();
        // Lazy defers creating the quote archive until its Value is first read, so constructing
        // the service makes no archive client.
        quoteArchive = new Lazy<AlpacaQuoteArchive>(new ClientFactory { SymbolKey = dataFolder, LoggerFactory = loggerFactory, Configuration = this.configuration, Service = this }.CreateClient);
        historyStore = new HistoryLoader(dataFolder);
        apiHttp = CreateHttpClient(
            NormalizeBaseUrl(this.configuration.ResolveTradingBaseUrl()),
            this.configuration.ApiKey,
            this.configuration.ApiSecret,
            httpMessageHandler);
        // Both clients must exist before the limiter keys below, because those keys read each
        // client's BaseAddress.
        marketDataHttp = CreateHttpClient(
            NormalizeBaseUrl(this.configuration.ResolveMarketDataBaseUrl()),
            this.configuration.ApiKey,
            this.configuration.ApiSecret,
            httpMessageHandler);
        // Rate limiters are cached per key hash, role and URL authority. Clients that differ only in base
        // path share one limiter, while trading and data limiters stay apart.
        tradingRateLimiter = ClientCache.GetOrAdd(
            $"{apiKeySalt}|trading|{apiHttp.BaseAddress!.GetLeftPart(UriPartial.Authority)}",
            static _ => new RequestRateLimiter());
        dataRateLimiter = ClientCache.GetOrAdd(
            $"{apiKeySalt}|data|{marketDataHttp.BaseAddress!.GetLeftPart(UriPartial.Authority)}",
            static _ => new RequestRateLimiter());
    }

    /// <summary>
    /// Downloads history for one symbol over the provided timestamp range.
    /// </summary>
    public async Task<long> DownloadHistoryAsync(
        string symbolText,
        Timeframe resolution,
        DateTime fromDateUtc,
        DateTime toDateUtc,
        CancellationToken cancellationToken = default)
    {
        // The null check runs before Symbol.Parse so a null symbol fails as ArgumentNullException.
        if (symbolText == null)
            throw new ArgumentNullException(nameof(symbolText));

        var symbol = Symbol.Parse(symbolText);
        var resolutionName = resolution.ToString();
        // The timeframe is passed both as its ToString name and as the value itself. The long
        // result comes straight from the overload.
        return await DownloadHistoryAsync(symbol, resolutionName, resolution, fromDateUtc, toDateUtc, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads the Alpaca security master for the requested symbols.
    /// </summary>
    public async Task<AlpacaSecurityMasterResult> DownloadSecurityMasterAsync(
        IReadOnlyCollection<string>? requestedSymbols = null,
        CancellationToken cancellationToken = default)
    {
        var result = await RefreshSecurityMasterAsync(requestedSymbols, cancellationToken).ConfigureAwait(false);

        logger?.LogInformation(
            "Downloaded Alpaca security master for {InstrumentCount} instruments to {Path}",
            result.SymbolCount,
            result.SymbolsPath);
        // Both log calls use the null-conditional operator, so nothing is logged when no logger
        // factory was supplied.
        logger?.LogInformation("Wrote the Alpaca trading schedule to {Path}", result.SchedulePath);

        return result;
    }

    internal Task<IReadOnlyList<Bar>> GetTradeHistoryAsync(string counterSymbol, DateTime fromDateUtc, DateTime toDateUtc, CancellationToken cancellationToken = default)
    {
        // The raw symbol is passed both as the input and as the last argument to
        // NormalizeLookupSymbol. This getter and the next differ only in the resource string
        // handed to GetHistoricalBarsAsync.
        return GetHistoricalBarsAsync(TradingVenueSymbolResolver.NormalizeLookupSymbol(counterSymbol, DataVenueId, counterSymbol), Resources.Messages.FB(), fromDateUtc, toDateUtc, cancellationToken);
    }

    internal Task<IReadOnlyList<Bar>> GetQuoteHistoryAsync(string counterSymbol, DateTime fromDateUtc, DateTime toDateUtc, CancellationToken cancellationToken = default)
    {
        return GetHistoricalBarsAsync(TradingVenueSymbolResolver.NormalizeLookupSymbol(counterSymbol, DataVenueId, counterSymbol), Resources.Messages.Fb(), fromDateUtc, toDateUtc, cancellationToken);
    }

    internal Task<IReadOnlyList<Trade2>> GetCorporateActionsAsync(string counterSymbol, DateTime fromDateUtc, DateTime toDateUtc, CancellationToken cancellationToken = default)
    {
        return GetTradesAsync(TradingVenueSymbolResolver.NormalizeLookupSymbol(counterSymbol, DataVenueId, counterSymbol), fromDateUtc, toDateUtc, cancellationToken);
    }

    /// <summary>
    /// Releases the internal HTTP clients owned by the downloader.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;

        // The flag is set before disposing, so a repeated Dispose call returns early. The rate
        // limiters come from the cache and are not released here.
        disposed = true;
        apiHttp.Dispose();
        marketDataHttp.Dispose();
    }

    /// <summary>
    /// Returns the parts of [fromDateUtc, toDateUtc] that no input range covers, with inclusive
    /// tick-precise ends. For example, with from 0 and to 100, inputs [10,20] and [30,40] yield
    /// [0,10−1tick], [20+1tick,30−1tick] and [40+1tick,100]. An empty input yields the whole span.
    /// </summary>
    private static IReadOnlyList<CryptoHistoryRange> FindMissingRanges(
        DateTime fromDateUtc,
        DateTime toDateUtc,
        IReadOnlyList<CryptoHistoryRange> normalizedMissingRanges)
    {
        var ranges = new List<CryptoHistoryRange>();
        var cursorUtc = fromDateUtc;

        foreach (var missingRange in normalizedMissingRanges.OrderBy(static missingRange => missingRange.FromUtc))
        {
            // Ranges that end before the cursor are skipped. A range that overlaps the cursor adds
            // no gap and only moves the cursor forward.
            if (missingRange.ToUtc < cursorUtc)
                continue;
            if (missingRange.FromUtc > toDateUtc)
                break;

            if (missingRange.FromUtc > cursorUtc)
                ranges.Add(new CryptoHistoryRange(cursorUtc, missingRange.FromUtc.AddTicks(-1)));

            // Returning here drops the trailing gap. Because of this, the AddTicks(1) below only
            // runs when ToUtc is below toDateUtc, so it cannot pass DateTime.MaxValue.
            if (missingRange.ToUtc >= toDateUtc)
                return ranges;

            cursorUtc = missingRange.ToUtc.AddTicks(1);
        }

        ranges.Add(new CryptoHistoryRange(cursorUtc, toDateUtc));

        return ranges;
    }

    private static string EscapeQuotedValue(string value)
    {
        // Each ordinal occurrence of the wrapping string inside value is replaced before the value
        // is wrapped on both sides.
        return Resources.Messages.ex() + value.Replace(Resources.Messages.ex(), Resources.Messages.eY(), StringComparison.Ordinal) + Resources.Messages.ex();
    }

    private static int ComputeStableHash(string value)
    {
        // The first four bytes of the SHA-256 digest are read little-endian. Masking with
        // int.MaxValue clears the sign bit, so the result stays in 0..int.MaxValue and is the same
        // in every process, unlike string.GetHashCode.
        var hash = BinaryPrimitives.ReadInt32LittleEndian(SHA256.HashData(Encoding.UTF8.GetBytes(Resources.Messages.ey() + value))) & int.MaxValue;
        if (hash != 0)
            return hash;

        // A zero hash maps to 1, so the method only ever returns values in 1..int.MaxValue.
        return 1;
    }
}
