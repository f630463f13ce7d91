using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using Validation;

namespace WELVORO.Api.Services;

public static partial class ChartIndicatorSeriesBuilder
{
    /// <summary>A requested indicator and the plug-in that computes it, when one was found.</summary>
    private sealed record ResolvedIndicator(ChartIndicatorDefinition Definition, IChartIndicatorPlugin? Plugin);

    /// <summary>
    /// The display bars in time order, each with the source bars that complete before the next one
    /// opens (source bars before the first display bar go with the first). Without a session
    /// calendar, sessions are UTC days.
    /// </summary>
    private static IndicatorBarEvaluation BuildBarEvaluation(
        IReadOnlyList<Bar> sourceBars,
        IReadOnlyList<BarDto> displayBars,
        IChartSessionCalendar? sessionCalendar,
        PluginAlgorithmLoader? pluginLoader,
        CancellationToken cancellationToken)
    {
        var display = displayBars.OrderBy(bar => bar.Timestamp)
            .Select(bar => BacktestBarArtifactWriter.ToIndicatorBar(bar, null)).ToList();
        var sources = display.Select(_ => new List<PluginIndicatorBar>()).ToList();
        var index = 0;
        foreach (var bar in sourceBars.OrderBy(bar => bar.Timestamp))
        {
            cancellationToken.ThrowIfCancellationRequested();
            while (index + 1 < display.Count && bar.Timestamp >= display[index + 1].Timestamp)
                index++;
            sources[index].Add(PluginIndicatorBar.FromBar(bar));
        }
        var calendar = new BacktestBarArtifactWriter.SessionCalendarAdapter(sessionCalendar ?? new FixedOffsetChartSessionCalendar(TimeSpan.Zero));
        return new IndicatorBarEvaluation(display, sources, calendar);
    }

    private static UnavailableChartIndicatorDto Unavailable(string indicatorId, string reason) =>
        new() { IndicatorId = indicatorId, Reason = reason };

    private static string BuildDuplicateIdReason(string indicatorId) =>
        $"Duplicate computed chart indicator id: {indicatorId}.";

    private static string BuildActivityHandlerReason(ChartIndicatorDefinition definition) =>
        $"Indicator activity '{definition.Id}' has no activity handler for '{definition.GetResolvedType()}'.";
}
