using System.Collections.Concurrent;
using Microsoft.Win32.SafeHandles;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

/// <summary>A coverage query that the service refuses, with the code the API returns.</summary>
public sealed class DataCoverageValidationException(string errorCode, string message) : Exception(message)
{
    public string ErrorCode { get; } = errorCode;
}

public sealed partial class DataCoverageService
{
    private const int VisitedDayCacheLimit = 512;
    private const string ExchangeTimeZoneId = "America/New_York";

    /// <summary>The visited days of each data file, keyed by the file's length, write time and date zone.</summary>
    private ConcurrentDictionary<CoverageCacheKey, IReadOnlyList<DateOnly>> _visitedDaysCache = new();

    /// <summary>The download receipts of a data file and the ranges still provisional in it.</summary>
    private sealed record CoverageSource(
        IReadOnlyList<MarketDataCoverageReceipt> Receipts,
        IReadOnlyList<MarketDataCoverageRange> Provisional)
    {
        public static CoverageSource None { get; } = new([], []);
    }

    private readonly record struct CoverageCacheKey(string Path, long Length, DateTime LastWriteUtc, string ZoneId);

    /// <summary>
    /// Checks the query of the coverage route: a known feed, an account that names no path, one to
    /// <see cref="MaxSymbols"/> symbols (comma separated, duplicates dropped) and a resolution
    /// (minute bars when none is given).
    /// </summary>
    public static DataCoverageQuery ParseQuery(string? feed, string? account, string? symbols, string? resolution)
    {
        if (string.IsNullOrWhiteSpace(feed))
            throw new DataCoverageValidationException(ErrorFeedRequired, "A feed is required.");
        if (!TradingVenueIds.TryNormalize(feed, out string normalizedFeed))
            throw new DataCoverageValidationException(ErrorInvalidFeed, $"Unknown feed '{feed}'.");

        string? normalizedAccount = string.IsNullOrWhiteSpace(account) ? null : account.Trim();
        if (normalizedAccount is not null
            && (normalizedAccount.Contains("..", StringComparison.Ordinal)
                || normalizedAccount.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
        {
            throw new DataCoverageValidationException(ErrorInvalidAccount, $"Invalid account '{account}'.");
        }

        List<string> symbolList = (symbols ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (symbolList.Count == 0)
            throw new DataCoverageValidationException(ErrorSymbolsRequired, "At least one symbol is required.");
        if (symbolList.Count > MaxSymbols)
        {
            throw new DataCoverageValidationException(
                ErrorTooManySymbols,
                $"At most {MaxSymbols} symbols can be checked at once; {symbolList.Count} were given.");
        }

        string requested = string.IsNullOrWhiteSpace(resolution) ? Resources.ProviderCatalog.GO() : resolution.Trim();
        (string Name, Timeframe Timeframe)[] resolutions =
        [
            (Resources.ProviderCatalog.Qp(), Timeframe.Tick),
            (Resources.ProviderCatalog.Gm(), Timeframe.Tick),
            (Resources.ProviderCatalog.Gn(), Timeframe.Second),
            (Resources.ProviderCatalog.GO(), Timeframe.Minute),
            (Resources.ProviderCatalog.QQ(), Timeframe.Minutes(15)),
            (Resources.ProviderCatalog.GN(), Timeframe.Hour),
            (Resources.ProviderCatalog.Gp(), Timeframe.Daily),
        ];
        foreach ((string name, Timeframe timeframe) in resolutions)
        {
            if (string.Equals(name, requested, StringComparison.OrdinalIgnoreCase))
                return new DataCoverageQuery(normalizedFeed, normalizedAccount, symbolList, name, timeframe);
        }

        throw new DataCoverageValidationException(ErrorInvalidResolution, $"Unknown resolution '{resolution}'.");
    }

    /// <summary>
    /// The local coverage of each symbol of the query: its file (or archive folder), the records and
    /// span it holds, and the trading days between its first and last day that it lacks.
    /// </summary>
    public DataCoverageResponse GetCoverage(DataCoverageQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        bool quotes = query.Resolution == Resources.ProviderCatalog.Qp();
        List<DataCoverageSymbol> symbols = [];
        foreach (string symbolText in query.Symbols ?? [])
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? path = ResolveDataFile(query.Feed, query.Account, symbolText, query.Timeframe, out Symbol symbol, out string? failure, quotes);
            if (path is null)
            {
                symbols.Add(new DataCoverageSymbol
                {
                    Symbol = symbolText,
                    CoverageStatus = Resources.ProviderCatalog.Qg(),
                    Error = failure
                });
                continue;
            }

            symbols.Add(Directory.Exists(path)
                ? QueryOne(query, symbolText, symbol, path)
                : QueryFile(query, symbolText, symbol, path, cancellationToken));
        }

        return new DataCoverageResponse
        {
            Feed = query.Feed,
            Account = query.Account,
            Resolution = query.Resolution,
            GeneratedUtc = DateTime.UtcNow,
            Symbols = symbols
        };
    }

    private DataCoverageSymbol QueryFile(
        DataCoverageQuery query,
        string symbolText,
        Symbol symbol,
        string path,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return new DataCoverageSymbol
            {
                Symbol = symbolText,
                LocalPath = path,
                Exists = false,
                CoverageExplanation = Resources.ProviderCatalog.qb()
            };
        }

        try
        {
            if (IsUnwrittenFile(query, path, symbol, cancellationToken))
            {
                return new DataCoverageSymbol
                {
                    Symbol = symbolText,
                    Exists = true,
                    LocalPath = path,
                    CoverageStatus = Resources.ProviderCatalog.Qg(),
                    Error = Resources.ProviderCatalog.Qv()
                };
            }

            using SafeFileHandle handle = AmmbHeaderReader.OpenRead(path);
            if (!AmmbHeaderReader.TryRead(handle, out AmmbHeader? header, out string? headerError) || header is null)
            {
                return new DataCoverageSymbol
                {
                    Symbol = symbolText,
                    Exists = true,
                    LocalPath = path,
                    CoverageStatus = Resources.ProviderCatalog.Qg(),
                    Error = headerError ?? Resources.ProviderCatalog.QW()
                };
            }

            TimeZoneInfo? zone = FixedDateZone(query, symbol);
            IReadOnlyList<DateOnly> visitedDays = ReadVisitedDays(Volatile.Read(ref _visitedDaysCache), path, handle, header, zone, cancellationToken);
            (DateTime FirstUtc, DateTime LastUtc)? span = AmmbHeaderReader.ReadFirstLastTimestampsUtc(handle, header);
            CoverageSource source = ReadCoverageSource(query, path, symbol);
            List<DateOnly> missing = MissingTradingDays(
                query,
                symbol,
                header,
                zone,
                visitedDays,
                ConfirmedGaps(query.Feed, path, symbol, query.Timeframe),
                source.Receipts,
                out string calendar);
            return new DataCoverageSymbol
            {
                Symbol = symbolText,
                Exists = true,
                LocalPath = path,
                FileBytes = header.FileLength,
                RecordType = AmmbHeaderReader.RecordTypeName(header.RecordType),
                Records = header.RecordCount,
                FirstBarUtc = span?.FirstUtc,
                LastBarUtc = span?.LastUtc,
                MissingTradingDays = missing.Count,
                TradingCalendar = calendar,
                MissingTradingDayDates = missing.Take(MissingDateListLimit).ToList(),
                MissingTradingDayDatesTruncated = missing.Count > MissingDateListLimit,
                CoverageStatus = missing.Count > 0
                    ? Resources.ProviderCatalog.QG()
                    : header.RecordCount == 0
                        ? Resources.ProviderCatalog.Qe()
                        : Resources.ProviderCatalog.Qf(),
                CoverageExplanation = Resources.ProviderCatalog.qc()
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return new DataCoverageSymbol
            {
                Symbol = symbolText,
                Exists = File.Exists(path),
                LocalPath = path,
                CoverageStatus = Resources.ProviderCatalog.Qg(),
                Error = ex.Message,
                CoverageExplanation = Resources.ProviderCatalog.qd()
            };
        }
    }

    /// <summary>
    /// The coverage of a Massive tick archive folder over the request: each archived day with
    /// records counts as downloaded, together with the receipts passed in; the missing trading days
    /// are listed one item per day, clipped to what no receipt covers when asked.
    /// </summary>
    private DataRequest SummarizeTickArchive(
        string path,
        Symbol symbol,
        CoverageRequest request,
        CancellationToken cancellationToken,
        IReadOnlyList<MarketDataCoverageReceipt>? receipts,
        bool clipToReceipts,
        string? error)
    {
        ArchiveLocator.DirectorySummary? archive = ArchiveRecords.Summarize(path, request.FromUtc, request.ToUtc.AddTicks(1));
        List<MarketDataCoverageReceipt> covered = [.. receipts ?? []];
        if (archive is not null)
        {
            foreach (ArchiveLocator.DaySummary day in archive.Days.Where(static day => day.Records > 0))
                covered.Add(new MarketDataCoverageReceipt(day.StartUtc, day.StartUtc.AddDays(1).AddTicks(-1), day.Records, request.NowUtc, request.NowUtc));
        }

        List<DataItem> items = MissingArchiveDays(symbol, request, covered, cancellationToken, out _);
        if (clipToReceipts)
            items = ClipToUncovered(items, request, covered);
        DateOnly? first = archive?.Days.Count > 0 ? DateOnly.FromDateTime(archive.Days[0].StartUtc) : null;
        DateOnly? last = archive?.Days.Count > 0 ? DateOnly.FromDateTime(archive.Days[^1].StartUtc) : null;
        return new DataRequest(path, archive is not null, items, first, last, archive?.Records ?? 0, error);
    }

    private static DateOnly ToDate(DateTime utc) => DateOnly.FromDateTime(utc);

    /// <summary>A calendar day's start and exclusive end in UTC, for the day as seen in the zone.</summary>
    private static (DateTime, DateTime) DayBoundsUtc(DateOnly day, TimeZoneInfo zone)
    {
        DateTime start = TimeZoneInfo.ConvertTimeToUtc(day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified), zone);
        DateTime end = TimeZoneInfo.ConvertTimeToUtc(day.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified), zone);
        return (start, end);
    }

    /// <summary>
    /// The zone the feed fixes for a symbol's dates: Massive stock files are dated on the
    /// exchange's clock; other files use the zone of their own header.
    /// </summary>
    private static TimeZoneInfo? FixedDateZone(DataCoverageQuery query, Symbol symbol) =>
        query.Feed == Resources.ProviderCatalog.Ff() && symbol.AssetClass == AssetClass.Equity
            ? AmmbHeaderReader.ResolveTimeZone(ExchangeTimeZoneId)
            : null;

    /// <summary>The zone used when no file tells one: the exchange's clock for stocks, UTC otherwise.</summary>
    private static TimeZoneInfo DefaultDateZone(string feed, Symbol symbol, Timeframe timeframe) =>
        symbol.AssetClass == AssetClass.Equity && timeframe != Timeframe.Daily
            ? AmmbHeaderReader.ResolveTimeZone(ExchangeTimeZoneId)
            : TimeZoneInfo.Utc;

    /// <summary>
    /// Whether the file is skipped: a file shorter than an AMMB header is one that a download has
    /// created and not yet written.
    /// </summary>
    private static bool IsUnwrittenFile(DataCoverageQuery query, string path, Symbol symbol, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return new FileInfo(path).Length < AmmbHeaderReader.HeaderSize;
    }

    /// <summary>
    /// The distinct record dates of a file, read once per file version and date zone; a full
    /// cache is replaced by an empty one.
    /// </summary>
    private IReadOnlyList<DateOnly> ReadVisitedDays(
        ConcurrentDictionary<CoverageCacheKey, IReadOnlyList<DateOnly>> cache,
        string path,
        SafeFileHandle handle,
        AmmbHeader header,
        TimeZoneInfo? dateTimezone,
        CancellationToken cancellationToken)
    {
        FileInfo file = new(path);
        CoverageCacheKey key = new(file.FullName, file.Length, file.LastWriteTimeUtc, dateTimezone?.Id ?? string.Empty);
        if (cache.TryGetValue(key, out IReadOnlyList<DateOnly>? days))
            return days;

        days = dateTimezone is null
            ? AmmbHeaderReader.ReadDistinctRecordDates(handle, header, cancellationToken)
            : AmmbHeaderReader.ReadDistinctRecordDates(handle, header, dateTimezone, cancellationToken);
        if (cache.Count >= VisitedDayCacheLimit)
        {
            cache = new ConcurrentDictionary<CoverageCacheKey, IReadOnlyList<DateOnly>>();
            Volatile.Write(ref _visitedDaysCache, cache);
        }

        cache[key] = days;
        return days;
    }

    /// <summary>
    /// The gaps a file itself confirms: a crypto archive is written around the clock, so a whole
    /// day or more without records inside its span is a day the venue did not trade.
    /// </summary>
    private static IReadOnlyList<(DateTime, DateTime)> ConfirmedGaps(string feed, string path, Symbol symbol, Timeframe timeframe)
    {
        if (symbol.AssetClass != AssetClass.Crypto || timeframe == Timeframe.Daily)
            return Array.Empty<(DateTime, DateTime)>();

        using SafeFileHandle handle = AmmbHeaderReader.OpenRead(path);
        if (!AmmbHeaderReader.TryRead(handle, out AmmbHeader? header, out _) || header is null)
            return Array.Empty<(DateTime, DateTime)>();

        AmmbGapScan scan = AmmbHeaderReader.ScanGaps(handle, header, TimeSpan.FromDays(1));
        return scan.Largest.Select(static gap => (gap.FromUtc, gap.ToUtc)).ToList();
    }

    /// <summary>When a day's data is final: at the end of the day in its zone.</summary>
    private static DateTime DayFinalUtc(string feed, Timeframe timeframe, DateOnly day, DateTime dayEnd) => dayEnd;

    /// <summary>The parts of a window that no download receipt covers.</summary>
    private static IReadOnlyList<MarketDataCoverageRange> UncoveredRanges(
        string feed,
        Timeframe timeframe,
        DateTime fromUtc,
        DateTime toUtc,
        IReadOnlyList<MarketDataCoverageReceipt> receipts) =>
        MarketDataCoverage.GetUncoveredRanges(fromUtc, toUtc, receipts);

    /// <summary>The data basis under which the crypto feed writes its archives and receipts.</summary>
    private static string CryptoDataBasis(DataCoverageQuery query) => CryptoDataPaths.GetDataBasis(query.Feed);

    /// <summary>The rule when no calendar is known: weekdays trade.</summary>
    private static bool IsWeekday(DateOnly date) => date.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);
}
