/*
 * Supplies bars and ticks for a simulated market from one of three sources, tried in a fixed order
 * on every load: a file-backed replay loader, then an order-flow engine for the ticker, then a
 * seeded synthetic price generator. The constructor decides which sources exist. Replay mode
 * creates the file loader and no order-flow market, and every other mode does the reverse.
 * Order-flow output is cut off at the injected clock's current time, while replay and synthetic
 * output are not. Synthetic instruments are created lazily under a lock and cached, and they get
 * ids in the order they are first requested.
 */
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using App.Memory;
using Microsoft.Extensions.Logging;

namespace WELVORO.Simulation;

/// <summary>
/// Deterministic <see cref="IDataLoader"/> for the simulation execution venue.
/// Depending on the configured mode, bars and ticks are read from a recorded
/// replay folder, synthesized from the calibrated order-flow engine of
/// <see cref="SimulationOrderFlowMarket"/> for the symbols it supports, or
/// generated from a seeded synthetic price model for every other instrument.
/// Nothing here touches a live broker or the network.
/// </summary>
public sealed class SimulationDataLoader : IDataLoader, IDataLoaderCacheIdentity
{
    /// <summary>
    /// Cache of synthetic instruments keyed by symbol.ToString(), ignoring case. Only GetInstrument
    /// fills it, and only while holding _initializationLock. Its count supplies the next symbol id.
    /// </summary>
    private readonly Dictionary<string, SimulatedSymbol> _instruments =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly SyntheticPriceGenerator _priceGenerator;
    private readonly IDataLoader? _marketDataLoader;
    private readonly ILogger<SimulationDataLoader>? _logger;
    /// <summary>
    /// Keyed ordinally by SymbolName, but GetInstrument looks up the trimmed, upper-cased ticker,
    /// so only contracts stored under that exact form are found.
    /// </summary>
    private readonly IReadOnlyDictionary<string, WELVORO.Core.LiveBroker.SimulationInstrumentContract> _recordedInstrumentContracts;
    private readonly string _cacheIdentity;
    private readonly object _initializationLock = new();
    private readonly SimulationOrderFlowMarket? _orderFlowMarket;
    private readonly TimeProvider _timeProvider;

    public SimulationDataLoader(
        WELVORO.Core.LiveBroker.SimulationMarketDataOptions options,
        ILogger<SimulationDataLoader>? logger = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(options, nameof(options));
        // Every field below comes from the normalized options, and the raw options object is not
        // read again.
        var normalizedOptions = options.Normalize();
        _recordedInstrumentContracts = normalizedOptions.Instruments.ToDictionary(static contract => contract.SymbolName, StringComparer.Ordinal);
        _priceGenerator = new SyntheticPriceGenerator(normalizedOptions.Mode, normalizedOptions.Seed, normalizedOptions.StartTimeUtc);
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The order-flow market is null exactly when the mode is replay, so the order-flow
        // branches in the load methods only run in the other modes.
        _orderFlowMarket = string.Equals(normalizedOptions.Mode, WELVORO.Core.LiveBroker.SimulationModeIds.Replay, StringComparison.OrdinalIgnoreCase)
            ? null
            : new SimulationOrderFlowMarket(normalizedOptions.Mode, normalizedOptions.Seed);
        // A blank or whitespace replay folder fails here at construction with
        // InvalidOperationException rather than on the first load.
        if (string.Equals(normalizedOptions.Mode, WELVORO.Core.LiveBroker.SimulationModeIds.Replay, StringComparison.OrdinalIgnoreCase))
        {
            _marketDataLoader = string.IsNullOrWhiteSpace(normalizedOptions.ReplayDataFolder)
                ? throw new InvalidOperationException("The selected simulation market data mode requires a replay data folder.")
                : new FileDataLoader(normalizedOptions.ReplayDataFolder, marketFolderOverride: normalizedOptions.ReplayMarketFolder);
        }

        // If the file loader implements the cache-identity interface, its identity is reused.
        // Otherwise mode and seed are used, e.g. mode m with seed 7 gives
        // "sim:mode=m:seed=7:start=" followed by the round-trip ("O") form of the start time.
        var cacheIdentityPart = _marketDataLoader is IDataLoaderCacheIdentity identity
            ? identity.CacheIdentity
            : $"mode={normalizedOptions.Mode}:seed={normalizedOptions.Seed}";
        _cacheIdentity = $"sim:{cacheIdentityPart}:start={normalizedOptions.StartTimeUtc:O}";
    }

    public string CacheIdentity => _cacheIdentity;

    public async IAsyncEnumerable<Bar> LoadDailyBarsAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Replay data is forwarded unchanged and the method ends, so neither the order-flow path
        // nor the synthetic path is reached.
        if (_marketDataLoader is not null)
        {
            await foreach (var externalBar in _marketDataLoader.LoadDailyBarsAsync(symbol, startDate, endDate, cancellationToken))
            {
                yield return externalBar;
            }

            yield break;
        }

        if (TryGetSymbolOrderFlowEngine(symbol, out var orderFlowEngine))
        {
            foreach (var bar in SynthesizeDailyBarsFromOrderFlow(
                orderFlowEngine,
                symbol,
                startDate,
                endDate,
                cancellationToken))
            {
                yield return bar;
            }

            yield break;
        }

        SimulatedSymbol instrument = GetInstrument(symbol);
        // One bar per calendar day, with both ends inclusive and the time of day dropped. For
        // example, a start of 3 Jan 15:00 and an end of 5 Jan 09:00 give bars for 3, 4 and 5 Jan,
        // each relabelled as UTC before being built.
        for (DateTime date = startDate.Date; date <= endDate.Date; date = date.AddDays(1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            Bar2 candle = _priceGenerator.BuildBar(instrument, DateTime.SpecifyKind(date, DateTimeKind.Utc), TimeSpan.FromDays(1));
            yield return new Bar(symbol, candle.TimestampUtc, candle.Open, candle.High, candle.Low, candle.Close, candle.Volume, Timeframe.Daily);
            // Yields control after each generated bar so a long synthetic range does not run
            // synchronously on the caller.
            await Task.Yield();
        }
    }

    public async IAsyncEnumerable<Bar> LoadMinuteBarsAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (_marketDataLoader is not null)
        {
            await foreach (var externalBar in _marketDataLoader.LoadMinuteBarsAsync(symbol, startDate, endDate, cancellationToken))
            {
                yield return externalBar;
            }

            yield break;
        }

        if (TryGetSymbolOrderFlowEngine(symbol, out var orderFlowEngine))
        {
            // The end bound is exclusive and set one minute past endDate's minute, so the minute
            // containing endDate is included. For example, an endDate of 10:05:30 becomes 10:06,
            // and the last bar starts at 10:05.
            foreach (var bar in SynthesizeBarsFromOrderFlow(
                orderFlowEngine,
                symbol,
                TruncateToMinuteUtc(startDate),
                TruncateToMinuteUtc(endDate).AddMinutes(1),
                TimeSpan.FromMinutes(1),
                Timeframe.Minute,
                cancellationToken))
            {
                yield return bar;
            }

            yield break;
        }

        SimulatedSymbol instrument = GetInstrument(symbol);
        var minuteStart = TruncateToMinuteUtc(startDate);
        // Same inclusive-end rule as the order-flow branch: an end of 10:05:30 gives minutes up to
        // and including 10:05.
        var minuteEnd = TruncateToMinuteUtc(endDate).AddMinutes(1);
        for (DateTime minute = minuteStart; minute < minuteEnd; minute = minute.AddMinutes(1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            Bar2 candle = _priceGenerator.BuildBar(instrument, minute, TimeSpan.FromMinutes(1));
            yield return new Bar(symbol, candle.TimestampUtc, candle.Open, candle.High, candle.Low, candle.Close, candle.Volume, Timeframe.Minute);
            await Task.Yield();
        }
    }

    public async IAsyncEnumerable<Bar> LoadSecondBarsAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (_marketDataLoader is not null)
        {
            await foreach (var externalBar in _marketDataLoader.LoadSecondBarsAsync(symbol, startDate, endDate, cancellationToken))
            {
                yield return externalBar;
            }

            yield break;
        }

        if (TryGetSymbolOrderFlowEngine(symbol, out var orderFlowEngine))
        {
            // endDate is relabelled as UTC, truncated to its second and extended by one second,
            // giving an exclusive end that still includes endDate's own second.
            foreach (var bar in SynthesizeBarsFromOrderFlow(
                orderFlowEngine,
                symbol,
                TruncateToSecondUtc(startDate),
                TruncateToSecondUtc(DateTime.SpecifyKind(endDate, DateTimeKind.Utc)).AddSeconds(1),
                TimeSpan.FromSeconds(1),
                Timeframe.Second,
                cancellationToken))
            {
                yield return bar;
            }

            yield break;
        }

        SimulatedSymbol instrument = GetInstrument(symbol);
        var startSecond = TruncateToSecondUtc(startDate);
        var endUtc = DateTime.SpecifyKind(endDate, DateTimeKind.Utc);
        // The start is truncated but the end is compared untruncated and inclusively. For example,
        // a start of 10:00:00.7 and an end of 10:00:02.5 give bars at 10:00:00, :01 and :02.
        for (DateTime second = startSecond; second <= endUtc; second = second.AddSeconds(1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            Bar2 candle = _priceGenerator.BuildBar(instrument, second, TimeSpan.FromSeconds(1));
            // Second bars carry a trailing count of 1, which the synthetic minute and daily bars
            // do not pass.
            yield return new Bar(symbol, candle.TimestampUtc, candle.Open, candle.High, candle.Low, candle.Close, candle.Volume, Timeframe.Second, 1L);
            await Task.Yield();
        }
    }

    public async IAsyncEnumerable<Tick> LoadTicksAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (_marketDataLoader is not null)
        {
            await foreach (var externalTick in _marketDataLoader.LoadTicksAsync(symbol, startDate, endDate, cancellationToken))
            {
                yield return externalTick;
            }

            yield break;
        }

        if (!TryGetSymbolOrderFlowEngine(symbol, out var engine))
        {
            SimulatedSymbol instrument = GetInstrument(symbol);
            // The quote range runs up to midnight after endDate's date, so the whole end day is
            // covered. The start is not truncated, so quotes step from the exact start time in
            // one-second increments.
            var quoteEnd = DateTime.SpecifyKind(endDate, DateTimeKind.Utc).Date.AddDays(1);
            for (var utcCursor = DateTime.SpecifyKind(startDate, DateTimeKind.Utc); utcCursor < quoteEnd; utcCursor = utcCursor.AddSeconds(1))
            {
                cancellationToken.ThrowIfCancellationRequested();
                Quote2 synthesized = _priceGenerator.BuildQuote(instrument, utcCursor);
                // Synthetic quotes always report a size of 1 on both sides.
                yield return Tick.Quote(
                    symbol,
                    synthesized.TimestampUtc,
                    synthesized.Bid,
                    synthesized.Ask,
                    bidSize: 1L,
                    askSize: 1L);
                await Task.Yield();
            }

            yield break;
        }

        var utcStart = DateTime.SpecifyKind(startDate, DateTimeKind.Utc);
        // The order-flow tick window ends at midnight after endDate but is clamped to the current
        // clock time below, so no prints later than now are read.
        var utcEnd = DateTime.SpecifyKind(endDate, DateTimeKind.Utc).Date.AddDays(1);
        var nowUtc = _timeProvider.GetUtcNow().UtcDateTime;
        if (utcEnd > nowUtc)
        {
            utcEnd = nowUtc;
        }

        var emitted = 0;
        // Days for which the engine returns null are skipped without error.
        foreach (var date in SimulationOrderFlowEngine.TradingDatesOverlapping(utcStart, utcEnd))
        {
            var day = engine.GetDay(date);
            if (day is null)
            {
                continue;
            }

            foreach (var print in day.ReadPrints(utcStart, utcEnd))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var timestamp = DateTimeOffset.FromUnixTimeMilliseconds(print.TimestampUnixMilliseconds).UtcDateTime;
                var trade = Tick.Trade(symbol, timestamp, print.Price, print.Size).WithAggressor(print.Aggressor);
                yield return trade;
                emitted = emitted + 1;
                // Yields control only once every 8192 trades, so dense tick days are not slowed by
                // a yield per print.
                if ((emitted % 8192) != 0)
                {
                    continue;
                }

                await Task.Yield();
            }
        }
    }

    public bool HasData(Symbol symbol, Timeframe timeframe, DateTime date)
    {
        // Without a replay loader, any symbol, timeframe and date is reported as having data.
        return _marketDataLoader?.HasData(symbol, timeframe, date) ?? true;
    }

    public (DateTime? Start, DateTime? End) GetAvailableDateRange(Symbol symbol, Timeframe timeframe)
    {
        // Synthesized data claims a fixed range from 1 Jan 2020 to 31 Dec 2030 UTC.
        return _marketDataLoader?.GetAvailableDateRange(symbol, timeframe)
            ?? (new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc), new DateTime(2030, 12, 31, 0, 0, 0, DateTimeKind.Utc));
    }

    /// <summary>
    /// Resolves the order-flow engine for a symbol. Returns false when no
    /// order-flow market is configured or it has no engine for the ticker.
    /// </summary>
    private bool TryGetSymbolOrderFlowEngine(Symbol symbol, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SimulationOrderFlowEngine? engine)
    {
        engine = null;
        // The out value is reset first so it is defined as null when no order-flow market exists.
        return _orderFlowMarket is not null && _orderFlowMarket.TryGetEngine(symbol.Ticker, out engine);
    }

    private IEnumerable<Bar> SynthesizeBarsFromOrderFlow(
        SimulationOrderFlowEngine engine,
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        TimeSpan barDuration,
        Timeframe timeframe,
        CancellationToken cancellationToken)
    {
        var nowUtc = _timeProvider.GetUtcNow().UtcDateTime;
        // Floors now to a multiple of the bar length counted from DateTime's zero tick. For
        // example, at 10:05:42 with one-minute bars the boundary is 10:05:00, so the unfinished
        // 10:05 bar is excluded.
        var lastBarBoundary = new DateTime(nowUtc.Ticks - (nowUtc.Ticks % barDuration.Ticks), DateTimeKind.Utc);
        var windowEnd = endDate;
        if (windowEnd > lastBarBoundary)
        {
            windowEnd = lastBarBoundary;
        }

        // An empty window, or a start at or after the boundary, yields nothing and skips the
        // prefetch.
        if (windowEnd <= startDate)
        {
            yield break;
        }

        // Trading days are prefetched for the whole window before the per-day loop reads them.
        BarBuilder.PrefetchTradingDays(engine, startDate, windowEnd, nowUtc);
        foreach (var date in SimulationOrderFlowEngine.TradingDatesOverlapping(startDate, windowEnd))
        {
            var summary = engine.GetSummary(date);
            if (summary is null)
            {
                continue;
            }

            // Each slice is the overlap of the session with the requested window.
            var sliceStart = summary.SessionStartUtc > startDate ? summary.SessionStartUtc : startDate;
            var sliceEnd = summary.SessionEndUtc < windowEnd ? summary.SessionEndUtc : windowEnd;
            // Minute bars come straight from the precomputed per-minute summaries, and other
            // durations go through BarBuilder aggregation below.
            if (barDuration == TimeSpan.FromMinutes(1))
            {
                var tickSize = summary.TickSize;
                var sessionStart = summary.SessionStartUtc;
                // The starting index is clamped to 0 when sliceStart falls before the session.
                // Minute i begins at sessionStart plus i minutes, and its tick-valued prices are
                // multiplied by the tick size.
                for (var minuteIndex = Math.Max(0, summary.MinuteIndexAt(sliceStart)); minuteIndex < summary.Minutes.Length; minuteIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var minute = summary.Minutes[minuteIndex];
                    var minuteStart = sessionStart.AddMinutes(minuteIndex);
                    if (minuteStart >= sliceEnd)
                    {
                        break;
                    }

                    // Minutes with no trades produce no bar, so the minute output can have gaps.
                    if (!minute.HasTrades)
                    {
                        continue;
                    }

                    yield return new Bar(
                        symbol,
                        minuteStart,
                        minute.OpenTick * tickSize,
                        minute.HighTick * tickSize,
                        minute.LowTick * tickSize,
                        minute.CloseTick * tickSize,
                        minute.Volume,
                        timeframe,
                        minute.TradeCount);
                }

                continue;
            }

            // Windows are stepped from sliceStart itself, not from a bar-aligned time, and windows
            // for which AggregateBar returns no bar are skipped.
            for (DateTime windowStart = sliceStart; windowStart < sliceEnd; windowStart += barDuration)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var aggregated = BarBuilder.AggregateBar(engine, windowStart, barDuration, nowUtc);
                if (aggregated is not { } candle)
                {
                    continue;
                }

                yield return new Bar(
                    symbol,
                    candle.TimestampUtc,
                    candle.Open,
                    candle.High,
                    candle.Low,
                    candle.Close,
                    candle.Volume,
                    timeframe,
                    1L);
            }
        }
    }

    private IEnumerable<Bar> SynthesizeDailyBarsFromOrderFlow(
        SimulationOrderFlowEngine engine,
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken)
    {
        var nowUtc = _timeProvider.GetUtcNow().UtcDateTime;
        var sessionDates = new List<DateOnly>();
        // Collects the trading dates in the inclusive range whose session has already started by
        // the current clock time.
        for (var date = DateOnly.FromDateTime(startDate.Date); date <= DateOnly.FromDateTime(endDate.Date); date = date.AddDays(1))
        {
            if (SimulationOrderFlowEngine.IsTradingDate(date) && GetSessionStartUtc(date) < nowUtc)
            {
                sessionDates.Add(date);
            }
        }

        // Summaries for all collected dates are prefetched together before the loop reads them one
        // by one.
        engine.PrefetchSummaries(sessionDates, cancellationToken);
        foreach (var date in sessionDates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var summary = engine.GetSummary(date);
            if (summary is null)
            {
                continue;
            }

            // The whole session is aggregated into one bar.
            var aggregated = BarBuilder.AggregateBar(engine, summary.SessionStartUtc, summary.SessionEndUtc - summary.SessionStartUtc, nowUtc);
            if (aggregated is { } candle)
            {
                // The daily bar is stamped at midnight UTC of the date, not at the session start.
                yield return new Bar(
                    symbol,
                    date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
                    candle.Open,
                    candle.High,
                    candle.Low,
                    candle.Close,
                    candle.Volume,
                    Timeframe.Daily);
            }
        }
    }

    private static DateTime GetSessionStartUtc(DateOnly date)
    {
        // Delegates to the shared session calendar, the same one used by the date filter above.
        return CmeGlobexSession.GetSessionStartUtc(date);
    }

    private SimulatedSymbol GetInstrument(Symbol symbol)
    {
        lock (_initializationLock)
        {
            // The cache key is the full symbol string, while the contract lookup below uses only
            // the ticker.
            var key = symbol.ToString();
            if (_instruments.TryGetValue(key, out var existing))
            {
                return existing;
            }

            // A recorded contract is tried first. Next, if an order-flow market exists, an
            // order-flow contract is tried. Otherwise InvalidDataException is thrown.
            if (!_recordedInstrumentContracts.TryGetValue(symbol.Ticker.Trim().ToUpperInvariant(), out var contract)
                && (_orderFlowMarket is null || !SimulationOrderFlowInstruments.TryCreateInstrumentContract(symbol.Ticker, null, out contract)))
            {
                throw new InvalidDataException("No simulation instrument contract is defined for '" + symbol.Ticker + "'.");
            }

            // The id is the cache size plus one, so the first instrument gets 1 and the second
            // gets 2, depending on the order of first requests.
            var instrument = _priceGenerator.CreateInstrument(contract, _instruments.Count + 1);
            _instruments[key] = instrument;
            _logger?.LogDebug("Registered simulation instrument {Symbol} as symbol id {SymbolId}", symbol, instrument.SymbolId);
            return instrument;
        }
    }

    private static DateTime TruncateToMinuteUtc(DateTime dateTime)
    {
        var utc = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
        // Drops seconds and sub-second ticks. The kind is only relabelled as UTC and no time-zone
        // conversion takes place.
        return new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, 0, DateTimeKind.Utc);
    }

    private static DateTime TruncateToSecondUtc(DateTime dateTime)
    {
        var utc = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
        // Removes the sub-second remainder of the tick count, so 10:00:00.7 becomes 10:00:00.
        return new DateTime(utc.Ticks - (utc.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
    }
}
