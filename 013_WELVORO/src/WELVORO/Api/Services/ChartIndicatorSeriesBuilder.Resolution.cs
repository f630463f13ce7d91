using WELVORO.Algorithms;

namespace WELVORO.Api.Services;

public static partial class ChartIndicatorSeriesBuilder
{
    /// <summary>A requested indicator and the plug-in that computes it, when one was found.</summary>
    private sealed record ResolvedIndicator(ChartIndicatorDefinition Definition, IChartIndicatorPlugin? Plugin);
}
