/*
 * Measures how much local market data exists for a symbol on a feed and timeframe. It lists the
 * closed trading days, and the partly covered days, that still lack data. QueryCoverage is the
 * main path. It picks a resolution and a date time zone, then reads visited days, the last bar and
 * a record count from the data file. It loads coverage receipts through ReadCoverageSource and
 * walks each day of the request window. ResolveTradingCalendar is consulted only for days that are
 * closed and were not visited. That calendar is chosen in order: a stored weekly schedule, all
 * days for crypto, a trading calendar service for equities, or plain weekdays. The name of the
 * chosen calendar is reported through calendarEvidence. Archive directories are summarised
 * separately on UTC days by QueryOne and MissingArchiveDays.
 */
using System.Collections.Concurrent;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.IO;
using WELVORO.Core.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;
using WELVORO.Api.Models;
using WELVORO.CTrader.Services;
using WELVORO.Data.Loading;
using WELVORO.Alpaca;
using WELVORO.Massive;
using WELVORO.InteractiveBrokers;
using App.Conversion;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Validation;
using WalkForwardAudit;
using ListWrappers = App.Collections;

namespace WELVORO.Api.Services;

public sealed partial class DataCoverageService
{
    /// <summary>
    /// Limits, error codes and calendar identifiers exposed to callers as constants so they can be
    /// matched by value.
    /// </summary>
    public const int MaxSymbols = 200;
    /// <summary>
    /// QueryOne copies at most this many missing dates into its result and sets the truncated flag
    /// when the full list is longer.
    /// </summary>
    public const int MissingDateListLimit = 50;
    public const string ErrorFeedRequired = "data_coverage_feed_required";
    public const string ErrorInvalidFeed = "data_coverage_invalid_feed";
    public const string ErrorInvalidAccount = "data_coverage_invalid_account";
    public const string ErrorSymbolsRequired = "data_coverage_symbols_required";
    public const string ErrorTooManySymbols = "data_coverage_too_many_symbols";
    public const string ErrorInvalidResolution = "data_coverage_invalid_resolution";
    public const string CalendarCTraderSchedule = "ctrader-schedule";
    public const string CalendarXnys = "xnys";
    public const string CalendarWeekdays = "weekdays";
    public const string CalendarCrypto24X7 = "crypto-24x7-utc";
    private const int AmmbRowBytes = 1024;
    private static readonly TimeSpan ArchiveJoinTooth = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Archive coverage is reckoned on UTC calendar days, so every archive day boundary falls at
    /// midnight UTC.
    /// </summary>
    private static readonly TimeZoneInfo ArchiveCalendarZone = TimeZoneInfo.Utc;

    /// <summary>
    /// Root directory under which every data path in this class is resolved; the constructor
    /// rejects a blank value.
    /// </summary>
    private readonly string _dataRoot;
    /// <summary>
    /// Optional dependencies whose absence narrows behaviour rather than failing. A null
    /// configuration limits ReadCoverageSource to the local-path and fd() feeds. A null schedule
    /// store or calendar service makes ResolveTradingCalendar fall through to its later choices.
    /// </summary>
    private readonly WelvoroConfiguration? _configuration;
    private readonly IBrokerCredentialService? _credentials;
    private readonly CTraderScheduleStore? _scheduleStore;
    private readonly TradingCalendarService? _actionCalendarService;
    private readonly ILogger? _logger;
    private int _gate;

    /// <summary>
    /// Only the data root is required; every other dependency defaults to null.
    /// </summary>
    public DataCoverageService(
        string dataRoot,
        WelvoroConfiguration? configuration = null,
        IBrokerCredentialService? credentials = null,
        CTraderScheduleStore? scheduleStore = null,
        TradingCalendarService? actionCalendarService = null,
        ILogger<DataCoverageService>? logger = null)
    {
        // Throws for a null, empty or whitespace root, so every later Path.Combine has a base
        // directory.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        _dataRoot = dataRoot;
        _configuration = configuration;
        _credentials = credentials;
        _scheduleStore = scheduleStore;
        _actionCalendarService = actionCalendarService;
        _logger = logger;
    }

    /// <summary>
    /// Narrows each session to the request window and to the parts no receipt covers. Each
    /// uncovered range becomes its own single-session item and keeps the source item's Partial
    /// flag. A session with several uncovered stretches therefore yields several items.
    /// </summary>
    private static List<DataItem> ClipToUncovered(
        IReadOnlyList<DataItem> items,
        CoverageRequest request,
        IReadOnlyList<MarketDataCoverageReceipt> receipts)
    {
        List<DataItem> clipped = [];
        foreach (DataItem item in items)
        {
            foreach (DailySession session in item.Sessions)
            {
                // The start is the later of the session start and the request start.
                DateTime from = session.StartUtc > request.FromUtc ? session.StartUtc : request.FromUtc;
                // Session ends are exclusive, so one tick is subtracted to get the last included
                // instant before comparing with the inclusive request end. For a session ending at
                // 16:00 and a request ending at 20:00, the clipped end is 15:59:59.9999999.
                DateTime to = session.EndUtc.AddTicks(-1) < request.ToUtc ? session.EndUtc.AddTicks(-1) : request.ToUtc;
                // A session that lies wholly outside the request window produces nothing.
                if (to < from)
                    continue;

                foreach (MarketDataCoverageRange range in MarketDataCoverage.GetUncoveredRanges(from, to, receipts))
                {
                    // The range end is inclusive, so one tick is added back to give the new
                    // session the exclusive end that sessions use.
                    clipped.Add(new DataItem(
                        new ListWrappers.SingleItemList<DailySession>(
                            new DailySession(session.Date, range.FromUtc, range.ToUtc.AddTicks(1))),
                        item.Partial));
                }
            }
        }

        return clipped;
    }

    /// <summary>
    /// Lists UTC days inside uncovered receipt ranges that the archive calendar treats as trading
    /// days. Each day is clipped to its range and returned as a single-session item that is not
    /// partial. For example, a range from 10:00 on one day to 05:00 two days later gives three
    /// items. The first runs from 10:00 to midnight, the second covers the whole middle day, and
    /// the last runs from midnight to 05:00 plus one tick.
    /// </summary>
    private List<DataItem> MissingArchiveDays(
        Symbol symbol,
        CoverageRequest request,
        IEnumerable<MarketDataCoverageReceipt> receipts,
        CancellationToken cancellationToken,
        out string calendarEvidence)
    {
        // A tick query with no account on the Ff() feed, using the same Gm() resolution that
        // QueryCoverage picks for tick timeframes. This lets the calendar choice match the
        // QueryCoverage path.
        DataCoverageQuery query = new(
            Resources.ProviderCatalog.Ff(),
            null,
            new ListWrappers.SingleItemList<string>(symbol.Ticker),
            Resources.ProviderCatalog.Gm(),
            Timeframe.Tick);
        // The calendar covers the request's UTC dates, and its evidence string is passed straight
        // back to the caller.
        Func<DateOnly, bool> isTradingDay = ResolveTradingCalendar(
            query,
            symbol,
            ArchiveCalendarZone,
            ToDate(request.FromUtc),
            ToDate(request.ToUtc),
            out calendarEvidence);
        List<DataItem> missing = [];

        foreach (MarketDataCoverageRange range in MarketDataCoverage.GetUncoveredRanges(request.FromUtc, request.ToUtc, receipts))
        {
            DateOnly firstDay = ToDate(range.FromUtc);
            DateOnly lastDay = ToDate(range.ToUtc);
            // The range end is inclusive, which is why it gains a tick when it ends a session.
            DateTime rangeEnd = range.ToUtc;
            for (DateOnly day = firstDay; day <= lastDay; day = day.AddDays(1))
            {
                // Cancellation is checked once per day, so long ranges can be abandoned between
                // days.
                cancellationToken.ThrowIfCancellationRequested();
                if (!isTradingDay(day))
                    continue;

                (DateTime dayStart, DateTime dayEnd) = DayBoundsUtc(day, ArchiveCalendarZone);
                // The first day of a range starts at the range start rather than at midnight.
                DateTime from = dayStart > range.FromUtc ? dayStart : range.FromUtc;
                // A day ending inside the range keeps its exclusive midnight end. Only the range's
                // last day is cut at the range end plus one tick.
                DateTime to = dayEnd <= range.ToUtc ? dayEnd : rangeEnd.AddTicks(1);
                missing.Add(new DataItem(
                    new ListWrappers.SingleItemList<DailySession>(new DailySession(day, from, to)),
                    false));
            }
        }

        return missing;
    }

    /// <summary>
    /// Builds a DataRequest for one file. It holds the closed, non-visited trading days still
    /// needing data, grouped into runs of consecutive missing days, plus single partial-day items.
    /// It also carries the first and last visited days in the window, the number of records between
    /// RunStartUtc and ToUtc, and any read error. The queryEvidence parameter, when given, replaces
    /// the receipts read from the file's coverage store. Provisional ranges are still read from the
    /// store.
    /// </summary>
    internal DataRequest QueryCoverage(
        string path,
        string feed,
        string account,
        Symbol symbol,
        Timeframe timeframe,
        bool quotes,
        CoverageRequest request,
        CancellationToken cancellationToken = default,
        IReadOnlyList<MarketDataCoverageReceipt>? queryEvidence = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path, Resources.ProviderCatalog.QV());
        ArgumentNullException.ThrowIfNull(symbol, Resources.ProviderCatalog.JL());
        ArgumentNullException.ThrowIfNull(request, Resources.ProviderCatalog.bA());

        // Trade ticks on the Ff() feed stored as an archive are summarised by SummarizeTickArchive
        // instead of by the file scan below.
        if (feed == Resources.ProviderCatalog.Ff() && timeframe.IsTick && !quotes && ArchiveRecords.IsArchive(path))
            return SummarizeTickArchive(path, symbol, request, cancellationToken, null, false, null);

        // Quotes take precedence over the timeframe. After quotes come tick, any second timeframe,
        // daily, hourly and 15-minute, and every other timeframe shares the GO() resolution.
        string resolution = quotes
            ? Resources.ProviderCatalog.Qp()
            : timeframe.IsTick
                ? Resources.ProviderCatalog.Gm()
                : timeframe.IsSecond
                    ? Resources.ProviderCatalog.Gn()
                    : timeframe == Timeframe.Daily
                        ? Resources.ProviderCatalog.Gp()
                        : timeframe == Timeframe.Hour
                            ? Resources.ProviderCatalog.GN()
                            : timeframe == Timeframe.Minutes(15)
                                ? Resources.ProviderCatalog.QQ()
                                : Resources.ProviderCatalog.GO();

        DataCoverageQuery query = new(
            feed,
            account,
            new ListWrappers.SingleItemList<string>(symbol.Ticker),
            resolution,
            timeframe);
        // A zone fixed by configuration wins throughout. Without one, a feed default is used until
        // the file header supplies its own zone.
        TimeZoneInfo? configuredZone = FixedDateZone(query, symbol);
        TimeZoneInfo zone = configuredZone ?? DefaultDateZone(feed, symbol, timeframe);
        IReadOnlyList<DateOnly> visitedDays = Array.Empty<DateOnly>();
        DateTime? lastBarUtc = null;
        long recordCount = 0;
        string? error = null;
        // A missing file is not an error. It simply has no visited days, so every closed trading
        // day that receipts do not cover is reported.
        bool exists = File.Exists(path);
        bool skipped = false;

        if (exists)
        {
            try
            {
                // A file judged unwritten counts as skipped. It gets an error message, no
                // receipts, no confirmed gaps and no visited days.
                skipped = IsUnwrittenFile(query, path, symbol, cancellationToken);
                if (skipped)
                {
                    error = Resources.ProviderCatalog.Qv();
                }
                else
                {
                    // The cache field is read with Volatile.Read so that a dictionary instance
                    // published by another thread is seen in full.
                    ConcurrentDictionary<CoverageCacheKey, IReadOnlyList<DateOnly>> cache = Volatile.Read(ref _visitedDaysCache);
                    // The handle is disposed at the end of the try block, after the header,
                    // visited days, timestamps and count have all been read from it.
                    using var handle = AmmbHeaderReader.OpenRead(path);
                    // A header that cannot be read leaves visited days empty and the last bar
                    // unknown, and a fallback message is used when the reader gives none.
                    if (!AmmbHeaderReader.TryRead(handle, out AmmbHeader header, out string? headerError))
                    {
                        error = headerError ?? Resources.ProviderCatalog.QW();
                    }
                    else
                    {
                        zone = configuredZone ?? AmmbHeaderReader.ResolveTimeZone(header.TimezoneId);
                        // ReadVisitedDays receives the configured zone, which may be null, rather
                        // than the zone resolved from the header.
                        visitedDays = ReadVisitedDays(cache, path, handle, header, configuredZone, cancellationToken);
                        var firstLast = AmmbHeaderReader.ReadFirstLastTimestampsUtc(handle, header);
                        // Only the last timestamp is kept; it drives the tail check after the day
                        // loop.
                        lastBarUtc = firstLast?.Item2;
                        // Records are counted only when the run start is not after the request
                        // end. The end gains a tick so that ToUtc itself is included.
                        if (request.RunStartUtc <= request.ToUtc)
                        {
                            recordCount = AmmbHeaderReader.CountRecordsInRange(
                                handle,
                                header,
                                request.RunStartUtc,
                                request.ToUtc.AddTicks(1));
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Values read before the failure are reset, so a failed read reports no partial
                // results.
                error = ex.Message;
                lastBarUtc = null;
                recordCount = 0;
                visitedDays = Array.Empty<DateOnly>();
            }
        }

        // Only trade data on the Ff() feed for intraday or tick equities takes its first and last
        // days in the resolved zone. Every other case uses the UTC dates of the window.
        bool useLocalDates = feed == Resources.ProviderCatalog.Ff()
            && symbol.AssetClass == AssetClass.Equity
            && !quotes
            && (timeframe.IsIntraday || timeframe.IsTick);
        DateOnly firstDay = DateOnly.FromDateTime(
            useLocalDates ? TimeZoneInfo.ConvertTimeFromUtc(request.FromUtc, zone) : request.FromUtc);
        DateOnly lastDay = DateOnly.FromDateTime(
            useLocalDates ? TimeZoneInfo.ConvertTimeFromUtc(request.ToUtc, zone) : request.ToUtc);

        List<DataItem> items = [];
        DateOnly? firstCovered = null;
        DateOnly? lastCovered = null;
        // An inverted window returns no items and no covered days, but it keeps the record count
        // and error already found.
        if (lastDay < firstDay)
            return new DataRequest(path, exists, items, null, null, recordCount, error);

        HashSet<DateOnly> visited = new(visitedDays);
        // Receipts passed in by the caller replace the receipts read from disk, but an unwritten
        // file always uses empty receipts.
        CoverageSource source = skipped ? CoverageSource.None : ReadCoverageSource(query, path, symbol);
        IReadOnlyList<MarketDataCoverageReceipt> receipts = skipped
            ? Array.Empty<MarketDataCoverageReceipt>()
            : queryEvidence ?? source.Receipts;
        // Confirmed gaps are read only for an existing file that loaded without error.
        IReadOnlyList<(DateTime, DateTime)> confirmedGaps = error is null && exists
            ? ConfirmedGaps(feed, path, symbol, timeframe)
            : Array.Empty<(DateTime, DateTime)>();
        // The calendar is resolved at most once, and only when an unvisited closed day first needs
        // it. Windows where every day was visited never query a calendar.
        Func<DateOnly, bool>? isTradingDay = null;
        // The current run of consecutive missing days. Only a visited day closes it. Days skipped
        // as non-trading, open, inside a confirmed gap or fully covered leave it open, so a
        // weekend between two missing weekdays keeps them in one item.
        List<DailySession>? run = null;
        Dictionary<DateOnly, DailySession> partialDays = [];

        for (DateOnly day = firstDay; day <= lastDay; day = day.AddDays(1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            (DateTime dayStart, DateTime dayEnd) = DayBoundsUtc(day, zone);
            // Days whose zone bounds do not overlap the request window are ignored even though
            // they fall between firstDay and lastDay.
            if (dayStart >= request.ToUtc || dayEnd <= request.FromUtc)
                continue;

            // A day counts as closed once its final instant, as DayFinalUtc gives it for the feed
            // and timeframe, is no later than NowUtc. A day that is not closed is never reported.
            bool closed = DayFinalUtc(feed, timeframe, day, dayEnd) <= request.NowUtc;
            // A visited day is covered, but a closed visited day may still have a partial gap
            // derived from provisional ranges.
            if (visited.Contains(day))
            {
                firstCovered ??= day;
                lastCovered = day;
                if (run is not null)
                {
                    items.Add(new DataItem(run, false));
                    run = null;
                }

                if (closed)
                {
                    DailySession? partial = PartialDayGap(
                        day,
                        dayStart,
                        dayEnd,
                        request,
                        source.Provisional,
                        receipts);
                    if (partial is not null)
                        partialDays[day] = partial;
                }

                continue;
            }

            if (!closed)
                continue;

            isTradingDay ??= ResolveTradingCalendar(query, symbol, zone, firstDay, lastDay, out _);
            if (!isTradingDay(day))
                continue;
            // A day that lies wholly inside one confirmed gap is known to have no data and is not
            // requested again.
            if (confirmedGaps.Any(gap => gap.Item1 <= dayStart && gap.Item2 >= dayEnd))
                continue;
            // The end of the day is passed inclusive, as its last tick. A day whose whole span the
            // receipts cover is skipped.
            if (UncoveredRanges(feed, timeframe, dayStart, dayEnd.AddTicks(-1), receipts).Count == 0)
                continue;

            (run ??= []).Add(new DailySession(day, dayStart, dayEnd));
        }

        if (run is not null)
            items.Add(new DataItem(run, false));

        // A tail check on the day of the last stored bar. When that day is closed and starts
        // before the window end, and receipts leave its end uncovered, the day is marked partial.
        // It is marked from the first uncovered range that starts after midnight.
        if (lastBarUtc.HasValue)
        {
            DateTime lastBar = lastBarUtc.GetValueOrDefault();
            if (receipts.Count > 0)
            {
                DateOnly lastBarDay = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(lastBar, zone));
                (DateTime lastDayStart, DateTime lastDayEnd) = DayBoundsUtc(lastBarDay, zone);
                // The last bar's day is taken in the same zone used by the day loop, so it lines
                // up with the loop's day keys.
                if (lastDayStart < request.ToUtc && DayFinalUtc(feed, timeframe, lastBarDay, lastDayEnd) <= request.NowUtc)
                {
                    DateTime lastTick = lastDayEnd.AddTicks(-1);
                    // The window end is the earlier of the request end and the last tick of that
                    // day.
                    DateTime windowEnd = request.ToUtc < lastTick ? request.ToUtc : lastTick;
                    if (lastBarDay >= firstDay && lastBarDay <= lastDay)
                    {
                        IReadOnlyList<MarketDataCoverageRange>? uncovered = UncoveredRanges(feed, timeframe, lastDayStart, windowEnd, receipts);
                        // The day counts only when the uncovered ranges reach right up to the
                        // window end, meaning data is missing at the close of the day.
                        if (uncovered is not null && uncovered.Count > 0 && uncovered[^1].ToUtc == windowEnd)
                        {
                            // Ranges starting exactly at midnight are excluded, so an uncovered
                            // stretch that begins at the day start does not count as the tail.
                            MarketDataCoverageRange? tail = uncovered.FirstOrDefault(range => range.FromUtc > lastDayStart);
                            // An existing partial session for the same day is replaced only when
                            // it starts later, so the earliest gap start wins.
                            if (tail is not null
                                && (!partialDays.TryGetValue(lastBarDay, out DailySession? existing)
                                    || existing.StartUtc > tail.FromUtc))
                            {
                                partialDays[lastBarDay] = new DailySession(lastBarDay, tail.FromUtc, windowEnd.AddTicks(1));
                            }
                        }
                    }
                }
            }
        }

        if (partialDays.Count > 0)
        {
            // Partial items are flagged true. Items are then ordered by the date of their first
            // session, and since List.Sort is not stable, items sharing a date have no fixed
            // relative order.
            items.AddRange(partialDays.Values.Select(
                static session => new DataItem(new ListWrappers.SingleItemList<DailySession>(session), true)));
            items.Sort(static (left, right) => left.Sessions[0].Date.CompareTo(right.Sessions[0].Date));
        }

        return new DataRequest(path, exists, items, firstCovered, lastCovered, recordCount, error);
    }

    /// <summary>
    /// Finds a partial gap on a visited day. The day is clipped to the request window, and the
    /// first provisional range overlapping it is taken. The gap is the first uncovered instant from
    /// the later of that range's start and the clipped start. Null is returned when there are no
    /// provisional ranges, no overlap, or nothing uncovered.
    /// </summary>
    private static DailySession? PartialDayGap(
        DateOnly day,
        DateTime dayStart,
        DateTime dayEnd,
        CoverageRequest request,
        IReadOnlyList<MarketDataCoverageRange> provisional,
        IReadOnlyList<MarketDataCoverageReceipt> receipts)
    {
        if (provisional.Count == 0)
            return null;

        DateTime start = dayStart > request.FromUtc ? dayStart : request.FromUtc;
        DateTime lastTick = dayEnd.AddTicks(-1);
        // The day end is made inclusive and capped by the inclusive request end. For a full day
        // inside the window, start is midnight and end is 23:59:59.9999999.
        DateTime end = request.ToUtc < lastTick ? request.ToUtc : lastTick;
        if (end < start)
            return null;

        // Only the first overlapping provisional range is considered, even if several overlap the
        // day.
        MarketDataCoverageRange? range = provisional.FirstOrDefault(
            candidate => candidate.FromUtc <= end && candidate.ToUtc >= start);
        if (range is null)
            return null;

        IReadOnlyList<MarketDataCoverageRange> uncovered = MarketDataCoverage.GetUncoveredRanges(
            range.FromUtc > start ? range.FromUtc : start,
            end,
            receipts);
        if (uncovered.Count == 0)
            return null;

        // The session runs from the first uncovered instant to the end of the clipped day, not to
        // the end of the provisional range.
        return new DailySession(day, uncovered[0].FromUtc, end.AddTicks(1));
    }

    /// <summary>
    /// Resolves the symbol for the feed and returns the local data file path for it. Argument,
    /// operation, format and not-supported failures are caught: the method then returns null with
    /// the message in failure, and symbol stays null.
    /// </summary>
    internal string? ResolveDataFile(
        string feed,
        string? account,
        string symbolText,
        Timeframe timeframe,
        out Symbol symbol,
        out string? failure,
        bool quotes = false,
        bool ctraderQuoteCandles = false,
        string? resolvedAlpacaMarketDataFolder = null)
    {
        // Out parameters are assigned first so that the catch path can return without setting them
        // again.
        symbol = null!;
        failure = null;
        try
        {
            symbol = TradingVenueSymbolResolver.ResolveForDataFeed(symbolText, feed);
            // Three feeds have dedicated quote paths. For any other feed, quotes fall through to
            // the timeframe-based paths below.
            if (quotes)
            {
                if (feed == Resources.ProviderCatalog.Ff())
                    return ArchiveLocator.BuildFilePath(_dataRoot, symbol.Ticker);

                if (feed == Resources.ProviderCatalog.fh())
                {
                    return CryptoDataPaths.GetFilePath(
                        _dataRoot,
                        feed,
                        symbol.Ticker,
                        Resources.ProviderCatalog.fI());
                }

                if (feed == Resources.ProviderCatalog.Cp())
                {
                    // The quote tick file name is the lower-case ticker followed by the Fz()
                    // suffix.
                    return Path.Combine(
                        AlpacaStoragePaths.ResolveQuoteTickDirectory(_dataRoot),
                        symbol.Ticker.ToLowerInvariant() + Resources.ProviderCatalog.Fz());
                }
            }

            // When no market data folder is passed in, a stock feed parsed from the account fills
            // it in. A folder supplied by the caller is never overridden.
            if (resolvedAlpacaMarketDataFolder is null
                && feed == Resources.ProviderCatalog.Cp()
                && AlpacaStockFeeds.TryNormalize(account, out string? normalizedFeed))
            {
                resolvedAlpacaMarketDataFolder = normalizedFeed;
            }

            if (feed == Resources.ProviderCatalog.Cp() && timeframe.IsTick)
            {
                string marketFolder = AlpacaStockFeeds.ResolveMarketFolder(
                    _dataRoot,
                    resolvedAlpacaMarketDataFolder,
                    null);
                // Ticks on the Cp() feed live under a market folder resolved from the data root
                // and the chosen feed folder.
                return BinaryBarReader.GetTickBinaryPath(_dataRoot, symbol, marketFolder);
            }

            return BacktestDataPaths.GetDataFilePath(
                _dataRoot,
                feed,
                account,
                symbol,
                timeframe,
                false,
                ctraderQuoteCandles,
                resolvedAlpacaMarketDataFolder);
        }
        catch (Exception ex) when (
            ex is ArgumentException
            or InvalidOperationException
            or FormatException
            or NotSupportedException)
        {
            failure = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Summarises an archive directory for one symbol on UTC days. The span runs from the first
    /// listed day to the last. Any trading day in that span with no records is missing. A summary
    /// that lists days with zero records is marked incomplete.
    /// </summary>
    private DataCoverageSymbol QueryOne(
        DataCoverageQuery query,
        string symbolText,
        Symbol symbol,
        string path)
    {
        try
        {
            ArchiveLocator.DirectorySummary? archive = ArchiveLocator.ReadArchiveSummary(path);
            if (archive is null)
            {
                // No summary means the archive is reported as absent rather than as an error.
                return new DataCoverageSymbol
                {
                    Symbol = symbolText,
                    LocalPath = path,
                    Exists = false,
                    CoverageExplanation = Resources.ProviderCatalog.qb()
                };
            }

            DateOnly firstDay = DateOnly.FromDateTime(archive.Days[0].StartUtc);
            DateOnly lastDay = DateOnly.FromDateTime(archive.Days[^1].StartUtc);
            Func<DateOnly, bool> isTradingDay = ResolveTradingCalendar(
                query,
                symbol,
                TimeZoneInfo.Utc,
                firstDay,
                lastDay,
                out string calendar);
            HashSet<DateOnly> recordedDays = archive.Days
                .Where(static day => day.Records > 0)
                .Select(static day => DateOnly.FromDateTime(day.StartUtc))
                .ToHashSet();
            // This is true when any listed day has zero records, since only days with records
            // reach the set.
            bool incompleteDays = recordedDays.Count < archive.Days.Count;
            List<DateOnly> missing = [];
            for (DateOnly day = firstDay; day <= lastDay; day = day.AddDays(1))
            {
                if (isTradingDay(day) && !recordedDays.Contains(day))
                    missing.Add(day);
            }

            return new DataCoverageSymbol
            {
                Symbol = symbolText,
                Exists = true,
                LocalPath = path,
                FileBytes = archive.Bytes,
                RecordType = Resources.ProviderCatalog.qC(),
                Records = archive.Records,
                FirstBarUtc = archive.FirstUtc,
                LastBarUtc = archive.LastUtc,
                MissingTradingDays = missing.Count,
                TradingCalendar = calendar,
                MissingTradingDayDates = missing.Take(MissingDateListLimit).ToList(),
                MissingTradingDayDatesTruncated = missing.Count > MissingDateListLimit,
                CoverageStatus = missing.Count > 0 || incompleteDays
                    ? Resources.ProviderCatalog.QG()
                    : archive.Records == 0
                        ? Resources.ProviderCatalog.Qe()
                        : Resources.ProviderCatalog.Qf(),
                CoverageExplanation = incompleteDays
                    ? Resources.ProviderCatalog.qD()
                    : Resources.ProviderCatalog.qc()
            };
        }
        catch (Exception ex) when (
            ex is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or System.Text.Json.JsonException)
        {
            // Read or parse failures return an error result, and existence is taken from whether
            // the directory itself is there.
            return new DataCoverageSymbol
            {
                Symbol = symbolText,
                Exists = Directory.Exists(path),
                LocalPath = path,
                CoverageStatus = Resources.ProviderCatalog.Qg(),
                Error = ex.Message,
                CoverageExplanation = Resources.ProviderCatalog.qd()
            };
        }
    }

    /// <summary>
    /// Chooses a coverage identity for the feed from the first matching branch. The branches are
    /// local historical data paths, the fd() feed, Alpaca feeds, the Ff() feed, and Interactive
    /// Brokers feeds. The last three need a configuration. Receipts and provisional ranges stored
    /// for the path under that identity are then read. No match or a caught failure yields
    /// CoverageSource.None, so coverage then relies on visited days alone.
    /// </summary>
    private CoverageSource ReadCoverageSource(DataCoverageQuery query, string path, Symbol symbol)
    {
        try
        {
            MarketDataCoverageIdentity? identity = null;
            if (CTraderVenueSupport.UsesLocalHistoricalDataPaths(query.Feed))
            {
                // Tick maps to tick, daily to daily, and every other timeframe to minute
                // resolution.
                identity = CTraderDataService.GetCoverageIdentity(
                    path,
                    query.Timeframe.IsTick
                        ? DownloadResolution.Tick
                        : query.Timeframe == Timeframe.Daily
                            ? DownloadResolution.Daily
                            : DownloadResolution.Minute);
            }
            else if (query.Feed == Resources.ProviderCatalog.fd())
            {
                identity = CryptoHistoryCoverage.Identity(path, CryptoDataBasis(query));
            }
            else if (TradingVenueIds.IsAlpaca(query.Feed) && _configuration is not null)
            {
                // The configuration is built for crypto only when the feed equals fh().
                AlpacaApiConfiguration alpacaConfiguration = BrokerConnectionFactory.CreateAlpacaConfiguration(
                    _configuration,
                    _credentials,
                    query.Feed == Resources.ProviderCatalog.fh(),
                    true,
                    null,
                    null);
                if (query.Feed == Resources.ProviderCatalog.Cp()
                    && AlpacaStockFeeds.TryNormalize(query.Account, out string? stockFeed))
                {
                    // A stock feed parsed from the account overrides the configured default market
                    // data feed.
                    alpacaConfiguration.DefaultMarketDataFeed = stockFeed;
                }

                using AlpacaDataService alpaca = new(alpacaConfiguration, _dataRoot, null, null);
                // Quote queries ask for the quote tick identity; everything else is keyed by
                // timeframe.
                identity = query.Resolution == Resources.ProviderCatalog.Qp()
                    ? alpaca.GetHistoryCoverageIdentity(symbol.Ticker, AlpacaDownloadResolution.QuoteTick)
                    : alpaca.GetHistoryCoverageIdentity(symbol.Ticker, query.Timeframe);
            }
            else if (_configuration is not null && query.Feed == Resources.ProviderCatalog.Ff())
            {
                using MassiveDataService massive = new(
                    _configuration.Massive ?? new MassiveApiConfiguration(),
                    _dataRoot,
                    null,
                    null,
                    null);
                identity = massive.GetHistoryCoverageIdentity(symbol.Ticker, query.Timeframe);
            }
            else if (_configuration is not null && TradingVenueIds.IsInteractiveBrokers(query.Feed))
            {
                // A missing section falls back to a default configuration, and the query's account
                // overrides the configured account code.
                InteractiveBrokersApiConfiguration brokers =
                    _configuration.InteractiveBrokers ?? new InteractiveBrokersApiConfiguration();
                using InteractiveBrokersDataService service = new(
                    new InteractiveBrokersConfiguration
                    {
                        ConnectionType = brokers.ConnectionType,
                        TwsHost = brokers.TwsHost,
                        TwsPort = brokers.TwsPort,
                        TwsClientId = brokers.TwsClientId,
                        TwsConnectTimeoutSeconds = brokers.TwsConnectTimeoutSeconds,
                        BaseUrl = brokers.ResolveBaseUrl(null),
                        AccountCode = query.Account ?? brokers.AccountCode,
                        IsDemo = brokers.IsDemo,
                        CryptoOnly = query.Feed == Resources.ProviderCatalog.fE()
                    },
                    _dataRoot,
                    null,
                    null);
                identity = service.GetHistoryCoverageIdentity(symbol.Ticker, query.Timeframe);
            }

            if (identity is null)
                return CoverageSource.None;

            IReadOnlyList<MarketDataCoverageReceipt> receipts = MarketDataCoverage.Read(path, identity, null);
            // Daily receipts for local historical data paths are realigned by CTraderDataService
            // before use.
            if (CTraderVenueSupport.UsesLocalHistoricalDataPaths(query.Feed) && query.Timeframe == Timeframe.Daily)
                receipts = CTraderDataService.AlignDailyReceipts(receipts);

            return new CoverageSource(receipts, MarketDataCoverage.ReadProvisional(path, identity));
        }
        catch (Exception ex) when (
            ex is ArgumentException
            or InvalidOperationException
            or IOException
            or UnauthorizedAccessException
            or NotSupportedException)
        {
            // Failures are logged at debug level only and treated as having no coverage source.
            _logger?.LogDebug(ex, Resources.ProviderCatalog.qe(), path);
            return CoverageSource.None;
        }
    }

    /// <summary>
    /// Lists trading days between the first and last visited days that were not visited. A day is
    /// left out when one confirmed gap spans it or when receipts cover it fully. Days before the
    /// first or after the last visited day are never reported.
    /// </summary>
    private List<DateOnly> MissingTradingDays(
        DataCoverageQuery query,
        Symbol symbol,
        AmmbHeader header,
        TimeZoneInfo? dateTimezone,
        IReadOnlyList<DateOnly> visitedDays,
        IReadOnlyList<(DateTime, DateTime)> confirmedGaps,
        IReadOnlyList<MarketDataCoverageReceipt> receipts,
        out string calendarEvidence)
    {
        // A default evidence string is set before the empty check, so callers get a value even
        // when no calendar is resolved.
        calendarEvidence = symbol.AssetClass == AssetClass.Crypto
            ? Resources.ProviderCatalog.qf()
            : Resources.ProviderCatalog.qF();
        if (visitedDays.Count == 0)
            return [];

        DateOnly first = visitedDays[0];
        DateOnly last = visitedDays[^1];
        // The endpoints are swapped if the list is in descending order, so the loop always runs
        // forwards.
        if (last < first)
            (first, last) = (last, first);

        // A supplied zone wins; otherwise the header's zone sets the day bounds.
        TimeZoneInfo zone = dateTimezone ?? AmmbHeaderReader.ResolveTimeZone(header.TimezoneId);
        Func<DateOnly, bool> isTradingDay = ResolveTradingCalendar(query, symbol, zone, first, last, out calendarEvidence);
        HashSet<DateOnly> visited = new(visitedDays);
        List<DateOnly> missing = [];
        for (DateOnly day = first; day <= last; day = day.AddDays(1))
        {
            if (visited.Contains(day) || !isTradingDay(day))
                continue;

            (DateTime dayStart, DateTime dayEnd) = DayBoundsUtc(day, zone);
            if (confirmedGaps.Any(gap => gap.Item1 <= dayStart && gap.Item2 >= dayEnd))
                continue;
            if (MarketDataCoverage.GetUncoveredRanges(dayStart, dayEnd.AddTicks(-1), receipts).Count == 0)
                continue;

            missing.Add(day);
        }

        return missing;
    }

    /// <summary>
    /// Returns a predicate for whether a date is a trading day and names its source in
    /// calendarEvidence. The sources are a weekly schedule from the store for local historical data
    /// feeds, every day for crypto, the calendar service for equities, and weekdays otherwise.
    /// </summary>
    private Func<DateOnly, bool> ResolveTradingCalendar(
        DataCoverageQuery query,
        Symbol symbol,
        TimeZoneInfo dateTimezone,
        DateOnly start,
        DateOnly last,
        out string calendarEvidence)
    {
        // The schedule is used only when the store exists, the account resolves to a historical
        // data path and the stored calendar is a weekly trading schedule.
        if (CTraderVenueSupport.UsesLocalHistoricalDataPaths(query.Feed) && _scheduleStore is not null)
        {
            string? scheduleAccount = BacktestDataPaths.ResolveHistoricalDataPath(query.Feed, query.Account);
            if (scheduleAccount is not null)
            {
                IChartSessionCalendar? calendar = _scheduleStore.TryGetSessionCalendar(
                    scheduleAccount,
                    symbol.Ticker.ToUpperInvariant());
                if (calendar is WeeklyTradingScheduleChartSessionCalendar schedule)
                {
                    calendarEvidence = Resources.ProviderCatalog.qG();
                    // Daily data tests the date alone, while intraday data tests it in the given
                    // zone.
                    return query.Timeframe == Timeframe.Daily
                        ? date => schedule.IsTradingDay(date)
                        : date => schedule.IsTradingDay(date, dateTimezone);
                }
            }
        }

        if (symbol.AssetClass == AssetClass.Crypto)
        {
            calendarEvidence = Resources.ProviderCatalog.qf();
            // Crypto trades every day, so nothing is ever reported as a non-trading day.
            return static _ => true;
        }

        if (symbol.AssetClass == AssetClass.Equity && _actionCalendarService is not null)
        {
            try
            {
                // The service is used only when it reports ready with both coverage bounds set.
                TradingCalendarStatusResponse status = _actionCalendarService.GetStatus(Resources.ProviderCatalog.qg());
                if (status.IsReady
                    && status.CoverageStart is DateOnly coverageStart
                    && status.CoverageEnd is DateOnly coverageEnd)
                {
                    // Business days are fetched only for the overlap of the request and the
                    // service coverage. When there is no overlap the set stays empty, and every
                    // requested date falls back to the weekday test.
                    DateOnly from = start > coverageStart ? start : coverageStart;
                    DateOnly to = last < coverageEnd ? last : coverageEnd;
                    HashSet<DateOnly> tradingDays = [];
                    if (from <= to)
                    {
                        foreach (TradingCalendarDayDto day in _actionCalendarService
                                     .GetRange(from, to, Resources.ProviderCatalog.qg(), false).Days)
                        {
                            if (day.IsBusinessDay)
                                tradingDays.Add(day.Date);
                        }
                    }

                    calendarEvidence = Resources.ProviderCatalog.qH();
                    // Dates outside the service coverage use the weekday test. For example, if
                    // coverage ends on a Wednesday and the request runs to the next Monday, the
                    // dates after Wednesday are judged only as weekdays.
                    return date => date < coverageStart || date > coverageEnd
                        ? IsWeekday(date)
                        : tradingDays.Contains(date);
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException)
            {
                // A failing calendar service is logged as a warning, and the method falls through
                // to plain weekdays.
                _logger?.LogWarning(ex, Resources.ProviderCatalog.qh());
            }
        }

        // The fallback calendar treats every weekday as a trading day.
        calendarEvidence = Resources.ProviderCatalog.qF();
        return IsWeekday;
    }
}
