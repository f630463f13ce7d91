/*
 * Answers each quote request from the market's engine when one exists for the symbol's name, and
 * otherwise forwards it unchanged to the wrapped provider. For simulated symbols the clock's
 * current UTC time caps the request: it is passed to the bar builder and bounds every engine
 * lookup and time range here. EnumerateTimes is the shared core for streaming and expiry listing.
 * It walks the engine's trading days in 100 ms steps and yields only open steps whose spread or
 * bid tick changed. Symbol sets mixing both kinds merge results from both sources.
 */
using System.Diagnostics.CodeAnalysis;
using WELVORO.Simulation;

namespace App.Memory;

/// <summary>
/// Decorates a quote provider for a simulation market.
/// Symbols that belong to the simulated market get their quotes, bars and timestamps
/// from the simulated venue; all other requests are forwarded to the inner provider.
/// </summary>
internal sealed class SimulationQuoteSource : IQuoteProvider
{
    readonly IQuoteProvider _inner;
    readonly SimulationOrderFlowMarket _market;
    readonly TimeProvider _clock;

    public SimulationQuoteSource(IQuoteProvider inner, SimulationOrderFlowMarket market, TimeProvider? clock = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _market = market ?? throw new ArgumentNullException(nameof(market));
        // Injecting a TimeProvider lets callers fix "now"; without one the system clock is used.
        _clock = clock ?? TimeProvider.System;
    }

    public SimulationOrderFlowMarket Market => _market;

    internal bool TryGetEngine(SimulatedSymbol symbol, [NotNullWhen(true)] out SimulationOrderFlowEngine? engine)
        => _market.TryGetEngine(symbol.SymbolName, out engine);

    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    public Quote2? GetQuote(SimulatedSymbol symbol, DateTime time)
    {
        if (!TryGetEngine(symbol, out var engine))
            return _inner.GetQuote(symbol, time);

        // SpecifyKind only relabels the value, so a Local or Unspecified time is read as if
        // already UTC; a future time is then clamped to now.
        var requested = DateTime.SpecifyKind(time, DateTimeKind.Utc);
        var now = Now;
        var at = requested <= now ? requested : now;
        return engine.TryGetQuote(at, out var bid, out var ask, out var quoteTime)
            ? CreateQuote(symbol, quoteTime, bid, ask)
            : null;
    }

    public Bar2? GetTermQuote(SimulatedSymbol symbol, DateTime time, TimeSpan period)
    {
        if (!TryGetEngine(symbol, out var engine))
            return _inner.GetTermQuote(symbol, time, period);

        return BarBuilder.AggregateBar(engine, time, period, Now);
    }

    public void RefreshQuotes(SimulatedSymbol symbol, DateTime from, DateTime to)
    {
        if (!TryGetEngine(symbol, out var engine))
        {
            _inner.RefreshQuotes(symbol, from, to);
            return;
        }

        BarBuilder.PrefetchTradingDays(engine, from, to, Now);
    }

    public async IAsyncEnumerable<Quote2> StreamQuotes(
        SimulatedSymbol symbol,
        DateTime from,
        DateTime to,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (!TryGetEngine(symbol, out var engine))
        {
            await foreach (var point in _inner.StreamQuotes(symbol, from, to, cancellationToken).ConfigureAwait(false))
                yield return point;

            yield break;
        }

        var start = DateTime.SpecifyKind(from, DateTimeKind.Utc);
        var end = DateTime.SpecifyKind(to, DateTimeKind.Utc);
        var now = Now;
        int count = 0;
        // EnumerateTimes yields times after its from and up to its to, so shifting both bounds
        // back one tick makes this range start-inclusive and end-exclusive, capped at now.
        foreach (var timestamp in EnumerateTimes(engine, start.AddTicks(-1), (end <= now ? end : now).AddTicks(-1)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Skips anything before start and any step where the engine has no quote.
            if (timestamp < start || !engine.TryGetQuote(timestamp, out var bid, out var ask))
                continue;

            yield return CreateQuote(symbol, timestamp, bid, ask);
            // After every 4096 yielded quotes the loop yields to the scheduler, so a long run of
            // synchronous work does not hold the thread.
            if ((++count % 4096) == 0)
                await System.Threading.Tasks.Task.Yield();
        }
    }

    public IReadOnlyList<DateTime> GetExpiryDates(IReadOnlyCollection<SimulatedSymbol> symbols, DateTime from, DateTime to)
    {
        // Both lists start null and are created only when needed; if no symbol has an engine, the
        // original collection goes to the inner provider untouched.
        List<SimulationOrderFlowEngine>? engines = null;
        List<SimulatedSymbol>? legacy = null;
        foreach (var symbol in symbols)
        {
            if (TryGetEngine(symbol, out var engine))
                (engines ??= []).Add(engine);
            else
                (legacy ??= []).Add(symbol);
        }

        if (engines is null)
            return _inner.GetExpiryDates(symbols, from, to);

        // SortedSet removes duplicates and keeps ascending order across engines and the inner
        // provider.
        var result = new SortedSet<DateTime>();
        if (legacy is not null)
            foreach (var timestamp in _inner.GetExpiryDates(legacy, from, to))
                result.Add(timestamp);

        var start = DateTime.SpecifyKind(from, DateTimeKind.Utc);
        var end = DateTime.SpecifyKind(to, DateTimeKind.Utc);
        var now = Now;
        if (end > now)
            end = now;

        foreach (var engine in engines)
            foreach (var timestamp in EnumerateTimes(engine, start, end))
                result.Add(timestamp);

        return [.. result];
    }

    public DateTime? GetNextExpiry(IReadOnlyCollection<SimulatedSymbol> symbols, DateTime time)
    {
        // The inner provider is always queried, even when every symbol is simulated.
        var legacy = _inner.GetNextExpiry(symbols, time);
        if (!symbols.Any(IsSimulated))
            return legacy;

        var start = DateTime.SpecifyKind(time, DateTimeKind.Utc);
        // Truncating to a multiple of 1,000,000 ticks (100 ms) and adding 100 ms gives the next
        // step boundary strictly after time: 12:00:00.250 becomes 12:00:00.300, and 12:00:00.200
        // also becomes 12:00:00.300.
        var latestClosed = new DateTime(start.Ticks - (start.Ticks % 1_000_000L), DateTimeKind.Utc).AddMilliseconds(100);
        // Returns whichever of the inner result and the step boundary comes first.
        return legacy.HasValue && legacy.Value < latestClosed ? legacy : latestClosed;
    }

    internal static IEnumerable<DateTime> EnumerateTimes(SimulationOrderFlowEngine engine, DateTime from, DateTime to)
    {
        if (to <= from)
            yield break;

        long fromMs = new DateTimeOffset(from).ToUnixTimeMilliseconds();
        long toMs = new DateTimeOffset(to).ToUnixTimeMilliseconds();
        // Adding a tick makes a day that begins exactly at to count as overlapping.
        using var dates = SimulationOrderFlowEngine.TradingDatesOverlapping(from, to.AddTicks(1)).GetEnumerator();
        while (dates.MoveNext())
        {
            var day = engine.GetDay(dates.Current);
            var plan = day.Plan;
            if (!plan.HasOpenSteps)
                continue;

            // Converts the millisecond bounds to step indexes relative to the day's start and
            // clamps them to the open range; with StartMs 0, fromMs 250 and toMs 1000, first is at
            // least 2 and last at most 9.
            int first = (int)Math.Max(plan.FirstOpenStep, Math.Floor((fromMs - plan.StartMs) / 100d));
            int last = (int)Math.Min(plan.LastOpenStep, Math.Floor((toMs - plan.StartMs) / 100d) - 1);
            if (last < first)
                continue;

            for (int step = Math.Max(0, first); step <= last; step++)
            {
                if (!plan.IsOpenAt(step))
                    continue;
                // Repeats of the previous step's spread and bid tick are skipped, so only changes
                // are reported; the first open step always passes.
                if (step > plan.FirstOpenStep && day.StepSpread[step] == day.StepSpread[step - 1] && day.StepBidTick[step] == day.StepBidTick[step - 1])
                    continue;

                long timestampMs = day.StepStartMs(step);
                // The exact millisecond filter keeps timestamps after fromMs and up to toMs.
                if (timestampMs > fromMs && timestampMs <= toMs)
                    yield return DateTimeOffset.FromUnixTimeMilliseconds(timestampMs).UtcDateTime;
            }
        }
    }

    private static Quote2 CreateQuote(SimulatedSymbol symbol, DateTime time, decimal bid, decimal ask)
        => new(DateTime.SpecifyKind(time, DateTimeKind.Utc), (bid + ask) / 2m, bid, ask, symbol.ToScaledInteger(bid), symbol.ToScaledInteger(ask));

    private bool IsSimulated(SimulatedSymbol symbol)
        => TryGetEngine(symbol, out _);
}
