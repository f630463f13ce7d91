/*
 * Serves bars and ticks for a symbol from per-timeframe binary files under a data folder, with an
 * optional market subfolder. Each read builds a file path with BinaryBarReader and checks it with
 * AmmbFileIntegrity before streaming records, converted from the timezone configured for the
 * symbol's market. Every tick entry point funnels into StreamTicks and differs only in the flags
 * it passes. The availability queries pick the same paths, and for crypto symbols or the
 * "massive-trades" folder they also consult the pinned trade selection or second-archive
 * provenance. All settings are fixed at construction and folded into CacheIdentity.
 */
using System.Runtime.CompilerServices;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Data.Loading;

/// <summary>
/// Loads market data from local binary (.ammb) files.
/// </summary>
public sealed partial class FileDataLoader : IDataLoader, ITickReplayDataLoader, IDataLoaderCacheIdentity, IDataLoaderTimestampRange
{
    private readonly string DataFolder;
    private readonly ILogger<FileDataLoader>? Logger;
    private readonly WelvoroConfiguration? Configuration;
    /// <summary>
    /// Null means no override. It is already trimmed, so the folder comparisons below can match on
    /// exact text.
    /// </summary>
    private readonly string? MarketFolder;
    private readonly SyntheticBidAskOptions SyntheticBidAsk;
    private readonly TickAggregationOptions TickAggregation;
    private readonly TickReplayTimestampFilter? TickTimestampFilter;
    /// <summary>
    /// When set, this answers tick availability for symbols that MatchesMarketFolder accepts,
    /// instead of the tick file.
    /// </summary>
    private readonly CompactTradeArchive.PinnedSelection? PinnedTrades;

    /// <summary>
    /// Covers every setting that changes output, so loaders with different settings never share a
    /// key. Data sources are sorted case-insensitively by key so dictionary order cannot change the
    /// string. A missing configuration yields "utc", matching the fallback in ResolveTimeZone.
    /// </summary>
    public string CacheIdentity =>
        $"folder={Path.GetFullPath(DataFolder)}|market={MarketFolder ?? "default"}|spread={SyntheticBidAsk.CacheIdentity}|ticks={TickAggregation.CacheIdentity}|timestamps={TickTimestampFilter?.CacheIdentity ?? "none"}" +
        $"|timezones={(Configuration == null ? "utc" : string.Join(',', Configuration.DataSources.OrderBy(source => source.Key, StringComparer.OrdinalIgnoreCase).Select(source => $"{source.Key}={source.Value.Timezone}")))}|pinned={PinnedTrades?.CacheIdentity ?? "none"}";

    /// <summary>
    /// Has no configuration or timestamp filter. It chains into the overload that passes a null
    /// configuration, so every read resolves times as UTC.
    /// </summary>
    public FileDataLoader(string dataFolder, ILogger<FileDataLoader>? logger, string? marketFolderOverride,
        SyntheticBidAskOptions? syntheticBidAskOptions, TickAggregationOptions? tickAggregationOptions)
        : this(dataFolder, logger, marketFolderOverride, syntheticBidAskOptions, tickAggregationOptions, null)
    {
    }

    /// <summary>
    /// Keeps the configuration for per-market timezones and adds no timestamp filter or pinned
    /// selection.
    /// </summary>
    public FileDataLoader(string dataFolder, WelvoroConfiguration config, ILogger<FileDataLoader>? logger,
        string? marketFolderOverride, SyntheticBidAskOptions? syntheticBidAskOptions,
        TickAggregationOptions? tickAggregationOptions)
        : this(dataFolder, config, logger, marketFolderOverride, syntheticBidAskOptions, tickAggregationOptions, null)
    {
    }

    /// <summary>
    /// Same as the first overload, but every argument except the folder is optional and a timestamp
    /// filter can be supplied.
    /// </summary>
    public FileDataLoader(
        string dataFolder,
        ILogger<FileDataLoader>? logger = null,
        string? marketFolderOverride = null,
        SyntheticBidAskOptions? syntheticBidAskOptions = null,
        TickAggregationOptions? tickAggregationOptions = null,
        TickReplayTimestampFilter? tickTimestampFilter = null)
        : this(dataFolder, null, logger, marketFolderOverride, syntheticBidAskOptions, tickAggregationOptions, tickTimestampFilter)
    {
    }

    /// <summary>
    /// Forwards with a null pinned selection, so tick availability always comes from the tick file.
    /// </summary>
    public FileDataLoader(
        string dataFolder,
        WelvoroConfiguration config,
        ILogger<FileDataLoader>? logger = null,
        string? marketFolderOverride = null,
        SyntheticBidAskOptions? syntheticBidAskOptions = null,
        TickAggregationOptions? tickAggregationOptions = null,
        TickReplayTimestampFilter? tickTimestampFilter = null)
        : this(
            dataFolder,
            config,
            logger,
            marketFolderOverride,
            syntheticBidAskOptions,
            tickAggregationOptions,
            tickTimestampFilter,
            null)
    {
    }

    /// <summary>
    /// The only constructor that assigns fields; all other overloads end here.
    /// </summary>
    public FileDataLoader(
        string dataFolder,
        WelvoroConfiguration config,
        ILogger<FileDataLoader>? logger,
        string? marketFolderOverride,
        SyntheticBidAskOptions? syntheticBidAskOptions,
        TickAggregationOptions? tickAggregationOptions,
        TickReplayTimestampFilter? tickTimestampFilter,
        CompactTradeArchive.PinnedSelection? pinnedMassiveTrades)
    {
        DataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
        Logger = logger;
        Configuration = config;
        // Whitespace-only text counts as no override, so "  " behaves like null. " massive-trades
        // " is stored as "massive-trades".
        MarketFolder = string.IsNullOrWhiteSpace(marketFolderOverride) ? null : marketFolderOverride.Trim();
        // Disabled defaults replace nulls, so the quote and aggregation code never needs a null
        // check.
        SyntheticBidAsk = syntheticBidAskOptions ?? SyntheticBidAskOptions.Disabled;
        TickAggregation = tickAggregationOptions ?? TickAggregationOptions.Disabled;
        TickTimestampFilter = tickTimestampFilter;
        PinnedTrades = pinnedMassiveTrades;
    }

    /// <summary>
    /// Looks up the configured timezone for the market's enum name. Without configuration every
    /// source is read as UTC.
    /// </summary>
    private TimeZoneInfo ResolveTimeZone(Symbol symbol)
    {
        if (Configuration == null) return TimeZoneInfo.Utc;
        var market = symbol.Market;
        return Configuration.GetTimezoneForSource(market.ToString());
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<Bar> LoadDailyBarsAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var localSymbol = symbol;
        var binaryPath = BinaryBarReader.GetDailyBinaryPath(DataFolder, localSymbol, MarketFolder);

        // When the integrity check returns false, the stream ends with no bars.
        if (!AmmbFileIntegrity.RequireUsableForRead(binaryPath, Logger))
            yield break; // No data available for this symbol

        // The date bounds and source timezone are passed to the reader unchanged.
        await foreach (var bar in BinaryBarReader.ReadDailyBarsAsync(
            symbol,
            binaryPath,
            startDate,
            endDate,
            ResolveTimeZone(symbol),
            Logger,
            cancellationToken))
        {
            yield return bar;
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<Bar> LoadMinuteBarsAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var localSymbol = symbol;
        var binaryPath = BinaryBarReader.GetBinaryPath(DataFolder, localSymbol, MarketFolder);

        // Check if binary file exists
        if (AmmbFileIntegrity.RequireUsableForRead(binaryPath, Logger))
        {
            // Read from binary
            await foreach (var bar in BinaryBarReader.ReadBarsAsync(
                symbol,
                binaryPath,
                startDate,
                endDate,
                ResolveTimeZone(symbol),
                Logger,
                cancellationToken))
            {
                yield return bar;
            }
        }
    }

    /// <inheritdoc />
    public IAsyncEnumerable<Bar> LoadSourceBarsAsync(
        Symbol symbol,
        Timeframe sourceTimeframe,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
    {
        // Coarse timeframes have their own file per timeframe and are streamed here. Other
        // timeframes go to SourceBarResolution.LoadStandard, which receives this loader itself.
        if (SourceBarResolution.IsCoarse(sourceTimeframe))
        {
            return StreamSourceBars(symbol, sourceTimeframe, startDate, endDate, cancellationToken);
        }

        return SourceBarResolution.LoadStandard(
            this,
            symbol,
            sourceTimeframe,
            startDate,
            endDate,
            cancellationToken);
    }

    /// <summary>
    /// A separate iterator, so path building and the integrity check run only when the caller
    /// starts enumerating.
    /// </summary>
    private async IAsyncEnumerable<Bar> StreamSourceBars(
        Symbol symbol,
        Timeframe sourceTimeframe,
        DateTime startDate,
        DateTime endDate,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var localSymbol = symbol;
        var binaryPath = BinaryBarReader.GetSourceBarBinaryPath(
            DataFolder,
            localSymbol,
            sourceTimeframe,
            MarketFolder);

        if (!AmmbFileIntegrity.RequireUsableForRead(binaryPath, Logger))
        {
            yield break;
        }

        await foreach (var bar in BinaryBarReader.ReadSourceBarsAsync(
            symbol, binaryPath, sourceTimeframe, startDate, endDate, ResolveTimeZone(symbol), Logger, cancellationToken))
        {
            yield return bar;
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<Bar> LoadSecondBarsAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var localSymbol = symbol;
        var binaryPath = BinaryBarReader.GetSecondBinaryPath(DataFolder, localSymbol, MarketFolder);

        // Unlike the minute and daily reads, this check runs on the provider symbol and adds the
        // provenance check for crypto and massive-trades data.
        if (!IsFileUsable(localSymbol.ToProviderSymbol(), binaryPath, cancellationToken))
            yield break;

        await foreach (var bar in BinaryBarReader.ReadSecondBarsAsync(symbol, binaryPath, startDate, endDate, ResolveTimeZone(symbol), Logger, cancellationToken))
            yield return bar;
    }

    // ----------------------------------------------------------
    // TICK DATA (ITickReplayDataLoader)
    // ----------------------------------------------------------

    public IAsyncEnumerable<Tick> LoadTicksAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
    {
        // Flag order is exact range, then bar consolidation. This plain variant passes false for
        // both.
        return StreamTicks(symbol, startDate, endDate, false, false, cancellationToken);
    }

    public IAsyncEnumerable<Tick> LoadTicksForReplayAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
    {
        // Same flags as LoadTicksAsync, but asks StreamTicks to keep trade evidence on ticks that
        // receive synthetic quotes.
        return StreamTicks(symbol, startDate, endDate, false, false, cancellationToken, preserveTradeEvidence: true);
    }

    public IAsyncEnumerable<Tick> LoadTicksForBarConsolidationAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
    {
        // Sets the bar-consolidation flag with the non-exact date range.
        return StreamTicks(symbol, startDate, endDate, false, true, cancellationToken);
    }

    public IAsyncEnumerable<Tick> LoadTicksExactAsync(
        Symbol symbol,
        DateTime startUtc,
        DateTime endExclusiveUtc,
        CancellationToken cancellationToken = default)
    {
        // Sets the exact flag, so the bounds are taken as UTC with an exclusive end, as the
        // parameter names state.
        return StreamTicks(symbol, startUtc, endExclusiveUtc, true, false, cancellationToken);
    }

    public IAsyncEnumerable<Tick> LoadTicksExactForBarConsolidationAsync(
        Symbol symbol,
        DateTime startUtc,
        DateTime endExclusiveUtc,
        CancellationToken cancellationToken = default)
    {
        // Sets both the exact and the bar-consolidation flags.
        return StreamTicks(symbol, startUtc, endExclusiveUtc, true, true, cancellationToken);
    }

    /// <summary>
    /// True for any crypto symbol whatever the folder, and for every symbol when the override is
    /// "massive-trades" in any letter case.
    /// </summary>
    private bool MatchesMarketFolder(Symbol symbol)
    {
        return symbol.Market == Market.Crypto ||
               string.Equals(MarketFolder, "massive-trades", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Integrity is checked first. The &amp;&amp; short-circuits, so provenance is never examined
    /// for an unusable file. Symbols outside the matching market or folder skip the provenance
    /// check.
    /// </summary>
    private bool IsFileUsable(
        Symbol symbol, string path, CancellationToken cancellationToken = default)
    {
        return AmmbFileIntegrity.RequireUsableForRead(path, Logger) &&
               (!MatchesMarketFolder(symbol) ||
                MassiveSecondArchiveProvenance.IsTrusted(path, symbol, cancellationToken));
    }

    /// <summary>
    /// Only matching symbols are looked up in the compact trade archive, by ticker, across the
    /// given range.
    /// </summary>
    private bool HasPartitionsFor(Symbol symbol, DateTime startUtc, DateTime endUtc)
    {
        return MatchesMarketFolder(symbol) &&
               CompactTradeArchive.HasPartitions(CompactTradeArchive.Root(DataFolder), symbol.Ticker, startUtc, endUtc);
    }

    private async IAsyncEnumerable<Tick> StreamTicksFromFile(
        Symbol symbol,
        string filePath,
        DateTime startDate,
        DateTime endDate,
        TimeZoneInfo sourceTimeZone,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // The configured timestamp filter is applied only to this binary-file read.
        await foreach (
            var tick in BinaryBarReader.ReadTicksExactAsync(
                symbol,
                filePath,
                startDate,
                endDate,
                sourceTimeZone,
                Logger,
                ct).WithCancellation(ct))
        {
            // A tick without a SIP timestamp passes even when a filter is set. Only ticks carrying
            // a timestamp the filter excludes are dropped.
            if (TickTimestampFilter != null && tick.SipTimestampNanoseconds is long ns && !TickTimestampFilter.Includes(symbol, ns))
                continue;
            yield return tick;
        }
    }

    /// <summary>
    /// A tick that already has both sides is returned as is. A tick with only one side gets both
    /// sides replaced. When no spread resolves for the symbol, the tick is returned unchanged.
    /// </summary>
    private WELVORO.Core.Models.Tick WithSyntheticQuote(WELVORO.Core.Models.Tick t, bool preserveTradeEvidence)
    {
        if (t.BidPrice.HasValue && t.AskPrice.HasValue)
        {
            return t;
        }

        if (!SyntheticBidAsk.TryResolveSpread(t.Symbol, out decimal spread))
        {
            return t;
        }

        // Centres the quote on the trade price. Price 100 with spread 0.10 gives bid 99.95 and ask
        // 100.05. Price 0.02 with the same spread gives bid max(0, -0.03) = 0 and ask 0.07.
        decimal halfSpread = spread / 2m;
        var bid = Math.Max(0m, t.Price - halfSpread);
        var ask = t.Price + halfSpread;

        // Safety clamp: never cross
        if (ask < bid) ask = bid;

        // A plain Quote is built only when trade evidence is not needed and the tick has no extra
        // intraday updates. Otherwise FromRecordedQuote keeps the high/low, open/close and volume
        // flags. Both paths use the trade size for all three size arguments.
        return !preserveTradeEvidence && !t.HasAdditionalIntradayPriceUpdates
            ? WELVORO.Core.Models.Tick.Quote(t.Symbol, t.Timestamp, bid, ask, t.Size, t.Size, t.Size, t.AggregateEndTimestamp, t.SourceTickCount, t.SizeScale)
            : WELVORO.Core.Models.Tick.FromRecordedQuote(
                    t.Symbol,
                    t.Timestamp,
                    bid,
                    ask,
                    t.Size,
                    t.Size,
                    t.Size,
                    t.AggregateEndTimestamp,
                    t.SourceTickCount,
                    t.SizeScale,
                    t.UpdatesHighLow,
                    t.UpdatesOpenClose,
                    t.UpdatesVolume).WithAdditionalIntradayPriceUpdates(
                        t.AdditionalIntradayHighLow,
                        t.AdditionalIntradayOpenClose);
    }

    /// <summary>
    /// Checks run in this order: coarse, daily, tick, second, then minute. The date is used only by
    /// the pinned-partition check.
    /// </summary>
    public bool HasData(Symbol symbol, Timeframe timeframe, DateTime date)
    {
        var localSymbol = symbol.ToProviderSymbol();

        if (SourceBarResolution.IsCoarse(timeframe))
        {
            return AmmbFileIntegrity.RequireUsableForRead(
                BinaryBarReader.GetSourceBarBinaryPath(DataFolder, localSymbol, timeframe, MarketFolder), Logger);
        }

        if (timeframe == Timeframe.Daily)
            return AmmbFileIntegrity.RequireUsableForRead(
                BinaryBarReader.GetDailyBinaryPath(DataFolder, localSymbol, MarketFolder), Logger);

        if (timeframe.IsTick)
        {
            var pinned = PinnedTrades;
            if (pinned != null && MatchesMarketFolder(localSymbol))
            {
                // A pinned native path counts as data for any date. Otherwise the pinned selection
                // must hold a partition on that date.
                return pinned.NativePath != null || pinned.HasPartitionOn(date);
            }

            return AmmbFileIntegrity.RequireUsableForRead(
                BinaryBarReader.GetTickBinaryPath(DataFolder, localSymbol, MarketFolder), Logger);
        }

        if (timeframe.IsSecond)
        {
            var secondPath = BinaryBarReader.GetSecondBinaryPath(DataFolder, localSymbol, MarketFolder);
            return IsFileUsable(localSymbol, secondPath);
        }

        return AmmbFileIntegrity.RequireUsableForRead(
            BinaryBarReader.GetBinaryPath(DataFolder, localSymbol, MarketFolder), Logger);
    }

    /// <inheritdoc />
    public (DateTime? Start, DateTime? End) GetAvailableDateRange(Symbol symbol, Timeframe timeframe)
    {
        var localSymbol = symbol.ToProviderSymbol();
        string path;
        if (SourceBarResolution.IsCoarse(timeframe))
        {
            path = BinaryBarReader.GetSourceBarBinaryPath(DataFolder, localSymbol, timeframe, MarketFolder);
            if (!AmmbFileIntegrity.RequireUsableForRead(path, Logger))
                return (null, null);

            var coarseRange = BinaryBarReader.GetDateRange(path);
            return coarseRange.HasValue
                ? (coarseRange.Value.Item1, coarseRange.Value.Item2)
                : (null, null);
        }

        if (timeframe == Timeframe.Daily)
            path = BinaryBarReader.GetDailyBinaryPath(DataFolder, localSymbol, MarketFolder);
        else if (timeframe.IsTick)
        {
            var pinned = PinnedTrades;
            if (pinned != null && MatchesMarketFolder(localSymbol))
                return pinned.AvailableDateRange;

            path = BinaryBarReader.GetTickBinaryPath(DataFolder, localSymbol, MarketFolder);
        }
        else if (timeframe.IsSecond)
        {
            path = BinaryBarReader.GetSecondBinaryPath(DataFolder, localSymbol, MarketFolder);
            if (!IsFileUsable(localSymbol, path))
                return (null, null);
        }
        else
            path = BinaryBarReader.GetBinaryPath(DataFolder, localSymbol, MarketFolder);

        // A file with no readable range gives (null, null) rather than an exception.
        var dateRange = BinaryBarReader.GetDateRange(path);
        return dateRange.HasValue
            ? (dateRange.Value.Item1, dateRange.Value.Item2)
            : (null, null);
    }

    /// <summary>
    /// Any timeframe that is not daily, tick or second uses the source-bar path. This includes
    /// minute, which HasData resolves with GetBinaryPath.
    /// </summary>
    public bool TryGetRecordedTimestampRange(
        Symbol symbol,
        Timeframe timeframe,
        out (DateTime? FirstTimestamp, DateTime? LastTimestamp) range)
    {
        var localSymbol = symbol.ToProviderSymbol();
        string path = timeframe == Timeframe.Daily
            ? BinaryBarReader.GetDailyBinaryPath(DataFolder, localSymbol, MarketFolder)
            : timeframe.IsTick
                ? BinaryBarReader.GetTickBinaryPath(DataFolder, localSymbol, MarketFolder)
                : timeframe.IsSecond
                    ? BinaryBarReader.GetSecondBinaryPath(DataFolder, localSymbol, MarketFolder)
                    : BinaryBarReader.GetSourceBarBinaryPath(DataFolder, localSymbol, timeframe, MarketFolder);
        // Fails on an unusable file, or on a second-level file for a matching symbol whose
        // provenance is not trusted. Both cases report false with a default range.
        if (!AmmbFileIntegrity.RequireUsableForRead(path, Logger) ||
            (timeframe.IsSecond && MatchesMarketFolder(localSymbol) &&
             !MassiveSecondArchiveProvenance.IsTrusted(path, localSymbol)))
        {
            range = default;
            return false;
        }

        // A usable file whose reader returns no range still reports true, with both timestamps
        // null.
        var timestampRange = BinaryBarReader.GetTimestampRange(path);
        range = timestampRange is null
            ? (default, default)
            : (timestampRange.Value.Item1, timestampRange.Value.Item2);
        return true;
    }
}
