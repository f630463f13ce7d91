/*
 * Serves trade prints and depth snapshots for symbols that the seeded simulated market knows,
 * through the order-flow history source contract. Each public read first looks up the symbol's
 * engine and returns nothing (or null from Describe) for unknown symbols. It then converts the
 * bounds to UTC, clamps the end to the injected clock, and hands off to a lazy iterator that walks
 * the trading dates overlapping the window. Trades streams each day's prints. Books replays the
 * day's step plan and thins snapshots to at most one per minimum interval.
 */
using System.Runtime.CompilerServices;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using Localization;

namespace WELVORO.Simulation;
/// <summary>
/// Cost-free simulation measurement rails: prints and depth come from the deterministic,
/// seeded tape (<see cref="SimulationOrderFlowMarket"/>), so an audit can measure the
/// microstructure edge without a market-data subscription. This remains a thesis/audit rail
/// only; it is not a real-price strategy, a PAPER fill, or evidence of profitability.
/// Satisfies <see cref="IOrderFlowHistorySource"/>.
/// </summary>
public sealed class SimulationOrderFlowHistorySource : IOrderFlowHistorySource
{
    /// <summary>
    /// Fixed lower bound that Describe reports as both the served start and the audit coverage
    /// start; both ends are the clock's current time.
    /// </summary>
    private static readonly DateTime UnknownWindowStart = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly SimulationOrderFlowMarket market;
    private readonly TimeProvider clock;

    /// <summary>
    /// With no clock the system time is used, and with no mode a string-table entry is used; the
    /// seed is passed through unchanged, including null.
    /// </summary>
    public SimulationOrderFlowHistorySource(TimeProvider? clock = null, string? mode = null, int? sessionSeed = null)
    {
        this.clock = clock ?? TimeProvider.System;
        market = new SimulationOrderFlowMarket(mode ?? StringTable.StringAt5(), sessionSeed);
    }

    public static SimulationOrderFlowHistorySource ForSession(SimulationVenueOptions simulation, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(simulation);
        return new SimulationOrderFlowHistorySource(clock, simulation.Mode, simulation.Seed);
    }

    public string ProviderId => "simulation";

    /// <summary>Actual tick grids exist for the seeded universe; absent scenarios are NO-DATA.</summary>
    public bool CanServe(string symbol) => market.TryGetEngine(symbol, out _);

    public OrderFlowSourceInfo? Describe(string symbol)
    {
        // An unknown symbol gives null rather than an exception, matching CanServe.
        if (!market.TryGetEngine(symbol, out var engine))
            return null;
        var now = Now;
        return new OrderFlowSourceInfo(
            ProviderId,
            engine.Contract.Symbol,
            engine.Contract.TickSize,
            TickGridVerified: true,
            ServedStartUtc: UnknownWindowStart,
            ServedEndUtc: now,
            AuditCoverageStartUtc: UnknownWindowStart,
            AuditCoverageEndUtc: now,
            MaxWindowMinutes: 60,
            AuditCoverageStatus:
                $"Cost-free simulation audit rails for a synthetic {engine.Contract.Product.Description}; the admitted parameter scenario is labelled per trade (simulation/study-v{SimulationOrderFlowMarket.TapeSchemaVersion}/seed {engine.MarketSeed}) and the window evidence-quality label flags thesis/audit rails (research-grade) vs RTH live paper evidence — measurement rails, not real prices, PAPER fills, or profitability evidence");
    }

    public IEnumerable<TradePrint> ReadTrades(string symbol, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default)
    {
        if (!market.TryGetEngine(symbol, out var engine))
            return [];
        var from = EnsureUtc(fromUtc);
        var to = MinUtc(EnsureUtc(toUtc), Now); // clamp to the clock: the session is generated to the clock, not designed beyond it
        return Trades(engine, from, to, cancellationToken);
    }

    public IEnumerable<DepthSnapshot> ReadBooks(
        string symbol,
        DateTime fromUtc,
        DateTime toUtc,
        int maxLevels,
        TimeSpan minInterval,
        CancellationToken cancellationToken = default)
    {
        if (!market.TryGetEngine(symbol, out var engine))
            return [];
        // A non-positive level count returns an empty result before any date is walked.
        if (maxLevels <= 0)
            return [];
        var from = EnsureUtc(fromUtc);
        var to = MinUtc(EnsureUtc(toUtc), Now);
        return Books(engine, from, to, maxLevels, minInterval, cancellationToken);
    }

    private static IEnumerable<TradePrint> Trades(
        SimulationOrderFlowEngine engine, DateTime from, DateTime to, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Because this is an iterator, nothing here runs until enumeration, while the symbol check
        // and UTC clamping in ReadTrades run at call time. An empty or inverted window yields
        // nothing.
        if (to <= from)
            yield break;
        var count = 0;
        foreach (var date in SimulationOrderFlowEngine.TradingDatesOverlapping(from, to))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var day = engine.GetDay(date);
            // Dates for which the engine produces no day are skipped.
            if (day == null)
                continue;
            foreach (var print in day.ReadPrints(from, to, 0L))
            {
                // Masking with 4095 checks the token once every 4096 prints, for example at counts
                // 4096 and 8192.
                if ((++count & 4095) == 0)
                    cancellationToken.ThrowIfCancellationRequested();
                yield return print;
            }
        }
    }

    private static IEnumerable<DepthSnapshot> Books(
        SimulationOrderFlowEngine engine, DateTime from, DateTime to, int maxLevels, TimeSpan minInterval,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (to <= from)
            yield break;
        // The spacing is floored at 100 ms: 50 ms becomes 100, and 1.5 s stays 1500.
        var minMs = Math.Max(100L, (long)minInterval.TotalMilliseconds);
        var fromMs = new DateTimeOffset(from).ToUnixTimeMilliseconds();
        var toMs = new DateTimeOffset(to).ToUnixTimeMilliseconds();
        // At most 60 levels are requested, whatever the caller asks for.
        var levels = Math.Min(maxLevels, 60);
        // Sequence numbers start at 1 and keep rising across days.
        var sequence = 0L;
        foreach (var date in SimulationOrderFlowEngine.TradingDatesOverlapping(from, to))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var day = engine.GetDay(date);
            if (day == null || !day.Plan.HasOpenSteps)
                continue;
            // Starts one step before the first 100 ms boundary at or after fromMs, never below 0.
            // An offset of 1050 ms gives ceil(10.5) - 1 = 10, and 1000 ms gives 9.
            var firstStep = (int)Math.Max(0d, Math.Ceiling((fromMs - day.StartMs) / 100d) - 1d);
            if (firstStep >= day.Plan.StepCount)
                continue;
            var replay = day.CreateReplay(firstStep);
            var count = 0;
            while (replay.AdvanceStep())
            {
                // AdvanceStep has just completed a step, so the count minus one is that step's
                // index.
                var step = replay.CompletedSteps - 1;
                if ((++count & 1023) == 0)
                    cancellationToken.ThrowIfCancellationRequested();
                var startMs = day.StepStartMs(step);
                // Steps before fromMs still advance the replay but are not emitted; the first step
                // at or past toMs ends the day.
                if (startMs >= toMs)
                    break;
                if (startMs < fromMs)
                    continue;
                // emit at most one book per stride: the last step of each window
                var emit = true;
                // Thinning only applies when this step and the next both satisfy A; any other step
                // is emitted. A step is kept when the next step falls into a different minMs
                // bucket measured from fromMs. With fromMs 0 and minMs 500, the step at 400 is
                // kept (buckets 0 and 1) and the step at 300 is dropped. If the next step reaches
                // toMs, the current step is always kept.
                if (day.Plan.A(step) && step + 1 < day.Plan.StepCount && day.Plan.A(step + 1))
                {
                    var nextMs = startMs + 100L;
                    if (nextMs < toMs)
                        emit = (nextMs - fromMs) / minMs != (startMs - fromMs) / minMs;
                }
                if (!emit)
                    continue;
                yield return replay.BuildDepthSnapshot(0L, levels, startMs, ++sequence);
            }
        }
    }

    /// <summary>
    /// Reads the injected clock, so a fixed TimeProvider pins both the clamping and what Describe
    /// reports.
    /// </summary>
    private DateTime Now => clock.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Values that are not UTC go through ToUniversalTime, which treats Unspecified values as local
    /// time.
    /// </summary>
    private static DateTime EnsureUtc(DateTime value)
        => value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value.ToUniversalTime(), DateTimeKind.Utc);

    private static DateTime MinUtc(DateTime a, DateTime b) => a < b ? a : b;
}
