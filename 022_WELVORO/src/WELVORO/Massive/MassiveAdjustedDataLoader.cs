using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Core.Configuration;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

/// <summary>
/// Creates controlled-price data views from one immutable unadjusted source and one atomic corporate-action bundle.
/// </summary>
public sealed partial class MassiveAdjustedDataLoader : IDataLoader, ITickReplayDataLoader, IDataLoaderCacheIdentity, ICorporateActionSource
{
    /// <summary>
    /// Resolved once per process and shared by every conversion between UTC instants and exchange
    /// dates; if neither zone id resolves, the type initializer fails on first use of the class.
    /// </summary>
    private static readonly TimeZoneInfo s_easternTimeZone = ResolveEasternTimeZone();

    /// <summary>
    /// Every unadjusted read goes through this loader; HasData and GetAvailableDateRange pass
    /// straight to it with no adjustment or snapshot check.
    /// </summary>
    private readonly FileDataLoader _rawLoader;
    private readonly MassiveCorporateActionsStore _actionsStore;
    private readonly string _normalizedAdjustmentMode;
    /// <summary>
    /// Built once in the constructor and never changed, so two loaders with the same folder, mode,
    /// options and pins report the same identity.
    /// </summary>
    private readonly string _cacheIdentity;
    /// <summary>
    /// Stays null in mode None even when a callback was passed, so no refresh runs when nothing is
    /// adjusted.
    /// </summary>
    private readonly Func<string, DateOnly, CancellationToken, Task>? _prepareSnapshotAsync;
    /// <summary>
    /// When set, replaces every store read for its one ticker; AcquirePinnedSnapshot throws for any
    /// other ticker.
    /// </summary>
    private readonly MassiveCorporateActionsStore.PinnedSnapshot? _pinnedSnapshot;

    /// <summary>
    /// Shorthand that leaves the replay filter, refresh callback and both pins unset.
    /// </summary>
    public MassiveAdjustedDataLoader(
        string dataFolder,
        WelvoroConfiguration configuration,
        string adjustmentMode,
        ILogger<MassiveAdjustedDataLoader>? logger,
        SyntheticBidAskOptions syntheticBidAskOptions,
        TickAggregationOptions tickAggregationOptions)
        : this(dataFolder, configuration, adjustmentMode, logger, syntheticBidAskOptions, tickAggregationOptions, null, null, null, null, null)
    {
    }

    /// <summary>
    /// Shorthand for a live refresh callback without pinned snapshot or pinned trades.
    /// </summary>
    public MassiveAdjustedDataLoader(
        string dataFolder,
        WelvoroConfiguration configuration,
        string adjustmentMode,
        ILogger<MassiveAdjustedDataLoader>? logger,
        SyntheticBidAskOptions syntheticBidAskOptions,
        TickAggregationOptions tickAggregationOptions,
        TickReplayTimestampFilter? tickTimestampFilter,
        Func<string, DateOnly, CancellationToken, Task>? prepareSnapshotAsync)
        : this(dataFolder, configuration, adjustmentMode, logger, syntheticBidAskOptions, tickAggregationOptions, tickTimestampFilter, prepareSnapshotAsync, null, null, null)
    {
    }

    /// <summary>
    /// Full constructor; a pinned trade selection must come with its fingerprint, and a pinned
    /// snapshot excludes a refresh callback.
    /// </summary>
    public MassiveAdjustedDataLoader(
        string dataFolder,
        WelvoroConfiguration configuration,
        string adjustmentMode,
        ILogger<MassiveAdjustedDataLoader>? logger = null,
        SyntheticBidAskOptions? syntheticBidAskOptions = null,
        TickAggregationOptions? tickAggregationOptions = null,
        TickReplayTimestampFilter? tickTimestampFilter = null,
        Func<string, DateOnly, CancellationToken, Task>? prepareSnapshotAsync = null,
        MassiveCorporateActionsStore.PinnedSnapshot? pinnedSnapshot = null,
        CompactTradeArchive.PinnedSelection? pinnedTrades = null,
        string? pinnedTradeFingerprint = null)
    {
        // The logger is wrapped so the inner loader writes through the same logger, which belongs
        // to this class's category.
        _rawLoader = new FileDataLoader(
            dataFolder,
            configuration,
            logger is null ? null : new LoggerAdapter<FileDataLoader>(logger),
            null,
            syntheticBidAskOptions,
            tickAggregationOptions,
            tickTimestampFilter,
            pinnedTrades);
        _actionsStore = new MassiveCorporateActionsStore(dataFolder);
        _normalizedAdjustmentMode = HistoricalDataAdjustmentModeIds.Parse(adjustmentMode);
        // Mode is normalized first so the comparison with None sees the canonical id.
        _prepareSnapshotAsync = _normalizedAdjustmentMode == HistoricalDataAdjustmentModeIds.None
            ? null
            : prepareSnapshotAsync;
        // Tests the argument, not the field, so passing both throws even in mode None, where the
        // field would have been nulled.
        if (pinnedSnapshot is not null && prepareSnapshotAsync is not null)
        {
            throw new ArgumentException(
                "Use either a live snapshot refresh callback or an immutable pinned snapshot.",
                nameof(pinnedSnapshot));
        }

        _pinnedSnapshot = pinnedSnapshot;
        // The data folder enters as a full path, so relative and absolute spellings of the same
        // folder give one identity; missing options fall back to the disabled identities and a
        // missing trade filter to "all".
        _cacheIdentity =
            $"massive-adjusted|{Path.GetFullPath(dataFolder)}|adjustment={_normalizedAdjustmentMode}|" +
            $"syntheticBidAsk={syntheticBidAskOptions?.CacheIdentity ?? SyntheticBidAskOptions.Disabled.CacheIdentity}|" +
            $"tickAggregation={tickAggregationOptions?.CacheIdentity ?? TickAggregationOptions.Disabled.CacheIdentity}|" +
            $"tradeWindow={tickTimestampFilter?.CacheIdentity ?? "all"}";
        if (pinnedSnapshot is not null)
        {
            // The pinned snapshot's hash keeps cached views from different snapshot contents
            // apart.
            _cacheIdentity += $"|snapshotSha256={pinnedSnapshot.Sha256}";
        }
        if (pinnedTrades is not null)
        {
            // Throws ArgumentNullException when trades are pinned without a fingerprint, after the
            // other fields are already set.
            _cacheIdentity += $"|compactTradesSha256={pinnedTradeFingerprint ?? throw new ArgumentNullException(nameof(pinnedTradeFingerprint))}";
        }
    }

    public string CacheIdentity => _cacheIdentity;

    /// <summary>
    /// The basis depends only on the loader's mode; the symbol is only null-checked and every
    /// symbol gets the same answer.
    /// </summary>
    public CorporateActionPriceBasis GetCorporateActionPriceBasis(Symbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        return _normalizedAdjustmentMode switch
        {
            HistoricalDataAdjustmentModeIds.None => CorporateActionPriceBasis.Raw,
            HistoricalDataAdjustmentModeIds.Split => CorporateActionPriceBasis.SplitAdjusted,
            HistoricalDataAdjustmentModeIds.Dividend => CorporateActionPriceBasis.DividendAdjusted,
            HistoricalDataAdjustmentModeIds.SplitAndDividend => CorporateActionPriceBasis.SplitAndDividendAdjusted,
            _ => throw new InvalidOperationException($"The normalized Massive adjustment mode '{_normalizedAdjustmentMode}' is unsupported."),
        };
    }

    /// <summary>
    /// With a pinned snapshot its stored Sha256 is returned without touching disk; otherwise the
    /// store file for the ticker is hashed with SHA-256 as lowercase hex, so any byte change gives
    /// a new fingerprint.
    /// </summary>
    public CorporateActionSourceFingerprint CaptureCorporateActionSourceFingerprint(Symbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        // The identity text is "pinned:" plus the trimmed, upper-cased ticker on both paths, so
        // only the digest tells a pinned snapshot from a file.
        var sourceIdentity = $"pinned:{symbol.Ticker.Trim().ToUpperInvariant()}";
        // Compares the untrimmed ticker ordinally against the pinned one, so a differently cased
        // or padded ticker throws here.
        var pinned = AcquirePinnedSnapshot(symbol.Ticker);
        if (pinned is not null)
        {
            return new CorporateActionSourceFingerprint(
                sourceIdentity,
                pinned.Sha256);
        }

        // A missing store file surfaces as the FileStream's own exception, not as
        // InvalidDataException; FileShare.Read lets other readers open the file while it is
        // hashed.
        using var stream = new FileStream(
            _actionsStore.GetPath(symbol.Ticker),
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            FileOptions.SequentialScan);
        var digest = Convert.ToHexStringLower(SHA256.HashData(stream));
        return new CorporateActionSourceFingerprint(sourceIdentity, digest);
    }

    /// <summary>
    /// As an async iterator, all argument checks and snapshot loading run on the first
    /// MoveNextAsync, not when the method is called.
    /// </summary>
    public async IAsyncEnumerable<HistoricalCorporateAction> LoadCorporateActionsAsync(
        Symbol symbol,
        DateTime startUtc,
        DateTime endUtc,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Both bounds must carry DateTimeKind.Utc; Local or Unspecified values are rejected rather
        // than converted.
        if (startUtc.Kind != DateTimeKind.Utc || endUtc.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException("Corporate-action query windows must use UTC instants.");
        }
        // Equal bounds are allowed and select actions effective at exactly that instant.
        if (endUtc < startUtc)
        {
            throw new ArgumentException("Corporate-action query end must not precede its start.");
        }

        MassiveCorporateActionsSnapshot snapshot;
        try
        {
            // Pinned snapshot first, then the store; a null store result becomes
            // InvalidDataException, which the catch filter below does not rewrap.
            snapshot = AcquirePinnedSnapshot(symbol.Ticker)?.Snapshot ??
                _actionsStore.Load(symbol.Ticker) ??
                throw new InvalidDataException(
                    $"Massive corporate-action snapshot for '{symbol.Ticker}' was not found.");
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Read and JSON failures are rewrapped so callers handle one exception type for every
            // unusable snapshot.
            throw new InvalidDataException(
                $"Failed to read or deserialize Massive corporate-action snapshot '{symbol.Ticker}'.",
                exception);
        }

        // The whole list is built and validated before the first action is yielded, so a bad
        // record fails the query before any event is returned.
        var actions = BuildCorporateActions(
            snapshot,
            symbol,
            startUtc,
            endUtc,
            cancellationToken);

        foreach (var action in actions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return action;
        }
    }

    /// <summary>
    /// Validates the snapshot against the requested window and returns its split and cash-dividend
    /// events inside [startUtc, endUtc], both bounds inclusive.
    /// </summary>
    internal static IReadOnlyList<HistoricalCorporateAction> BuildCorporateActions(
        MassiveCorporateActionsSnapshot snapshot,
        Symbol symbol,
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken cancellationToken = default)
    {
        // The end of the window, as an exchange date, must not pass the date the snapshot is
        // observed through, or the list could silently miss later events.
        var observedThrough = ToExchangeDate(MassiveCorporateActionsStore.ComputeObservedThrough(
            snapshot,
            symbol.Ticker,
            HistoricalDataAdjustmentModeIds.None,
            true));
        var endDate = ToExchangeDate(endUtc);
        if (endDate > observedThrough)
        {
            throw new InvalidDataException(
                $"Massive corporate-action snapshot {symbol.Ticker} is covered through {observedThrough:yyyy-MM-dd}; " +
                $"the requested corporate-action window ends {endDate:yyyy-MM-dd}.");
        }

        // Both sections are checked whatever the loader's mode, because the event list always
        // carries splits and dividends.
        EnsureSnapshotCoversRequest(
            symbol.Ticker,
            ToExchangeDate(startUtc),
            MassiveCorporateActionsStore.GetCoveredFrom(snapshot, true),
            HistoricalDataAdjustmentModeIds.Split);
        EnsureSnapshotCoversRequest(
            symbol.Ticker,
            ToExchangeDate(startUtc),
            MassiveCorporateActionsStore.GetCoveredFrom(snapshot, false),
            HistoricalDataAdjustmentModeIds.Dividend);

        if (snapshot.Splits is null || snapshot.Dividends is null)
        {
            throw new InvalidDataException(
                $"Massive corporate-action snapshot '{symbol.Ticker}' does not contain the required split and dividend sections.");
        }

        // Splits and dividends land in one list so identifier uniqueness and ordering are checked
        // across both kinds.
        var actions = new List<HistoricalCorporateAction>(snapshot.Splits.Count + snapshot.Dividends.Count);
        foreach (var split in snapshot.Splits)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (split is null)
            {
                throw new InvalidDataException($"Massive split snapshot for '{symbol.Ticker}' contains a null record.");
            }

            // Records after the window's exchange end date are skipped before validation, so
            // malformed future records do not fail the query.
            if (split.ExecutionDate > endDate)
            {
                continue;
            }

            // Records up to the end date are validated even when they fall before the window
            // start, so an error anywhere in that span fails the whole query.
            if (!string.Equals(split.Ticker, symbol.Ticker, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(split.Id) ||
                split.ExecutionDate == default)
            {
                throw new InvalidDataException(
                    $"Massive split for '{symbol.Ticker}' on {split.ExecutionDate:yyyy-MM-dd} " +
                    "has a missing event ID, a mismatched ticker or a missing execution date.");
            }

            if (split.SplitFrom <= 0m || split.SplitTo <= 0m)
            {
                throw new InvalidDataException(
                    $"Massive split '{split.Id}' for '{symbol.Ticker}' has a non-positive split ratio.");
            }

            // The event takes effect at Eastern midnight of its execution date, such as 04:00 UTC
            // for a date in daylight-saving time and 05:00 UTC in winter.
            var effectiveAt = ToEasternUtc(split.ExecutionDate);
            // Compared as UTC instants, so an event at midnight Eastern on the start date is kept
            // only when startUtc is at or before that midnight.
            if (effectiveAt < startUtc || effectiveAt > endUtc)
            {
                continue;
            }

            // The ID is trimmed here, so the duplicate check below compares trimmed identifiers.
            actions.Add(new HistoricalSplitAction(
                split.Id.Trim(),
                symbol,
                effectiveAt,
                split.SplitFrom,
                split.SplitTo));
        }

        foreach (var dividend in snapshot.Dividends)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (dividend is null)
            {
                throw new InvalidDataException($"Massive dividend snapshot for '{symbol.Ticker}' contains a null record.");
            }

            if (dividend.ExDividendDate > endDate)
            {
                continue;
            }

            if (!string.Equals(dividend.Ticker, symbol.Ticker, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(dividend.Id) ||
                dividend.ExDividendDate == default)
            {
                throw new InvalidDataException(
                    $"Massive dividend for '{symbol.Ticker}' on {dividend.ExDividendDate:yyyy-MM-dd} " +
                    "has a missing event ID, a mismatched ticker or a missing ex-dividend date.");
            }

            // A pay date is required and may equal the ex-dividend date but not precede it.
            if (dividend.PayDate is not { } paymentDate || paymentDate < dividend.ExDividendDate)
            {
                throw new InvalidDataException(
                    $"Massive dividend '{dividend.Id}' for '{symbol.Ticker}' has no payment date or a payment date earlier than its ex-dividend date.");
            }

            if (dividend.CashAmount is not { } cashAmount || cashAmount <= 0m)
            {
                throw new InvalidDataException(
                    $"Massive dividend '{dividend.Id}' for '{symbol.Ticker}' has a non-positive cash amount.");
            }

            // The currency must become exactly three ASCII letters A to Z after trimming and
            // upper-casing; for example " usd" is accepted as "USD", while "US" or "U$D" are
            // rejected.
            var currency = dividend.Currency?.Trim().ToUpperInvariant();
            if (currency is null ||
                currency.Length != 3 ||
                currency.Any(static character => character is < 'A' or > 'Z'))
            {
                throw new InvalidDataException(
                    $"Massive dividend '{dividend.Id}' for '{symbol.Ticker}' has an unsupported currency.");
            }

            // The ex-dividend date sets the effective instant and decides membership in the
            // window; the pay date is converted the same way but not checked against the window.
            var effectiveAt = ToEasternUtc(dividend.ExDividendDate);
            if (effectiveAt < startUtc || effectiveAt > endUtc)
            {
                continue;
            }

            actions.Add(new HistoricalCashDividendAction(
                dividend.Id.Trim(),
                symbol,
                effectiveAt,
                ToEasternUtc(paymentDate),
                cashAmount,
                currency));
        }

        // Only actions inside the window are checked, and a split and a dividend sharing one ID
        // also count as duplicates.
        var duplicateEvent = actions
            .GroupBy(action => action.Id, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicateEvent is not null)
        {
            throw new InvalidDataException(
                $"Massive corporate-action snapshot '{symbol.Ticker}' contains duplicate event identifier '{duplicateEvent.Key}'.");
        }

        // Ordered by effective instant, then splits before dividends at the same instant, then by
        // ID ordinally, so equal inputs always produce the same sequence.
        return actions
            .OrderBy(action => action.EffectiveAtUtc)
            .ThenBy(action => action is HistoricalSplitAction ? 0 : 1)
            .ThenBy(action => action.Id, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Throws when the request starts before the section's coverage start; a request starting on
    /// that exact date passes.
    /// </summary>
    private static void EnsureSnapshotCoversRequest(
        string symbol,
        DateOnly requestedStart,
        DateOnly snapshotCoversFrom,
        string actionType)
    {
        if (requestedStart < snapshotCoversFrom)
        {
            throw new InvalidDataException(
                $"Massive corporate-action snapshot {symbol} covers {actionType} from {snapshotCoversFrom:yyyy-MM-dd}, " +
                $"but the request starts earlier on {requestedStart:yyyy-MM-dd}.");
        }
    }

    /// <summary>
    /// The Kind is set to Unspecified so the midnight value is read as Eastern wall-clock time, as
    /// the conversion requires for a non-local source zone.
    /// </summary>
    private static DateTime ToEasternUtc(DateOnly date)
        => TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(date.ToDateTime(TimeOnly.MinValue), DateTimeKind.Unspecified),
            s_easternTimeZone);

    /// <summary>
    /// Converts a UTC instant to its Eastern calendar date; for example 03:30 UTC in summer is
    /// 23:30 Eastern, so the result is the previous day.
    /// </summary>
    internal static DateOnly ToExchangeDate(DateTime utc)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(utc, s_easternTimeZone));

    /// <summary>
    /// Daily bars are dated by their stored timestamp with no zone conversion, while intraday bars
    /// use the Eastern date of their instant; see GetEffectiveDate.
    /// </summary>
    public IAsyncEnumerable<Bar> LoadDailyBarsAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
        => LoadAdjustedAsync(symbol.Ticker, _rawLoader.LoadDailyBarsAsync(
            symbol,
            startDate,
            endDate,
            cancellationToken), GetBarEffectiveDate, AdjustBar, cancellationToken);

    public IAsyncEnumerable<Bar> LoadMinuteBarsAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
        => LoadAdjustedAsync(symbol.Ticker, _rawLoader.LoadMinuteBarsAsync(
            symbol,
            startDate,
            endDate,
            cancellationToken), GetBarEffectiveDate, AdjustBar, cancellationToken);

    public IAsyncEnumerable<Bar> LoadSecondBarsAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
        => LoadAdjustedAsync(symbol.Ticker, _rawLoader.LoadSecondBarsAsync(
            symbol,
            startDate,
            endDate,
            cancellationToken), GetBarEffectiveDate, AdjustBar, cancellationToken);

    /// <summary>
    /// Same pipeline for any source timeframe; only bars with Timeframe.Daily are dated without a
    /// zone conversion.
    /// </summary>
    public IAsyncEnumerable<Bar> LoadSourceBarsAsync(
        Symbol symbol,
        Timeframe sourceTimeframe,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
        => LoadAdjustedAsync(symbol.Ticker, _rawLoader.LoadSourceBarsAsync(
            symbol,
            sourceTimeframe,
            startDate,
            endDate,
            cancellationToken), GetBarEffectiveDate, AdjustBar, cancellationToken);

    /// <summary>
    /// Ticks are dated by converting their timestamp from UTC to the Eastern date, and each one is
    /// rebuilt by AdjustTick.
    /// </summary>
    public IAsyncEnumerable<Tick> LoadTicksAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
        => LoadAdjustedAsync(symbol.Ticker, _rawLoader.LoadTicksAsync(
            symbol,
            startDate,
            endDate,
            cancellationToken), static tick => ToExchangeDate(tick.Timestamp), AdjustTick, cancellationToken);

    public IAsyncEnumerable<Tick> LoadTicksForReplayAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
        => LoadAdjustedAsync(symbol.Ticker, _rawLoader.LoadTicksForReplayAsync(
            symbol,
            startDate,
            endDate,
            cancellationToken), static tick => ToExchangeDate(tick.Timestamp), AdjustTick, cancellationToken);

    public IAsyncEnumerable<Tick> LoadTicksForBarConsolidationAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
        => LoadAdjustedAsync(symbol.Ticker, _rawLoader.LoadTicksForBarConsolidationAsync(
            symbol,
            startDate,
            endDate,
            cancellationToken), static tick => ToExchangeDate(tick.Timestamp), AdjustTick, cancellationToken);

    public IAsyncEnumerable<Tick> LoadTicksExactForBarConsolidationAsync(
        Symbol symbol,
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken cancellationToken = default)
        => LoadAdjustedAsync(symbol.Ticker, _rawLoader.LoadTicksExactForBarConsolidationAsync(
            symbol,
            startUtc,
            endUtc,
            cancellationToken), static tick => ToExchangeDate(tick.Timestamp), AdjustTick, cancellationToken);

    /// <summary>
    /// Adjusts a list already in memory; when bars exist and a refresh callback is set, the
    /// snapshot is refreshed for the first bar's date before the table is resolved.
    /// </summary>
    public async Task<List<Bar>> AdjustBarsAsync(
        string providerTicker,
        IReadOnlyList<Bar> rawBars,
        CancellationToken cancellationToken)
    {
        if (_prepareSnapshotAsync is not null && rawBars.Count > 0)
        {
            await _prepareSnapshotAsync(providerTicker, GetBarEffectiveDate(rawBars[0]), cancellationToken).ConfigureAwait(false);
        }

        // The table is resolved before the empty check, so in an adjusting mode a missing or
        // unreadable snapshot throws even for an empty list.
        var table = ResolveAdjustmentTable(providerTicker);
        if (rawBars.Count == 0)
        {
            return [];
        }

        var adjusted = new List<Bar>(rawBars.Count);
        // Bars that need no change are added as the same instances, so the result can share
        // objects with rawBars.
        foreach (var raw in rawBars)
        {
            cancellationToken.ThrowIfCancellationRequested();
            adjusted.Add(AdjustBar(raw, table));
        }

        return adjusted;
    }

    private static DateOnly GetBarEffectiveDate(Bar bar)
        => GetEffectiveDate(bar.Timestamp, bar.Timeframe == Timeframe.Daily);

    /// <summary>
    /// Daily bars take the calendar date of their timestamp as stored; other timestamps are turned
    /// into UTC first, with Local and Unspecified values treated as local time by ToUniversalTime,
    /// then mapped to the Eastern date.
    /// </summary>
    private static DateOnly GetEffectiveDate(DateTime timestamp, bool dateOnly)
    {
        if (!dateOnly)
        {
            var easternTimestamp = timestamp.Kind == DateTimeKind.Utc
                ? timestamp
                : timestamp.ToUniversalTime();
            return ToExchangeDate(easternTimestamp);
        }

        return DateOnly.FromDateTime(timestamp);
    }

    public bool HasData(Symbol symbol, Timeframe timeframe, DateTime date)
        => _rawLoader.HasData(symbol, timeframe, date);

    public (DateTime? Start, DateTime? End) GetAvailableDateRange(Symbol symbol, Timeframe timeframe)
        => _rawLoader.GetAvailableDateRange(symbol, timeframe);

    /// <summary>
    /// Returns null in mode None, which makes every adjustment an identity; otherwise builds a new
    /// table from the pinned or stored snapshot on each call.
    /// </summary>
    private AdjustmentTable? ResolveAdjustmentTable(string ticker)
    {
        if (_normalizedAdjustmentMode == HistoricalDataAdjustmentModeIds.None)
        {
            return null;
        }

        var pinned = AcquirePinnedSnapshot(ticker);
        if (pinned is not null)
        {
            // Built with the pinned snapshot's own ticker, which AcquirePinnedSnapshot has just
            // confirmed equals the requested one.
            return AdjustmentTable.Build(pinned.Snapshot, pinned.Ticker, _normalizedAdjustmentMode);
        }

        MassiveCorporateActionsSnapshot? snapshot;
        try
        {
            snapshot = _actionsStore.Load(ticker);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new InvalidDataException(
                $"Adjusted Massive data for mode '{_normalizedAdjustmentMode}' requires a corporate-action snapshot, " +
                $"but the snapshot for '{ticker}' could not be read or deserialized.",
                exception);
        }

        // A missing snapshot is an error in any adjusting mode rather than a silent fall back to
        // raw prices.
        if (snapshot is null)
        {
            throw new InvalidDataException(
                $"Adjusted Massive data for mode '{_normalizedAdjustmentMode}' requires a corporate-action snapshot, " +
                $"but no Old Seed on SSD snapshot exists for '{ticker}'. Set prerequisites.oldSeedOnSsdScript to " +
                "load_oldseed_on_ssd_snapshots.py and rerun WELVORO.Data, or set " +
                "DataSettings.Adjustments.Mode to None.");
        }

        return AdjustmentTable.Build(snapshot, ticker, _normalizedAdjustmentMode);
    }

    /// <summary>
    /// Returns the pinned snapshot, or null when none is pinned; a pinned snapshot for another
    /// ticker, compared ordinally and case-sensitively, throws instead of falling back to the
    /// store.
    /// </summary>
    private MassiveCorporateActionsStore.PinnedSnapshot? AcquirePinnedSnapshot(string ticker)
    {
        var pinned = _pinnedSnapshot;
        if (pinned is not null && !string.Equals(pinned.Ticker, ticker, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"The pinned corporate-action snapshot is for '{pinned.Ticker}', not '{ticker}'.");
        }

        return _pinnedSnapshot;
    }

    /// <summary>
    /// Daily bars look up factors by their stored date; the raw instance is returned unchanged when
    /// both price factor and volume scale are identities.
    /// </summary>
    private Bar AdjustBar(Bar raw, AdjustmentTable? table)
    {
        var adjustments = GetAdjustmentFactor(raw.Timestamp, table, includeSplits: true,
            raw.Timeframe == Timeframe.Daily);
        return adjustments.Factor == 1m && adjustments.Scale.IsIdentity
            ? raw
            : ScaleBar(raw, adjustments.Factor, adjustments.Scale);
    }

    /// <summary>
    /// Builds the volume scale from pricePreservingFactor over 1, so for example 2.5 becomes the
    /// rational 5/2.
    /// </summary>
    internal static Bar ScaleBarByFactor(Bar raw, decimal factor, decimal pricePreservingFactor)
        => ScaleBar(raw, factor, AdjustmentFactor.FromDecimals(pricePreservingFactor, 1m));

    /// <summary>
    /// Multiplies every price, including bid, ask and VWAP, by the factor and rescales volumes
    /// exactly; symbol, timestamp, timeframe, tick count and VolumeKind are copied unchanged.
    /// </summary>
    internal static Bar ScaleBar(Bar raw, decimal factor, AdjustmentFactor volumeScale)
    {
        ArgumentNullException.ThrowIfNull(raw);
        // Zero or negative factors are rejected, since they would zero or flip every price.
        if (factor <= 0m)
        {
            throw new InvalidDataException($"A corporate-action price factor must be positive, but was {factor}.");
        }

        var sourceBidAsk = raw.SourceBidAsk;
        // Bar, bid and ask volumes are rescaled in one call so all three share the single volume
        // scale that the new bar carries.
        long[] rawVolumes = sourceBidAsk is { } bidAskVolumes
            ? [raw.Volume, bidAskVolumes.BidVolume, bidAskVolumes.AskVolume]
            : [raw.Volume];
        var (volumes, adjustedVolumeScale) = AdjustVolumes(raw.VolumeScale, volumeScale, rawVolumes);

        BarBidAsk? adjustedBidAsk = null;
        if (sourceBidAsk is { } bidAsk)
        {
            adjustedBidAsk = new BarBidAsk(
                bidAsk.BidOpen * factor,
                bidAsk.BidHigh * factor,
                bidAsk.BidLow * factor,
                bidAsk.BidClose * factor,
                volumes[1],
                bidAsk.AskOpen * factor,
                bidAsk.AskHigh * factor,
                bidAsk.AskLow * factor,
                bidAsk.AskClose * factor,
                volumes[2]);
        }
        return new Bar(
            raw.Symbol,
            raw.Timestamp,
            raw.Open * factor,
            raw.High * factor,
            raw.Low * factor,
            raw.Close * factor,
            volumes[0],
            raw.Timeframe,
            raw.SourceTickCount,
            raw.VolumeWeightedAveragePrice * factor,
            adjustedBidAsk,
            adjustedVolumeScale)
        {
            VolumeKind = raw.VolumeKind,
        };
    }

    /// <summary>
    /// Prices are multiplied by the price factor and sizes rescaled by the split volume scale,
    /// keeping every other tick field.
    /// </summary>
    private Tick AdjustTick(Tick raw, AdjustmentTable? table)
    {
        var adjustments = GetAdjustmentFactor(raw.Timestamp, table, includeSplits: true, dateOnly: false);
        if (adjustments.Factor == 1m && adjustments.Scale.IsIdentity)
        {
            return raw;
        }

        var factor = adjustments.Factor;
        // Only quotes with both sides priced keep quote form; a missing side size falls back to
        // the tick's Size.
        if (raw.TickType == TickType.Quote && raw.BidPrice.HasValue && raw.AskPrice.HasValue)
        {
            // Array order is total, bid, ask, which is why the results feed FromRecordedQuote as
            // indexes 1, 2 and 0.
            var (quoteVolumes, quoteVolumeScale) = AdjustVolumes(
                raw.SizeScale,
                adjustments.Scale,
                [raw.Size, raw.BidSize ?? raw.Size, raw.AskSize ?? raw.Size]);
            return Tick.FromRecordedQuote(
                raw.Symbol,
                raw.Timestamp,
                raw.BidPrice.Value * factor,
                raw.AskPrice.Value * factor,
                quoteVolumes[1],
                quoteVolumes[2],
                quoteVolumes[0],
                raw.AggregateEndTimestamp,
                raw.SourceTickCount,
                quoteVolumeScale,
                raw.UpdatesHighLow,
                raw.UpdatesOpenClose,
                raw.UpdatesVolume).WithAdditionalIntradayPriceUpdates(
                    raw.AdditionalIntradayHighLow,
                    raw.AdditionalIntradayOpenClose);
        }

        // Trades and quotes lacking a side are rebuilt through Tick.Trade with their single size
        // rescaled.
        var (volumes, volumeScale) = AdjustVolumes(raw.SizeScale, adjustments.Scale, [raw.Size]);
        return Tick.Trade(
            raw.Symbol,
            raw.Timestamp,
            raw.Price * factor,
            volumes[0],
            raw.AggregateEndTimestamp,
            raw.SourceTickCount,
            raw.TradeConditions,
            raw.TradeCorrection,
            raw.TradeExchange,
            raw.TradeId,
            raw.TradeSequenceNumber,
            raw.SipTimestampNanoseconds,
            raw.ParticipantTimestampNanoseconds,
            raw.TrfTimestampNanoseconds,
            raw.UpdatesHighLow,
            raw.UpdatesOpenClose,
            raw.UpdatesVolume,
            volumeScale).WithAdditionalIntradayPriceUpdates(
                raw.AdditionalIntradayHighLow,
                raw.AdditionalIntradayOpenClose);
    }

    /// <summary>
    /// Returns the price factor as split factor times dividend factor and the volume scale from
    /// splits alone, since dividends change prices but not share counts.
    /// </summary>
    internal (decimal Factor, AdjustmentFactor Scale) GetAdjustmentFactor(
        DateTime timestampUtc,
        AdjustmentTable? table,
        bool includeSplits,
        bool dateOnly = false)
    {
        // A null table or mode None returns identities, so the raw bar or tick comes back
        // unchanged.
        if (table is null || _normalizedAdjustmentMode == HistoricalDataAdjustmentModeIds.None)
        {
            return (1m, AdjustmentFactor.Identity);
        }

        var effectiveDate = GetEffectiveDate(timestampUtc, dateOnly);
        // Both checks throw before any lookup: dates after the snapshot's effective-through date,
        // and dates before the start of any section the mode includes.
        table.EnsureNotPastEffectiveDate(effectiveDate);
        table.ExtendCoverage(effectiveDate, _normalizedAdjustmentMode);
        // AdjustBar and AdjustTick both pass includeSplits true, so the mode alone decides whether
        // splits apply.
        var adjustSplits = includeSplits && HistoricalDataAdjustmentModeIds.IncludesSplit(_normalizedAdjustmentMode);
        var splitFactor = adjustSplits ? table.GetSplitFactor(effectiveDate) : 1m;
        var dividendFactor = HistoricalDataAdjustmentModeIds.IncludesDividend(_normalizedAdjustmentMode)
            ? table.GetDividendFactor(effectiveDate)
            : 1m;

        try
        {
            // For example, a split factor of 0.5 and a dividend factor of 0.98 give a price factor
            // of 0.49; decimal overflow in this product is rethrown as InvalidDataException.
            var factor = splitFactor * dividendFactor;
            var volumeFactor = adjustSplits ? table.GetSplitVolumeFactor(effectiveDate) : AdjustmentFactor.Identity;
            return (factor, volumeFactor);
        }
        catch (OverflowException exception)
        {
            throw new InvalidDataException(
                $"The combined corporate-action adjustment factor overflowed at {timestampUtc}.",
                exception);
        }
    }

    /// <summary>
    /// Rescales non-negative volumes held as integers at a given scale (value over scale units) by
    /// an exact rational, returning new integers and the scale they use.
    /// </summary>
    private static (long[] Values, long Scale) AdjustVolumes(
        long scale,
        AdjustmentFactor factor,
        long[] values)
    {
        // A zero or negative scale or factor, or any negative volume, throws before any
        // arithmetic.
        if (scale <= 0 ||
            factor.Numerator.Sign <= 0 ||
            factor.Denominator.Sign <= 0 ||
            values.Any(static value => value < 0))
        {
            throw new InvalidDataException(
                "Historical market-data volume scale and adjustment must be positive, and volumes must not be negative.");
        }

        // The identity case returns the caller's own array and scale without copying.
        if (factor.IsIdentity)
        {
            return (values, scale);
        }

        var adjusted = new long[values.Length];
        for (var index = 0; index < values.Length; index++)
        {
            // Stays at the current scale while every value scales to an exact integer within
            // Int64; for example 100 at factor 2/1 gives 200. The first fractional or overflowing
            // result, such as 3 at 1/2, switches to the exact path.
            if (!factor.TryScale(values[index], out adjusted[index]))
            {
                return AdjustVolumesExactly(scale, factor, values, adjusted);
            }
        }

        return (adjusted, scale);
    }

    /// <summary>
    /// Restates every value at scale one billion, value times 1e9 times numerator over scale times
    /// denominator, then removes trailing zeros common to all values to find the coarsest shared
    /// scale.
    /// </summary>
    private static (long[] Values, long Scale) AdjustVolumesExactly(
        long scale,
        AdjustmentFactor factor,
        long[] values,
        long[] adjusted)
    {
        var targetScale = 1_000_000_000L;
        var numerator = targetScale * factor.Numerator;
        var denominator = scale * factor.Denominator;
        var exact = new BigInteger[values.Length];
        for (var index = 0; index < values.Length; index++)
        {
            // A remainder means even one billion sub-units cannot hold the result, so the data is
            // rejected instead of rounded.
            exact[index] = BigInteger.DivRem(values[index] * numerator, denominator, out var remainder);
            if (!remainder.IsZero)
            {
                throw new InvalidDataException(
                    $"An adjusted volume value cannot be represented exactly at volume scale {targetScale}.");
            }
        }

        // For example 3 at scale 1 with factor 1/2 gives 1,500,000,000 at scale 1e9, and stripping
        // zeros ends at 15 at scale 10, which is 1.5; zeros are stripped only while every value,
        // zeros included, is divisible by 10.
        while (targetScale > 1 && exact.All(static value => value % 10 == 0))
        {
            targetScale /= 10;
            for (var index = 0; index < exact.Length; index++)
            {
                exact[index] /= 10;
            }
        }

        for (var index = 0; index < exact.Length; index++)
        {
            if (exact[index] > long.MaxValue)
            {
                throw new InvalidDataException(
                    $"An adjusted volume value exceeds Int64 range at volume scale {targetScale}.");
            }

            // Writes into the array passed in, overwriting any results the fast path had already
            // stored there.
            adjusted[index] = (long)exact[index];
        }

        return (adjusted, targetScale);
    }

    /// <summary>
    /// Tries the market calendar's zone id first and falls back to the Windows id; if that also
    /// fails, FindSystemTimeZoneById throws.
    /// </summary>
    private static TimeZoneInfo ResolveEasternTimeZone()
    {
        if (TimeZoneInfo.TryFindSystemTimeZoneById(MassiveMarketCalendarBuilder.MarketTimeZoneId, out var iana))
        {
            return iana;
        }

        return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
    }

    /// <summary>
    /// Holds one ticker's split and dividend events sorted by exchange date, with the factor that
    /// applies before each event; a date's factor is the one stored on the first event strictly
    /// after it, and dates on or after the last event get 1.
    /// </summary>
    internal sealed class AdjustmentTable
    {
        private readonly DateOnly[] _splitDates;
        private readonly decimal[] _splitFactors;
        /// <summary>
        /// One slot longer than the split dates; the last slot is the identity for dates on or
        /// after every split.
        /// </summary>
        private readonly AdjustmentFactor[] _splitVolumeScales;
        private readonly DateOnly[] _dividendDates;
        /// <summary>
        /// One entry per distinct ex-dividend date; null where no record on that date carries a
        /// historical factor.
        /// </summary>
        private readonly decimal?[] _dividendFactors;
        private readonly string _ticker;

        /// <summary>
        /// Latest exchange date the table may adjust; later dates throw in
        /// EnsureNotPastEffectiveDate.
        /// </summary>
        public DateOnly EffectiveThrough { get; }
        public DateOnly SplitsCoveredFrom { get; }
        public DateOnly DividendsCoveredFrom { get; }

        private AdjustmentTable(
            DateOnly[] splitDates,
            decimal[] splitCumulativeFactors,
            AdjustmentFactor[] splitVolumeSuffixFactors,
            DateOnly[] dividendDates,
            decimal?[] dividendCumulativeFactors,
            string ticker,
            DateOnly effectiveThrough,
            DateOnly splitsCoveredFrom,
            DateOnly dividendsCoveredFrom)
        {
            _splitDates = splitDates;
            _splitFactors = splitCumulativeFactors;
            _splitVolumeScales = splitVolumeSuffixFactors;
            _dividendDates = dividendDates;
            _dividendFactors = dividendCumulativeFactors;
            _ticker = ticker;
            EffectiveThrough = effectiveThrough;
            SplitsCoveredFrom = splitsCoveredFrom;
            DividendsCoveredFrom = dividendsCoveredFrom;
        }

        /// <summary>
        /// Sections the mode excludes become empty and keep default coverage and cutoff dates, so
        /// they never constrain lookups.
        /// </summary>
        public static AdjustmentTable Build(
            MassiveCorporateActionsSnapshot snapshot,
            string ticker,
            string adjustmentMode)
        {
            ArgumentNullException.ThrowIfNull(snapshot);
            ArgumentException.ThrowIfNullOrWhiteSpace(ticker);

            var includeSplits = HistoricalDataAdjustmentModeIds.IncludesSplit(adjustmentMode);
            var includeDividends = HistoricalDataAdjustmentModeIds.IncludesDividend(adjustmentMode);
            var effectiveThrough = ToExchangeDate(
                MassiveCorporateActionsStore.ComputeObservedThrough(snapshot, ticker, adjustmentMode, false));
            var splitsCoveredFrom = includeSplits
                ? MassiveCorporateActionsStore.GetCoveredFrom(snapshot, true)
                : default;
            var dividendsCoveredFrom = includeDividends
                ? MassiveCorporateActionsStore.GetCoveredFrom(snapshot, false)
                : default;
            // Events after each section's covered-through date are dropped before validation, so
            // the table ignores them entirely.
            var splitCutoff = includeSplits
                ? ToExchangeDate(MassiveCorporateActionsStore.GetCoveredThrough(snapshot, true))
                : default;
            var dividendCutoff = includeDividends
                ? ToExchangeDate(MassiveCorporateActionsStore.GetCoveredThrough(snapshot, false))
                : default;

            IReadOnlyList<MassiveSplitRecord> splitSection = includeSplits
                ? snapshot.Splits ?? throw new InvalidDataException(
                    $"Massive corporate-action snapshot '{ticker}' does not contain the required split section.")
                : Array.Empty<MassiveSplitRecord>();
            IReadOnlyList<MassiveDividendRecord> dividendSection = includeDividends
                ? snapshot.Dividends ?? throw new InvalidDataException(
                    $"Massive corporate-action snapshot '{ticker}' does not contain the required dividend section.")
                : Array.Empty<MassiveDividendRecord>();

            // Sorting by date keeps the binary search valid; the ticker tie-break only fixes the
            // order among same-date records.
            var splits = splitSection
                .Select(record => record ?? throw new InvalidDataException(
                    $"Massive corporate-action snapshot '{ticker}' contains a null split record."))
                .Where(record => record.ExecutionDate <= splitCutoff)
                .OrderBy(static record => record.ExecutionDate)
                .ThenBy(static record => record.Ticker, StringComparer.Ordinal)
                .ToArray();

            foreach (var split in splits)
            {
                if (!string.Equals(split.Ticker, ticker, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        $"Massive split record for ticker '{split.Ticker}' does not belong to '{ticker}'.");
                }

                // Splits need a date, positive ratio parts, a positive historical factor and a
                // non-blank adjustment type; any failure rejects the whole table.
                if (split.ExecutionDate == default ||
                    split.SplitFrom <= 0m ||
                    split.SplitTo <= 0m ||
                    split.HistoricalAdjustmentFactor <= 0m ||
                    string.IsNullOrWhiteSpace(split.AdjustmentType))
                {
                    throw new InvalidDataException(
                        $"Massive split for '{ticker}' on {split.ExecutionDate:yyyy-MM-dd} has an invalid ratio, " +
                        "historical adjustment factor or adjustment type.");
                }
            }

            // Runs on the sorted array so same-date records are neighbours; equal factors on one
            // date are allowed.
            ValidateDistinctDates(
                splits,
                static record => record.ExecutionDate,
                static record => record.HistoricalAdjustmentFactor,
                ticker,
                HistoricalDataAdjustmentModeIds.Split);

            var dividends = dividendSection
                .Select(record => record ?? throw new InvalidDataException(
                    $"Massive corporate-action snapshot '{ticker}' contains a null dividend record."))
                .Where(record => record.ExDividendDate <= dividendCutoff)
                .OrderBy(static record => record.ExDividendDate)
                .ThenBy(static record => record.Ticker, StringComparer.Ordinal)
                .ToArray();

            foreach (var dividend in dividends)
            {
                if (!string.Equals(dividend.Ticker, ticker, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        $"Massive dividend record for ticker '{dividend.Ticker}' does not belong to '{ticker}'.");
                }

                // The pattern is <= 0m on a nullable factor, so a missing factor passes here and
                // throws only when a lookup reaches its date.
                if (dividend.ExDividendDate == default ||
                    dividend.HistoricalAdjustmentFactor is <= 0m)
                {
                    throw new InvalidDataException(
                        $"Massive dividend for '{ticker}' on {dividend.ExDividendDate:yyyy-MM-dd} has an invalid " +
                        "ex-dividend date or historical adjustment factor.");
                }
            }

            // Only dividends with a factor are compared, so a factorless record on a date with a
            // factor is not a conflict.
            ValidateDistinctDates(
                dividends.Where(static record => record.HistoricalAdjustmentFactor.HasValue).ToArray(),
                static record => record.ExDividendDate,
                static record => record.HistoricalAdjustmentFactor!.Value,
                ticker,
                HistoricalDataAdjustmentModeIds.Dividend);

            // GroupBy keeps first-appearance order, so the group keys stay ascending from the sort
            // above.
            var dividendGroups = dividends
                .GroupBy(static record => record.ExDividendDate)
                .ToArray();

            return new AdjustmentTable(
                splits.Select(static record => record.ExecutionDate).ToArray(),
                splits.Select(static record => record.HistoricalAdjustmentFactor).ToArray(),
                BuildSplitVolumeScales(splits),
                dividendGroups.Select(static group => group.Key).ToArray(),
                dividendGroups
                    .Select(static group => group
                        .FirstOrDefault(static record => record.HistoricalAdjustmentFactor.HasValue)?
                        .HistoricalAdjustmentFactor)
                    .ToArray(),
                ticker,
                effectiveThrough,
                splitsCoveredFrom,
                dividendsCoveredFrom);
        }

        /// <summary>
        /// Throws for any date after EffectiveThrough; that date itself is allowed.
        /// </summary>
        public void EnsureNotPastEffectiveDate(DateOnly date)
        {
            if (date > EffectiveThrough)
            {
                throw new InvalidDataException(
                    $"Massive corporate-action snapshot {_ticker} is covered through {EffectiveThrough:yyyy-MM-dd}; " +
                    $"required adjustment date is {date:yyyy-MM-dd}.");
            }
        }

        /// <summary>
        /// Throws when the date precedes the coverage start of a section the mode includes; nothing
        /// in the table changes.
        /// </summary>
        public void ExtendCoverage(DateOnly date, string adjustmentMode)
        {
            if (HistoricalDataAdjustmentModeIds.IncludesSplit(adjustmentMode))
            {
                EnsureSnapshotCoversRequest(
                    _ticker,
                    date,
                    SplitsCoveredFrom,
                    HistoricalDataAdjustmentModeIds.Split);
            }

            if (HistoricalDataAdjustmentModeIds.IncludesDividend(adjustmentMode))
            {
                EnsureSnapshotCoversRequest(
                    _ticker,
                    date,
                    DividendsCoveredFrom,
                    HistoricalDataAdjustmentModeIds.Dividend);
            }
        }

        /// <summary>
        /// Checks every dividend factor that a date in [requestedStart, requestedEnd] would use,
        /// from the start's index through the end's, capped at the last group because past it the
        /// factor is 1; for dates [D1, D2, D3] and a range from before D1 to between D1 and D2,
        /// groups 0 and 1 are checked.
        /// </summary>
        public void EnsureDividendCoverage(DateOnly requestedStart, DateOnly requestedEnd)
        {
            var lastIndex = Math.Min(GetIndex(_dividendDates, requestedEnd), _dividendDates.Length - 1);
            for (var index = GetIndex(_dividendDates, requestedStart); index <= lastIndex; index++)
            {
                RequireDividendFactor(index);
            }
        }

        /// <summary>Returns the historical split price factor that applies on the requested date.</summary>
        public decimal GetSplitFactor(DateOnly date)
            => GetPreviousCloseFactor(_splitDates, _splitFactors, date);

        /// <summary>
        /// Index runs from 0 to the split count, so the identity in the extra last slot serves
        /// dates on or after the final split, and an empty table returns that identity.
        /// </summary>
        public AdjustmentFactor GetSplitVolumeFactor(DateOnly date)
            => _splitVolumeScales[GetIndex(_splitDates, date)];

        /// <summary>Returns the historical cumulative dividend price factor that applies on the requested date.</summary>
        public decimal GetDividendFactor(DateOnly date)
        {
            // Past the last ex-dividend date there is no later event, so the factor is 1.
            var index = GetIndex(_dividendDates, date);
            if (index == _dividendDates.Length)
            {
                return 1m;
            }

            // A date whose group has no factor throws instead of being treated as unadjusted.
            return RequireDividendFactor(index);
        }

        private decimal RequireDividendFactor(int index)
        {
            var factor = _dividendFactors[index];
            if (!factor.HasValue)
            {
                throw new InvalidDataException(
                    $"Missing positive historical adjustment factor for '{_ticker}' on {_dividendDates[index]:yyyy-MM-dd}.");
            }

            return factor.GetValueOrDefault();
        }

        /// <summary>
        /// Compares only adjacent records, which detects every same-date conflict because callers
        /// pass records sorted by date.
        /// </summary>
        private static void ValidateDistinctDates<T>(
            IReadOnlyList<T> records,
            Func<T, DateOnly> dateSelector,
            Func<T, decimal> factorSelector,
            string ticker,
            string actionType)
        {
            for (var index = 1; index < records.Count; index++)
            {
                if (dateSelector(records[index]) == dateSelector(records[index - 1]) &&
                    factorSelector(records[index]) != factorSelector(records[index - 1]))
                {
                    throw new InvalidDataException(
                        $"Massive {actionType} records for '{ticker}' on {dateSelector(records[index]):yyyy-MM-dd} " +
                        "carry conflicting historical adjustment factors.");
                }
            }
        }

        private static AdjustmentFactor[] BuildSplitVolumeScales(
            IReadOnlyList<MassiveSplitRecord> splits)
        {
            // These are suffix products. scales[i] is the product of SplitTo/SplitFrom for split i
            // and every later split, counting same-date records once. The extra last slot is
            // identity, for dates on or after the final split. Example: ratios 2/1 then 3/1 give
            // [6, 3, 1], so a bar before both splits has its volume multiplied by 6.
            var scales = new AdjustmentFactor[splits.Count + 1];
            scales[^1] = AdjustmentFactor.Identity;
            for (var index = splits.Count - 1; index >= 0; index--)
            {
                var split = splits[index];
                // When the next record has the same date, its slot is copied, so only the last
                // record in sort order for that date contributes its ratio.
                scales[index] = index + 1 < splits.Count && splits[index + 1].ExecutionDate == split.ExecutionDate
                    ? scales[index + 1]
                    : AdjustmentFactor.FromDecimals(split.SplitTo, split.SplitFrom).Multiply(scales[index + 1]);
            }

            return scales;
        }

        /// <summary>
        /// The factor comes from the first event strictly after the date, so a bar dated on an
        /// execution date already counts as after that split.
        /// </summary>
        private static decimal GetPreviousCloseFactor(
            IReadOnlyList<DateOnly> eventDates,
            IReadOnlyList<decimal> cumulativeFactors,
            DateOnly date)
        {
            var index = GetIndex(eventDates, date);
            return index < cumulativeFactors.Count ? cumulativeFactors[index] : 1m;
        }

        /// <summary>
        /// Upper-bound binary search returning how many dates are on or before the given date,
        /// which is the index of the first later event; for dates [D1, D3], D2 gives 1 and D3 gives
        /// 2.
        /// </summary>
        private static int GetIndex(IReadOnlyList<DateOnly> eventDates, DateOnly date)
        {
            var low = 0;
            var high = eventDates.Count;
            while (low < high)
            {
                var middle = low + ((high - low) / 2);
                if (eventDates[middle] <= date)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }

            return low;
        }
    }

    /// <summary>
    /// Exact positive ratio of two BigIntegers, reduced by their greatest common divisor on
    /// construction, so equal ratios compare equal and 1/1 is recognized as identity.
    /// </summary>
    internal readonly record struct AdjustmentFactor
    {
        private static readonly AdjustmentFactor s_identity = new(BigInteger.One, BigInteger.One);

        private readonly BigInteger _numerator;
        private readonly BigInteger _denominator;

        private AdjustmentFactor(BigInteger numerator, BigInteger denominator)
        {
            var divisor = BigInteger.GreatestCommonDivisor(numerator, denominator);
            _numerator = numerator / divisor;
            _denominator = denominator / divisor;
        }

        public static AdjustmentFactor Identity => s_identity;

        public BigInteger Numerator => _numerator;

        public BigInteger Denominator => _denominator;

        public bool IsIdentity => Numerator.IsOne && Denominator.IsOne;

        /// <summary>
        /// A decimal is its 96-bit mantissa over 10 to the scale, so cross-multiplying the powers
        /// of ten gives an exact fraction; for example 1.5 over 1 becomes 15 over 10, reduced to
        /// 3/2.
        /// </summary>
        public static AdjustmentFactor FromDecimals(decimal numerator, decimal denominator)
        {
            if (numerator <= 0m || denominator <= 0m)
            {
                throw new InvalidDataException("Adjustment factor components must be positive.");
            }

            var (numeratorMantissa, numeratorScale) = Decompose(numerator);
            var (denominatorMantissa, denominatorScale) = Decompose(denominator);
            return new AdjustmentFactor(
                numeratorMantissa * BigInteger.Pow(10, denominatorScale),
                denominatorMantissa * BigInteger.Pow(10, numeratorScale));
        }

        /// <summary>
        /// Products of positive reduced fractions stay positive and are reduced again by the
        /// constructor.
        /// </summary>
        public AdjustmentFactor Multiply(AdjustmentFactor other)
            => new(Numerator * other.Numerator, Denominator * other.Denominator);

        /// <summary>
        /// Succeeds only when value times Numerator over Denominator is a whole number within
        /// Int64; a long times a long always fits in Int128, so the fast path cannot overflow.
        /// </summary>
        public bool TryScale(long value, out long scaled)
        {
            scaled = 0;
            if (Numerator <= long.MaxValue && Denominator <= long.MaxValue)
            {
                var (quotient, remainder) = Int128.DivRem((Int128)value * (long)Numerator, (long)Denominator);
                if (remainder != 0 || quotient > long.MaxValue)
                {
                    return false;
                }

                scaled = (long)quotient;
                return true;
            }

            // Ratios with a part beyond Int64 take the BigInteger path under the same exactness
            // and range test.
            var exactQuotient = BigInteger.DivRem(value * Numerator, Denominator, out var exactRemainder);
            if (!exactRemainder.IsZero || exactQuotient > long.MaxValue)
            {
                return false;
            }

            scaled = (long)exactQuotient;
            return true;
        }

        /// <summary>
        /// Reads the 96-bit integer from the first three words and the power-of-ten scale from bits
        /// 16 to 23 of the fourth; the sign bit is ignored because callers pass only positive
        /// values.
        /// </summary>
        private static (BigInteger Mantissa, int Scale) Decompose(decimal value)
        {
            Span<int> bits = stackalloc int[4];
            decimal.GetBits(value, bits);
            var mantissa = (new BigInteger((uint)bits[2]) << 64) +
                (new BigInteger((uint)bits[1]) << 32) +
                (uint)bits[0];
            return (mantissa, (bits[3] >> 16) & 0xFF);
        }
    }

    /// <summary>
    /// Forwards every logging call unchanged to the wrapped logger, so entries keep that logger's
    /// category and configuration.
    /// </summary>
    private sealed class LoggerAdapter<T> : ILogger<T>
    {
        private readonly ILogger _inner;

        public LoggerAdapter(ILogger inner) => _inner = inner;

        public IDisposable? BeginScope<TState>(TState state)
            where TState : notnull
            => _inner.BeginScope(state);

        public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => _inner.Log(logLevel, eventId, state, exception, formatter);
    }
}
