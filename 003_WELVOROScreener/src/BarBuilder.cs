using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;

namespace WELVORO.Screener;

/// <summary>
/// Builds the forming bar of one timeframe from trade ticks, on top of the last completed bar.
/// Every change replaces <see cref="FormingBar"/> with a new instance.
/// </summary>
internal sealed class BarBuilder
{
    private static readonly BarPeriodAlignment Alignment = BarPeriodAlignment.NewYorkEquityCalendar;

    public Bar? CompletedBar { get; private set; }
    public Bar? FormingBar { get; private set; }
    public DateTime? LastObservedUtc { get; private set; }
    public DateTime? CloseTime { get; private set; }

    public decimal? High => FormingBar?.High;
    public decimal? Low => FormingBar?.Low;
    public decimal? Close => FormingBar?.Close;

    /// <summary>
    /// Adds a trade to the bar of <paramref name="timeframe"/> that holds its time. Quotes, and
    /// trades older than the forming or completed bar, are refused and change nothing.
    /// </summary>
    public bool TryApplyTick(Tick tick, Timeframe timeframe)
    {
        ArgumentNullException.ThrowIfNull(tick);
        if (tick.TickType != TickType.Trade)
            return false;

        var periodStart = Alignment.GetPeriodStart(timeframe, tick.Timestamp);
        if (CompletedBar != null && periodStart <= CompletedBar.Timestamp)
            return false;
        if (FormingBar != null && periodStart < FormingBar.Timestamp)
            return false;

        if (FormingBar != null && periodStart == FormingBar.Timestamp)
        {
            FormingBar = FormingBar.Update(tick.Price, tick.Size);
        }
        else
        {
            // A trade in a later period completes the bar formed so far.
            if (FormingBar != null)
                CompletedBar = FormingBar;
            FormingBar = new Bar(tick.Symbol, periodStart, tick.Price, tick.Price, tick.Price, tick.Price,
                tick.Size, timeframe, 1, volumeScale: tick.SizeScale);
        }

        CloseTime = tick.Timestamp;
        if (!LastObservedUtc.HasValue || tick.Timestamp > LastObservedUtc.Value)
            LastObservedUtc = tick.Timestamp;
        return true;
    }

    /// <summary>
    /// Takes a completed bar from history. A forming bar of the same or an earlier period is
    /// dropped, since the completed bar now holds it.
    /// </summary>
    public void ApplyCompletedBar(Bar bar)
    {
        ArgumentNullException.ThrowIfNull(bar);
        if (CompletedBar != null && bar.Timestamp < CompletedBar.Timestamp)
            return;

        CompletedBar = bar;
        if (FormingBar != null && FormingBar.Timestamp <= bar.Timestamp)
        {
            FormingBar = null;
            CloseTime = null;
        }
    }
}
