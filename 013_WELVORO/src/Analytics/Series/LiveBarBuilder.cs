using WELVORO.Core.Models;

namespace Backtesting;

/// <summary>
/// The base of a live chart's bar builders (ChartSessionState's LiveConsolidator): the minute-bar
/// TimeBarConsolidator and the daily builders of App/Datafeeds (DailyBarBuilder, TradeBarBuilder),
/// with the daily stamp and merge they share. Builders that build from trade prints ignore minute bars.
/// </summary>
internal abstract class LiveBarBuilder
{
    /// <summary>The bar of the period being built; null before the first bar.</summary>
    public abstract Bar? WorkingBar { get; }

    /// <summary>The working bar as it would be with the bar merged, leaving the builder unchanged.</summary>
    public virtual Bar? PreviewMerge(Bar bar) => WorkingBar;

    /// <summary>Merges a minute bar into the working bar.</summary>
    public virtual void AddMinuteBar(Bar bar)
    {
    }

    /// <summary>Closes the working bar once the minute ending at barEndUtc completes its period.</summary>
    public virtual void OnMinuteBarReceived(DateTime barEndUtc)
    {
    }

    /// <summary>A daily bar's stamp: the UTC calendar day its session opens on.</summary>
    protected static DateTime DailyStamp(DateTime sessionOpenUtc) => DateTime.SpecifyKind(sessionOpenUtc.Date, DateTimeKind.Utc);

    /// <summary>The running daily bar with a later bar merged, keeping its stamp and the daily timeframe.</summary>
    protected static Bar MergeDaily(Bar current, Bar bar)
    {
        Bar merged = current.Merge(bar);
        return new Bar(current.Symbol, current.Timestamp, merged.Open, merged.High, merged.Low, merged.Close, merged.Volume, Timeframe.Daily, merged.SourceTickCount, merged.VolumeWeightedAveragePrice, merged.SourceBidAsk, merged.VolumeScale)
        {
            VolumeKind = merged.VolumeKind
        };
    }
}
