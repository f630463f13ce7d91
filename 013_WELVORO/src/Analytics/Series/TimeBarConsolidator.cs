using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;

namespace Backtesting;

/// <summary>
/// The live chart's consolidator of a session's minute bars into its timeframe (ChartSessionState's
/// LiveConsolidator): the data library's bar consolidator, with a preview of the working bar.
/// </summary>
internal sealed class TimeBarConsolidator(Timeframe targetTimeframe)
{
    private readonly BarConsolidator consolidator = new(targetTimeframe);

    /// <summary>The bar of the period being built; null before the first bar.</summary>
    public Bar? WorkingBar => consolidator.WorkingBar;

    /// <summary>The working bar as it would be with the bar merged, leaving the consolidator unchanged.</summary>
    public Bar? PreviewMerge(Bar bar) => consolidator.PeekWithUpdate(bar);

    /// <summary>Merges a minute bar into the working bar, starting a new period when it opens one.</summary>
    public void AddMinuteBar(Bar bar) => consolidator.Update(bar);

    /// <summary>Closes the working bar once the minute ending at barEndUtc completes its period.</summary>
    public void OnMinuteBarReceived(DateTime barEndUtc) => consolidator.FlushIfCompleted(barEndUtc);
}
