using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;

namespace Backtesting;

/// <summary>
/// The live chart's consolidator of a session's minute bars into its timeframe (ChartSessionState's
/// LiveConsolidator): the data library's bar consolidator, with a preview of the working bar.
/// </summary>
internal sealed class TimeBarConsolidator(Timeframe targetTimeframe) : LiveBarBuilder
{
    private readonly BarConsolidator consolidator = new(targetTimeframe);

    /// <summary>The bar of the period being built; null before the first bar.</summary>
    public override Bar? WorkingBar => consolidator.WorkingBar;

    /// <summary>The working bar as it would be with the bar merged, leaving the consolidator unchanged.</summary>
    public override Bar? PreviewMerge(Bar bar) => consolidator.PeekWithUpdate(bar);

    /// <summary>Merges a minute bar into the working bar, starting a new period when it opens one.</summary>
    public override void AddMinuteBar(Bar bar) => consolidator.Update(bar);

    /// <summary>Closes the working bar once the minute ending at barEndUtc completes its period.</summary>
    public override void OnMinuteBarReceived(DateTime barEndUtc) => consolidator.FlushIfCompleted(barEndUtc);
}
