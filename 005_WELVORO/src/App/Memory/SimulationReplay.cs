/*
 * Replays a precomputed trading day through an order book simulator, starting from the nearest
 * stored checkpoint and stepping forward to the requested step. Each step's trade prints land in a
 * reusable buffer that is cleared before every step, so callers read StepPrints right after
 * AdvanceStep. Book queries and depth snapshots read the simulator's current best bid, best ask
 * and level sizes. They convert ticks to prices with the day's contract tick size.
 */
using WELVORO.Core.MarketData;
using WELVORO.Simulation;

namespace App.Memory;

internal sealed class SimulationReplay
{
    private readonly OrderBookSimulator2 _simulator;
    private readonly SimulationOrderFlowDay _day;
    /// <summary>
    /// Reused across steps with an initial capacity of 64; AdvanceStep and SeekToStep clear it, so
    /// its contents belong only to the most recent step.
    /// </summary>
    private readonly EventBuffer _stepPrints =
        new(64);

    private SimulationReplay(
        SimulationOrderFlowDay day,
        OrderBookSimulator2 simulator)
    {
        _day = day;
        _simulator = simulator;
    }

    public SimulationOrderFlowDay Day => _day;

    public EventBuffer StepPrints => _stepPrints;

    /// <summary>
    /// The simulator's next step index equals the number of steps already applied.
    /// </summary>
    public int CompletedSteps => _simulator.NextStep;

    public bool IsAtEnd => _simulator.NextStep >= _day.Plan.StepCount;

    public int BestBidTick => _simulator.BestBidTick;

    public int BestAskTick => _simulator.BestAskTick;

    internal OrderBookSimulator2 Simulator => _simulator;

    public static SimulationReplay Create(
        SimulationOrderFlowDay day,
        int stepCount)
    {
        // Clamping keeps the target within the day. The checkpoint index is the target divided by
        // CheckpointStride, capped at the last checkpoint, so a target of 2500 selects checkpoint
        // 2.
        var clampedCount = Math.Clamp(stepCount, 0, day.Plan.StepCount);
        var checkpoint = day.Checkpoints[
            Math.Min(day.Checkpoints.Length - 1, clampedCount / SimulationOrderFlowDay.CheckpointStride)];
        var replay = new SimulationReplay(
            day,
            OrderBookSimulator2.FromCheckpoint(day.Plan, checkpoint));
        // Replays forward from the checkpoint's position to the exact target, then leaves the
        // print buffer empty.
        replay.SeekToStep(clampedCount);
        return replay;
    }

    public bool AdvanceStep()
    {
        // Cleared first so that a call made at the end still leaves no prints from an earlier
        // step.
        _stepPrints.Clear();
        while (!IsAtEnd)
        {
            // Applies exactly one step and returns true; false comes back only when the plan has
            // no steps left.
            _simulator.AdvanceStep(_stepPrints);
            return true;
        }

        return false;
    }

    public void SeekToStep(int stepCount)
    {
        // Targets beyond the day are capped, and a target at or behind the current step does
        // nothing, since seeking only moves forward.
        var target = Math.Min(stepCount, _day.Plan.StepCount);
        while (_simulator.NextStep < target)
        {
            AdvanceStep();
        }

        // Prints produced while skipping are discarded so that StepPrints doesn't present them as
        // the current step.
        _stepPrints.Clear();
    }

    public double? GetLevelValue(bool isBid, int level)
    {
        return _simulator.DepthAt(isBid, level);
    }

    public int GetLevelSize(bool isBid, int level)
    {
        return _simulator.SampleDepth(isBid, level);
    }

    public DepthSnapshot BuildDepthSnapshot(
        long symbolId,
        int maxLevels,
        long timestampUnixMilliseconds,
        long sequence)
    {
        // The level count is held between 1 and 60. Each level is one tick further from the best
        // price, and sizes below 1 are raised to 1. For example, best bid tick 1000 with tick size
        // 0.25 gives bid level 2 a price of 998 * 0.25 = 249.5 before normalization.
        var levels = Math.Clamp(maxLevels, 1, 60);
        var tickSize = _day.Contract.TickSize;
        var bids = new DepthLevel[levels];
        var asks = new DepthLevel[levels];
        var bestBidTick = BestBidTick;
        var bestAskTick = BestAskTick;
        for (var i = 0; i < levels; i++)
        {
            var bidVisible = Math.Max(1, GetLevelSize(true, i));
            var askVisible = Math.Max(1, GetLevelSize(false, i));
            bids[i] = new DepthLevel(
                MarketDepthPrice.Normalize((bestBidTick - i) * tickSize),
                bidVisible,
                ComputeLevelCount(bidVisible, bestBidTick - i));

            asks[i] = new DepthLevel(
                MarketDepthPrice.Normalize((bestAskTick + i) * tickSize),
                askVisible,
                ComputeLevelCount(askVisible, bestAskTick + i));
        }

        return new DepthSnapshot
        {
            SymbolId = symbolId,
            TimestampUnixMilliseconds = timestampUnixMilliseconds,
            Bids = bids,
            Asks = asks,
            Sequence = sequence,
        };
    }

    /// <summary>
    /// Estimates how many orders make up a level by dividing its visible size by a tick-dependent
    /// base quantity and rounding. It never returns less than 1, so a quotient of 0.4 still yields
    /// 1.
    /// </summary>
    internal static int ComputeLevelCount(long visibleQuantity, int tick)
    {
        var baseQuantity = SimulationOrderFlowEngine.DeriveVolatility(tick);
        return (int)Math.Max(1d, Math.Round(visibleQuantity / baseQuantity));
    }
}
