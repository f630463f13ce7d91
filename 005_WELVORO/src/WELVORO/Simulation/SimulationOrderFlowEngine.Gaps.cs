using App.Memory;

namespace WELVORO.Simulation;

public sealed partial class SimulationOrderFlowEngine
{
    /// <summary>
    /// One bar per session minute from the day's prints: keys are milliseconds from the session
    /// start, starts the price tick, ends the size, and a positive flag marks a buyer-initiated
    /// print. Minutes without prints keep a default bar.
    /// </summary>
    private static MinuteBar[] BuildMinuteBars(SimulatedSession state, EventBuffer events)
    {
        var bars = new MinuteBar[state.MinuteOpen.Length];
        for (var index = 0; index < events.Count; index++)
        {
            var minute = events.keys[index] / 60_000;
            if (minute < 0 || minute >= bars.Length)
                continue;

            ref var bar = ref bars[minute];
            var tick = events.starts[index];
            long size = events.ends[index];
            if (bar.TradeCount == 0)
            {
                bar.OpenTick = tick;
                bar.HighTick = tick;
                bar.LowTick = tick;
            }
            else
            {
                bar.HighTick = Math.Max(bar.HighTick, tick);
                bar.LowTick = Math.Min(bar.LowTick, tick);
            }

            bar.CloseTick = tick;
            bar.Volume += size;
            if (events.flags[index] > 0)
                bar.BuyVolume += size;
            else
                bar.SellVolume += size;
            bar.TradeCount++;
        }

        return bars;
    }
}
