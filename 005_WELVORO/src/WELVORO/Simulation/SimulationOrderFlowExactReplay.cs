/*
 * Holds one simulated trading day: the session plan, every trade print, the per-step best bid tick
 * and spread, book checkpoints and a per-minute summary. Prints are stored with timestamps as
 * millisecond offsets from the plan's start, and steps are fixed 100 ms slices. Time lookups
 * therefore convert UTC times into these offsets before searching or dividing. Quotes are read
 * from the per-step arrays without running the simulator, while CreateReplay hands the day to
 * SimulationReplay to rebuild the book from a checkpoint.
 */
using WELVORO.Core.MarketData;
using App.Memory;

namespace WELVORO.Simulation;

public sealed class SimulationOrderFlowDaySummary
{
    internal SimulationOrderFlowDaySummary(
        DateOnly tradingDate,
        DateTime sessionStartUtc,
        DateTime sessionEndUtc,
        decimal tickSize,
        MinuteBar[] minutes)
    {
        TradingDate = tradingDate;
        SessionStartUtc = sessionStartUtc;
        SessionEndUtc = sessionEndUtc;
        TickSize = tickSize;
        Minutes = minutes;
    }

    public DateOnly TradingDate { get; }

    public DateTime SessionStartUtc { get; }

    public DateTime SessionEndUtc { get; }

    public decimal TickSize { get; }

    internal MinuteBar[] Minutes { get; }

    /// <summary>
    /// Counts whole minutes since session start, flooring, so 90 seconds in gives index 1. Times
    /// before the start or past the last bar return -1.
    /// </summary>
    internal int MinuteIndexAt(DateTime timestampUtc)
    {
        var minuteIndex = (int)Math.Floor(
            (timestampUtc - SessionStartUtc).TotalMinutes);
        return minuteIndex < 0 || minuteIndex >= Minutes.Length
            ? -1
            : minuteIndex;
    }
}

public sealed class SimulationOrderFlowDay
{
    /// <summary>
    /// Steps between stored checkpoints; at 100 ms per step this spans 120,000 ms, two minutes of
    /// session.
    /// </summary>
    internal const int CheckpointStride = 1200;

    private const long StepMilliseconds = 100L;

    private readonly SimulationOrderFlowContract _contract;
    private readonly SimulatedSession _plan;
    private readonly EventBuffer _prints;
    /// <summary>
    /// Indexed by step: the bid tick at that step, with the ask recovered by adding the matching
    /// StepSpread byte.
    /// </summary>
    private readonly int[] _stepBidTick;
    private readonly byte[] _stepSpread;
    private readonly BookState[] _checkpoints;
    private readonly SimulationOrderFlowDaySummary _summary;

    internal SimulationOrderFlowDay(
        SimulationOrderFlowContract contract,
        SimulatedSession plan,
        EventBuffer prints,
        int[] stepBidTick,
        byte[] stepSpread,
        BookState[] checkpoints,
        SimulationOrderFlowDaySummary summary)
    {
        _contract = contract;
        _plan = plan;
        _prints = prints;
        _stepBidTick = stepBidTick;
        _stepSpread = stepSpread;
        _checkpoints = checkpoints;
        _summary = summary;
    }

    public SimulationOrderFlowContract Contract => _contract;

    internal SimulatedSession Plan => _plan;

    internal EventBuffer Prints => _prints;

    internal int[] StepBidTick => _stepBidTick;

    internal byte[] StepSpread => _stepSpread;

    internal BookState[] Checkpoints => _checkpoints;

    public SimulationOrderFlowDaySummary Summary => _summary;

    public DateOnly TradingDate => Plan.TradingDate;

    public DateTime SessionStartUtc => Summary.SessionStartUtc;

    public DateTime SessionEndUtc => Summary.SessionEndUtc;

    public int PrintCount => Prints.Count;

    public decimal TickSize => Contract.TickSize;

    internal long StartMs => Plan.StartMs;

    /// <summary>
    /// Integer division truncates, so 250 ms after start maps to step 2. The result is clamped to
    /// 0..StepCount, letting StepCount stand for past the end.
    /// </summary>
    internal int StepIndexAt(long timestampMs)
    {
        return (int)Math.Clamp(
            (timestampMs - Plan.StartMs) / StepMilliseconds,
            0L,
            Plan.StepCount);
    }

    /// <summary>
    /// Adds (stepIndex + 1) * 100 ms to StartMs, so step 0 yields StartMs + 100; this matches what
    /// TryGetStepQuote reports as stepEndMs.
    /// </summary>
    internal long StepStartMs(int stepIndex)
    {
        return Plan.StartMs
            + ((stepIndex + 1L) * StepMilliseconds);
    }

    internal bool TryGetStepQuote(
        int nextStep,
        out int bidTick,
        out int askTick)
    {
        return TryGetStepQuote(nextStep, out bidTick, out askTick, out _);
    }

    /// <summary>
    /// nextStep counts completed steps, so the quote comes from step nextStep - 1, capped at the
    /// plan's last step and at its last open step.
    /// </summary>
    internal bool TryGetStepQuote(
        int nextStep,
        out int bidTick,
        out int askTick,
        out long stepEndMs)
    {
        bidTick = 0;
        askTick = 0;
        stepEndMs = 0L;
        // There is nothing to report before any step completes, when the session has no open
        // steps, or when the last completed step comes before the first open one.
        if (nextStep <= 0 || !Plan.HasOpenSteps || nextStep - 1 < Plan.FirstOpenStep)
        {
            return false;
        }

        var step = Math.Min(Math.Min(nextStep, Plan.StepCount) - 1, Plan.LastOpenStep);
        // Walks back over closed steps to the latest open one, stopping at FirstOpenStep. For
        // example, nextStep 10 with steps 8 and 9 closed reads step 7.
        while (step > Plan.FirstOpenStep && !Plan.IsOpenAt(step))
        {
            step--;
        }

        bidTick = StepBidTick[step];
        askTick = bidTick + StepSpread[step];
        stepEndMs = Plan.StartMs + ((step + 1L) * StepMilliseconds);
        return true;
    }

    /// <summary>
    /// Lower-bound binary search over the print timestamp offsets, which must be in ascending
    /// order. It returns Count when every print is earlier.
    /// </summary>
    internal int FirstPrintIndexAtOrAfter(long timestampMs)
    {
        var timestamps = Prints.keys;
        var low = 0;
        var high = Prints.Count;
        while (low < high)
        {
            var middle = low + ((high - low) / 2);
            if (timestamps[middle] < timestampMs)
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

    internal TradePrint BuildTradePrint(
        int printIndex,
        long symbolId)
    {
        // Print keys are offsets from StartMs, starts hold the price in ticks and ends hold the
        // size. Any non-positive flag counts as a sell.
        return new TradePrint
        {
            SymbolId = symbolId,
            TimestampUnixMilliseconds = Plan.StartMs + Prints.keys[printIndex],
            Price = Prints.starts[printIndex] * Contract.TickSize,
            Size = Prints.ends[printIndex],
            Aggressor = Prints.flags[printIndex] > 0
                ? TradeAggressor.Buy
                : TradeAggressor.Sell,
        };
    }

    public IEnumerable<TradePrint> ReadPrints(
        DateTime fromUtc,
        DateTime toUtc,
        long symbolId = 0)
    {
        // Both bounds are forced to UTC regardless of their Kind and converted to offsets from
        // StartMs to match the print keys. Prints at exactly toUtc are included.
        var fromMs = new DateTimeOffset(
            DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds()
            - Plan.StartMs;
        // As an iterator, none of this runs until enumeration begins. Prints are then yielded in
        // key order, starting from the first one at or after fromUtc.
        var lastPrint = FirstPrintIndexAtOrAfter(fromMs);
        var toMs = new DateTimeOffset(
            DateTime.SpecifyKind(toUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds()
            - Plan.StartMs;
        while (lastPrint < Prints.Count &&
            Prints.keys[lastPrint] <= toMs)
        {
            yield return BuildTradePrint(lastPrint, symbolId);
            lastPrint++;
        }
    }

    internal SimulationReplay CreateReplay(
        int stepCount)
    {
        return SimulationReplay.Create(this, stepCount);
    }
}
