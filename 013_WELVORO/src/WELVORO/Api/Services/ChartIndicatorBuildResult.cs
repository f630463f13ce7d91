using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>The chart indicator series that were built, and those that could not be, with why.</summary>
public sealed record ChartIndicatorBuildResult(List<ChartIndicatorSeriesDto> Series, List<UnavailableChartIndicatorDto> Unavailable)
{
    public static ChartIndicatorBuildResult Empty { get; } = new([], []);
}
