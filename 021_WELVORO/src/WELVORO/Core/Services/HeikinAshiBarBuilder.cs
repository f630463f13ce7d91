/*
 * Turns ordinary price bars into Heikin-Ashi bars. The projector sorts bars by timestamp and feeds
 * them through one builder, whose stored previous open and close make each result depend on the
 * bar before.
 */
using WELVORO.Core.Models;


namespace WELVORO.Core.Services;


public static class HeikinAshiBarProjector
{
    public static List<Bar> Project(IEnumerable<Bar> sourceBars)
    {
        var builder = new HeikinAshiBarBuilder();
        var output = new List<Bar>();

        // Order matters because builder state carries over, and OrderBy keeps ties in input order.
        foreach (var bar in sourceBars.OrderBy(b => b.Timestamp))
            output.Add(builder.AddSourceBar(bar));

        return output;
    }
}

public sealed class HeikinAshiBarBuilder
{
    private decimal? _previousOpen;
    private decimal? _previousClose;

    public Bar AddSourceBar(Bar sourceBar)
    {
        ArgumentNullException.ThrowIfNull(sourceBar);

        // Close is the mean of the four prices, e.g. 10, 14, 8, 12 gives 11.
        var close = (sourceBar.Open + sourceBar.High + sourceBar.Low + sourceBar.Close) / 4m;

        // The first bar has no prior state, so it uses the midpoint of its own open and close.
        var open = _previousOpen.HasValue && _previousClose.HasValue
            ? (_previousOpen.Value + _previousClose.Value) / 2m
            : (sourceBar.Open + sourceBar.Close) / 2m;

        // The extremes are widened so they always contain the computed open and close.
        var high = Math.Max(sourceBar.High, Math.Max(open, close));
        var low = Math.Min(sourceBar.Low, Math.Min(open, close));

        _previousOpen = open;
        _previousClose = close;

        return new Bar(
            sourceBar.Symbol,
            sourceBar.Timestamp,
            open: open,
            high: high,
            low: low,
            close: close,
            volume: sourceBar.Volume,
            timeframe: sourceBar.Timeframe,
            sourceTickCount: sourceBar.SourceTickCount,
            volumeWeightedAveragePrice: sourceBar.VolumeWeightedAveragePrice,
            volumeScale: sourceBar.VolumeScale)
        {
            VolumeKind = sourceBar.VolumeKind,
        };
    }
}
