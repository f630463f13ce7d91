using WELVORO.Algorithms;
using WELVORO.Core.Models;
using WELVORO.Screener.Indicators;
using Microsoft.Extensions.Logging;
using Validation;

namespace WELVORO.Api.Services.Screener;

/// <summary>
/// Adapts a compiled user chart-indicator plugin to <see cref="IScreenerPluginIndicator"/>, so that
/// a screener condition can read the plugin's latest output over the caller's bars. The plugin is
/// run through the same <see cref="IChartIndicatorStream"/> mechanism that chart mode uses.
/// </summary>
public sealed partial class ScreenerPluginIndicatorAdapter : IScreenerPluginIndicator
{
    private readonly PluginAlgorithmLoader pluginLoader;
    private readonly string indicatorUsing;
    private readonly IReadOnlyDictionary<string, double> preset;
    private readonly string exchangeTimeZone;
    private readonly string exchangeTimeZoneId;
    /// <summary>
    /// Resolves an account's <see cref="IChartSessionCalendar"/>. It is <c>null</c> when no
    /// resolver is configured.
    /// </summary>
    private readonly Func<string, string, IChartSessionCalendar?>? resolveCalendar;
    private readonly ILogger logger;

    private IReadOnlyList<Bar>? lastCallerBars;
    private IndicatorBarKey firstPendingBar;
    private IndicatorBarKey lastPendingBar;
    private int pendingCount;
    private long pendingFingerprint;

    private PluginIndicatorSample? catchUp;

    /// <inheritdoc />
    public decimal? Compute(IReadOnlyList<Bar> bars, string? outputKey)
    {
        ArgumentNullException.ThrowIfNull(bars);
        if (bars.Count == 0)
        {
            return null;
        }

        // Any failure in loading, streaming or reading the plugin is logged at debug level and
        // yields null, so a faulty plugin leaves the condition without a value instead of
        // throwing.
        try
        {
            // The cache fields are read and rebuilt together under this lock.
            lock (syncRoot)
            {
                if (!IsCachedFor(bars))
                {
                    RebuildCatchUp(bars);
                    if (catchUp is null)
                    {
                        return null;
                    }
                }

                return ReadOutput(catchUp, outputKey);
            }
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Plugin indicator {Indicator} could not compute output {OutputKey}", indicatorUsing, outputKey ?? "(default)");
            return null;
        }
    }

    private void RebuildCatchUp(IReadOnlyList<Bar> bars)
    {
        var plugin = pluginLoader.CreateIndicatorPlugin(indicatorUsing);
        if (plugin is null)
        {
            catchUp = null;
            return;
        }

        var calendar = resolveCalendar?.Invoke(exchangeTimeZone, exchangeTimeZoneId);
        var stream = SeriesMetadataValidator.CreateStream(plugin, BuildParameters(), calendar);
        // The stream is fed in ascending timestamp order whatever order the caller used.
        var sourceBars = bars
            .OrderBy(bar => bar.Timestamp)
            .Select(ToPluginBar)
            .ToArray();
        var sample = RunIndicatorStream(stream, sourceBars);

        // The cache keys come from the caller's list as given, not from the sorted copy.
        lastCallerBars = bars;
        pendingCount = bars.Count;
        firstPendingBar = IndicatorBarKey.From(bars[0]);
        lastPendingBar = IndicatorBarKey.From(bars[bars.Count - 1]);
        // This is null when the stream produced no sample, and Compute then returns null.
        catchUp = sample;
        ComputationPasses++;
    }

    /// <summary>
    /// Feeds <paramref name="sourceBars"/> through <paramref name="stream"/> and returns the last
    /// sample that was produced. A full-history stream receives every source bar before any
    /// display bar is requested.
    /// </summary>
    internal static PluginIndicatorSample? RunIndicatorStream(IChartIndicatorStream stream, IReadOnlyList<PluginIndicatorBar> sourceBars)
    {
        // A full-history stream sees every source bar before the first display bar; other streams
        // get each source bar just before its display bar.
        if (stream is IFullHistoryChartIndicatorStream)
        {
            PluginIndicatorSample? latest = null;
            foreach (var sourceBar in sourceBars)
            {
                stream.OnSourceBar(sourceBar);
            }

            foreach (var sourceBar in sourceBars)
            {
                // A bar that yields no sample keeps the previous one.
                latest = stream.OnDisplayBar(sourceBar) ?? latest;
            }

            return latest;
        }

        PluginIndicatorSample? last = null;
        foreach (var sourceBar in sourceBars)
        {
            stream.OnSourceBar(sourceBar);
            last = stream.OnDisplayBar(sourceBar) ?? last;
        }

        return last;
    }

    private readonly partial record struct IndicatorBarKey(
        Symbol Symbol,
        DateTime Timestamp,
        decimal Open,
        decimal High,
        decimal Low,
        decimal Close,
        long Volume,
        long TradeCount);
}
