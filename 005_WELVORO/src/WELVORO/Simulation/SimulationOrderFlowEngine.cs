/*
 * Builds synthetic order flow for one contract and market seed, one trading day at a time. Each
 * day's open price comes from summing seeded normal daily log returns between a fixed anchor date
 * and that day. GenerateDay runs an order book simulator step by step, recording the best bid
 * tick, the spread and periodic checkpoints for each step, and then builds minute bars into a
 * summary. Full days and summaries sit in two separate LRU lists that share one lock, and per-date
 * Lazy guards make concurrent requests for the same date share a single generation. A bounded
 * static table hands out one engine per symbol and seed.
 */
using System.Collections.Concurrent;
using WELVORO.Core.Futures;
using App.Memory;
using Localization;

namespace WELVORO.Simulation;

/// <summary>
/// Synthetic daily order flow: LRU cache of full days, LRU cache of lightweight
/// summaries, shared per symbol and seed.
/// </summary>
public sealed partial class SimulationOrderFlowEngine
{
    public const int DefaultCachedDays = 3;
    public const int DefaultCachedSummaries = 400;
    /// <summary>
    /// Upper bound on Shared; GetShared evicts entries in the order they were first added (a lookup
    /// does not refresh them) until the count is back within it.
    /// </summary>
    public const int MaxSharedEngines = 8;

    /// <summary>
    /// The book is checkpointed every 1200 steps, so a 3000-step session gets checkpoints at steps
    /// 0, 1200 and 2400.
    /// </summary>
    private const int CheckpointInterval = 1200;

    private static readonly ConcurrentDictionary<(string Symbol, int Seed), SimulationOrderFlowEngine> Shared = new();
    private static readonly ConcurrentQueue<(string Symbol, int Seed)> SharedOrder = new();

    /// <summary>
    /// Guards both LRU lists and their index dictionaries, which must always change together.
    /// </summary>
    private readonly object _cacheLock = new();
    /// <summary>
    /// The most recently used day is at the head. The dictionary below maps a date to its node so
    /// that a hit can be moved to the front without scanning the list.
    /// </summary>
    private readonly LinkedList<(DateOnly Date, SimulationOrderFlowDay Day)> _cachedDays = new();
    private readonly Dictionary<DateOnly, LinkedListNode<(DateOnly Date, SimulationOrderFlowDay Day)>> _dayNodes = new();
    private readonly LinkedList<(DateOnly Date, SimulationOrderFlowDaySummary Summary)> _cachedSummaries = new();
    private readonly Dictionary<DateOnly, LinkedListNode<(DateOnly Date, SimulationOrderFlowDaySummary Summary)>> _summaryNodes = new();
    /// <summary>
    /// Holds one Lazy per date only while that date is being generated through GetDay.
    /// </summary>
    private readonly ConcurrentDictionary<DateOnly, Lazy<SimulationOrderFlowDay>> _generationGuards = new();
    /// <summary>
    /// Grows without bound, with one entry for each date whose open price has been requested.
    /// </summary>
    private readonly ConcurrentDictionary<DateOnly, decimal> _openPriceCache = new();

    private readonly int _maxCachedDays;
    private readonly int _maxCachedSummaries;
    /// <summary>
    /// Mixes the seed with a hash of a string-table prefix plus the contract's DailyPathKey;
    /// DailyReturn draws every day's return from this key.
    /// </summary>
    private readonly ulong _dailyPathKey;
    private readonly SimulationOrderFlowContract _contract;
    private readonly int _seed;

    public SimulationOrderFlowEngine(
        SimulationOrderFlowContract contract,
        int marketSeed,
        int cachedDays = DefaultCachedDays,
        int cachedSummaries = DefaultCachedSummaries)
    {
        _contract = contract ?? throw new ArgumentNullException(nameof(contract));
        _seed = marketSeed;
        // Both sizes are clamped to at least one, so a newly inserted entry is not evicted by its
        // own insertion.
        _maxCachedDays = Math.Max(1, cachedDays);
        _maxCachedSummaries = Math.Max(1, cachedSummaries);
        _dailyPathKey = SimulationOrderFlowInstruments.MixSeed(
            (uint)marketSeed,
            (uint)SimulationOrderFlowInstruments.Fnv1aHash(StringTable.StringAt1() + contract.DailyPathKey));
    }

    public SimulationOrderFlowContract Contract => _contract;
    public int MarketSeed => _seed;

    /// <summary>Shared engine per symbol and seed.</summary>
    public static SimulationOrderFlowEngine GetShared(SimulationOrderFlowContract contract, int marketSeed)
    {
        // Only the symbol and seed form the key, so a later contract with the same symbol and seed
        // receives the engine built from the first contract.
        var key = (contract.Symbol, marketSeed);
        if (Shared.TryGetValue(key, out var existing))
            return existing;

        var engine = Shared.GetOrAdd(key, _ => new SimulationOrderFlowEngine(contract, marketSeed));

        if (!SharedOrder.Contains(key))
            SharedOrder.Enqueue(key);

        // Dequeues the oldest keys until the count fits. The key being returned is skipped, so the
        // caller's engine is not removed by this call; evicted engines stay usable by whoever
        // already holds them.
        while (Shared.Count > MaxSharedEngines && SharedOrder.TryDequeue(out var evict))
        {
            if (evict != key)
                Shared.TryRemove(evict, out _);
        }

        return engine;
    }

    /// <summary>
    /// A unit draw u gives 4.5 + 2.5u; for example, u = 0.4 gives 5.5.
    /// </summary>
    internal static double DeriveVolatility(int seed) =>
        4.5 + 2.5 * SimulatedSession.NextUnitDouble((ulong)seed ^ 2779057935ul);

    public static bool IsTradingDate(DateOnly date)
    {
        var dow = date.DayOfWeek;
        if (dow is DayOfWeek.Saturday or DayOfWeek.Sunday)
            return false;
        // Only a holiday of kind Closed on the equity-index calendar removes a weekday; other
        // holiday kinds still count as trading days.
        var holiday = CmeHolidayCalendar.Find(CmeProductGroup.EquityIndex, date);
        return holiday is null || holiday.Kind != CmeHolidayKind.Closed;
    }

    public static DateOnly NextTradingDate(DateOnly date)
    {
        var next = date.AddDays(1);
        while (!IsTradingDate(next))
            next = next.AddDays(1);
        return next;
    }

    public static DateOnly PreviousTradingDate(DateOnly date)
    {
        var prev = date.AddDays(-1);
        while (!IsTradingDate(prev))
            prev = prev.AddDays(-1);
        return prev;
    }

    public decimal GetOpenPrice(DateOnly tradingDate) =>
        _openPriceCache.GetOrAdd(tradingDate, ComputeOpenPrice);

    /// <summary>
    /// Walks day by day from the anchor date to the target date, so the cost grows linearly with
    /// the distance between them. DailyReturn(d) moves the price from the previous trading date's
    /// open to d's open.
    /// </summary>
    private decimal ComputeOpenPrice(DateOnly date)
    {
        var log = 0.0;
        var tick = _contract.TickSize;
        var cursor = SimulationOrderFlowInstruments.AnchorTradingDate;
        // Before the anchor, the returns of trading days after the target up to and including the
        // anchor are subtracted. With an anchor on Wednesday and a target on Monday, log = -(r_Tue
        // + r_Wed).
        if (date < cursor)
        {
            var stepBack = date;
            while (stepBack < cursor)
            {
                stepBack = stepBack.AddDays(1);
                if (!IsTradingDate(stepBack))
                    continue;
                log -= DailyReturn(stepBack);
            }
        }
        else
        {
            // After the anchor, returns are added up to and including the target. With an anchor
            // on Wednesday and a target on Friday, log = r_Thu + r_Fri.
            var walk = cursor;
            while (walk < date)
            {
                walk = walk.AddDays(1);
                if (!IsTradingDate(walk))
                    continue;
                log += DailyReturn(walk);
            }
        }

        var open = (decimal)((double)_contract.AnchorPrice * Math.Exp(log));
        // Snaps to the nearest tick with a one-tick floor. With a tick of 0.25, 4012.37 / 0.25 =
        // 16049.48, which rounds to 16049, giving 4012.25.
        return Math.Max(tick, decimal.Round(open / tick, 0, MidpointRounding.AwayFromZero) * tick);
    }

    private double DailyReturn(DateOnly date)
    {
        var u = SimulatedSession.NextUnitDouble(
            SimulationOrderFlowInstruments.MixSeed(_dailyPathKey, (ulong)date.DayNumber));
        // The clamp keeps u away from 0 and 1, where the inverse normal CDF diverges. The standard
        // normal draw is then scaled by the product's DailyReturnSd.
        return _contract.Product.DailyReturnSd * NormalTable.InverseNormalCdf(Math.Clamp(u, 1e-12, 0.999999999999));
    }

    public SimulationOrderFlowDay? GetDay(DateOnly tradingDate)
    {
        if (!IsTradingDate(tradingDate))
            return null;

        lock (_cacheLock)
        {
            if (_dayNodes.TryGetValue(tradingDate, out var node))
            {
                _cachedDays.Remove(node);
                _cachedDays.AddFirst(node);
                return node.Value.Day;
            }
        }

        // ExecutionAndPublication makes concurrent callers for the same date share one GenerateDay
        // run.
        var guard = _generationGuards.GetOrAdd(
            tradingDate,
            _ => new Lazy<SimulationOrderFlowDay>(() => GenerateDay(tradingDate), LazyThreadSafetyMode.ExecutionAndPublication));
        SimulationOrderFlowDay day;
        try
        {
            day = guard.Value;
        }
        finally
        {
            // Removes the guard only while it is still mapped to this same Lazy. Because removal
            // happens in finally, a thrown exception is not left cached, and a later call retries
            // generation.
            _generationGuards.TryRemove(new KeyValuePair<DateOnly, Lazy<SimulationOrderFlowDay>>(tradingDate, guard));
        }
        lock (_cacheLock)
        {
            // Another thread may have inserted this date between the two locks; its cached day is
            // returned instead of inserting a duplicate.
            if (_dayNodes.TryGetValue(tradingDate, out var node))
                return node.Value.Day;

            _dayNodes[tradingDate] = _cachedDays.AddFirst((tradingDate, day));
            while (_cachedDays.Count > _maxCachedDays)
            {
                var last = _cachedDays.Last!;
                _cachedDays.RemoveLast();
                _dayNodes.Remove(last.Value.Date);
            }

            // The summary is cached as well, so GetSummary can still hit after the full day has
            // been evicted from the smaller day cache.
            CacheSummary(tradingDate, day.Summary);
        }

        return day;
    }

    public SimulationOrderFlowDaySummary? GetSummary(DateOnly tradingDate)
    {
        if (!IsTradingDate(tradingDate))
            return null;

        lock (_cacheLock)
        {
            if (_summaryNodes.TryGetValue(tradingDate, out var node))
            {
                _cachedSummaries.Remove(node);
                _cachedSummaries.AddFirst(node);
                return node.Value.Summary;
            }
        }

        // On a miss, the full day is generated through GetDay, which caches both the day and its
        // summary.
        var day = GetDay(tradingDate);
        return day?.Summary;
    }

    public void PrefetchSummaries(IEnumerable<DateOnly> tradingDates, CancellationToken cancellationToken = default)
    {
        List<DateOnly> pending;
        lock (_cacheLock)
        {
            // Filtering runs under the lock because it reads _summaryNodes; the input sequence is
            // enumerated while the lock is held.
            pending = tradingDates
                .Where(IsTradingDate)
                .Distinct()
                .Where(d => !_summaryNodes.ContainsKey(d))
                .ToList();
        }

        // Zero or one pending date goes through GetSummary sequentially, which also caches the
        // full day.
        if (pending.Count <= 1)
        {
            foreach (var date in pending)
            {
                GetSummary(date);
            }

            return;
        }

        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2),
            CancellationToken = cancellationToken,
        };

        // Each worker calls GenerateDay directly, bypassing the day cache and the generation
        // guards, so only the summaries are kept. Cancellation surfaces as
        // OperationCanceledException from Parallel.ForEach.
        Parallel.ForEach(pending, options, date =>
        {
            var summary = GenerateDay(date).Summary;
            lock (_cacheLock)
            {
                CacheSummary(date, summary);
            }
        });
    }

    /// <summary>
    /// Callers must hold _cacheLock. If the date is already present, the existing summary is kept
    /// and only moved to the front, and the new one is discarded.
    /// </summary>
    private void CacheSummary(DateOnly date, SimulationOrderFlowDaySummary summary)
    {
        if (_summaryNodes.TryGetValue(date, out var node))
        {
            _cachedSummaries.Remove(node);
            _cachedSummaries.AddFirst(node);
            return;
        }

        _summaryNodes[date] = _cachedSummaries.AddFirst((date, summary));
        while (_cachedSummaries.Count > _maxCachedSummaries)
        {
            var last = _cachedSummaries.Last!;
            _cachedSummaries.RemoveLast();
            _summaryNodes.Remove(last.Value.Date);
        }
    }

    public SimulationOrderFlowDay GenerateDay(DateOnly tradingDate)
    {
        // Unlike GetDay and GetSummary, which return null for a non-trading date, this method
        // throws.
        if (!IsTradingDate(tradingDate))
            throw new ArgumentException(
                $"{StringTable.StringAt3()}{tradingDate.ToString(StringTable.StringAt2())}",
                nameof(tradingDate));

        var open = GetOpenPrice(tradingDate);
        // Both this day's open and the next trading date's open are passed into the session state.
        var nextOpen = GetOpenPrice(NextTradingDate(tradingDate));
        var state = SimulatedSession.Create(_contract, tradingDate, open, nextOpen, _seed);
        var book = new OrderBookSimulator2(state);
        var events = new EventBuffer(EstimateExpectedTicks(state));
        var bidTicks = new int[state.StepCount];
        var spreads = new byte[state.StepCount];
        // Sized as ceil(StepCount / 1200) + 1. For 3000 steps that is 4 slots; only 3 get filled,
        // and Array.Resize then trims the array.
        var checkpoints = new BookState[(state.StepCount + CheckpointInterval - 1) / CheckpointInterval + 1];
        var count = 0;

        for (var step = 0; step < state.StepCount; step++)
        {
            // The checkpoint is taken before the step advances, so checkpoint k holds the book at
            // the start of step k × 1200.
            if (step % CheckpointInterval == 0 && count < checkpoints.Length)
                checkpoints[count++] = book.CreateCheckpoint();
            book.AdvanceStep(events);
            bidTicks[step] = book.BestBidTick;
            // The spread is measured in ticks and capped at 255 so that it fits in a byte.
            spreads[step] = (byte)Math.Min(255, book.BestAskTick - book.BestBidTick);
        }

        Array.Resize(ref checkpoints, count);
        events.Trim();
        var bars = BuildMinuteBars(state, events);
        var summary = new SimulationOrderFlowDaySummary(
            tradingDate,
            DateTimeOffset.FromUnixTimeMilliseconds(state.StartMs).UtcDateTime,
            DateTimeOffset.FromUnixTimeMilliseconds(state.EndMs).UtcDateTime,
            _contract.TickSize,
            bars);
        return new SimulationOrderFlowDay(_contract, state, events, bidTicks, spreads, checkpoints, summary);
    }

    private static int EstimateExpectedTicks(SimulatedSession state)
    {
        var raw = 0.0;
        var baseRates = state.MinuteBaseRate;
        for (var i = 0; i < baseRates.Length; i++)
            raw += baseRates[i] * 0.55 * state.ProductRateScale * 60.0 * 1.6;
        return (int)Math.Clamp(raw, 1024, 4_000_000);
    }

    public static DateOnly? SessionDateContaining(DateTime utc)
    {
        var tradingDate = CmeGlobexSession.GetTradingDate(utc);
        var start = CmeGlobexSession.GetSessionStartUtc(tradingDate);
        var end = CmeGlobexSession.GetSessionEndUtc(tradingDate);
        // Returns a date only when utc lies in the half-open range from session start to session
        // end and that date is a trading date.
        if (utc < start || utc >= end)
            return null;
        return IsTradingDate(tradingDate) ? tradingDate : null;
    }

    public bool TryGetQuote(DateTime utc, out decimal bid, out decimal ask) =>
        TryGetQuote(utc, out bid, out ask, out _);

    public bool TryGetQuote(DateTime utc, out decimal bid, out decimal ask, out DateTime quoteTimestampUtc)
    {
        bid = ask = 0;
        quoteTimestampUtc = default;
        var lookup = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        var tradingDate = CmeGlobexSession.GetTradingDate(lookup);
        // Walks back up to 15 calendar dates from utc's session date and returns the first one
        // that yields a quote; sessions that start after the lookup time are skipped.
        for (var lookback = 0; lookback < 15; lookback++, tradingDate = tradingDate.AddDays(-1))
        {
            if (CmeGlobexSession.GetSessionStartUtc(tradingDate) > lookup)
                continue;
            var day = GetDay(tradingDate);
            if (day is null)
                continue;
            var lookupMs = new DateTimeOffset(lookup).ToUnixTimeMilliseconds();
            // If no quote exists at that step, the loop moves on to an earlier date.
            if (!day.TryGetStepQuote(day.StepIndexAt(lookupMs), out var bidTick, out var askTick, out var stateMs))
                continue;
            bid = bidTick * _contract.TickSize;
            ask = askTick * _contract.TickSize;
            // While the market is open, the timestamp is the lookup time itself; otherwise it is
            // the time of the step state the quote came from.
            quoteTimestampUtc = IsMarketOpen(lookup)
                ? lookup
                : DateTimeOffset.FromUnixTimeMilliseconds(stateMs).UtcDateTime;
            return true;
        }

        return false;
    }

    public static bool IsMarketOpen(DateTime utc) =>
        CmeTradingHoursDefinitions.IsOpen(CmeProductGroup.EquityIndex, utc);

    public static IEnumerable<DateOnly> TradingDatesOverlapping(DateTime fromUtc, DateTime toUtc)
    {
        if (toUtc <= fromUtc)
            yield break;

        // Starts one trading date earlier because the previous session may still be running at
        // fromUtc.
        var date = PreviousTradingDate(CmeGlobexSession.GetTradingDate(fromUtc));
        // The loop stops at the first session starting at or after toUtc, or after 20,000
        // iterations at most.
        for (var guard = 0; guard < 20_000; guard++)
        {
            if (CmeGlobexSession.GetSessionStartUtc(date) >= toUtc)
                yield break;
            // A session is yielded when its end is after fromUtc, which is a half-open overlap
            // test.
            if (CmeGlobexSession.GetSessionEndUtc(date) > fromUtc)
                yield return date;
            date = NextTradingDate(date);
        }
    }
}
