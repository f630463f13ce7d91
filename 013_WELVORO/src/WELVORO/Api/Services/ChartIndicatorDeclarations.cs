using WELVORO.Api.Models;
using WELVORO.Algorithms;

namespace WELVORO.Api.Services;

/// <summary>
/// The chart indicators an algorithm declares, with their API descriptions: what the chart
/// handlers and PersistedChartIndicatorCache resolve before they load or
/// build a page of indicator series.
/// </summary>
public sealed record ChartIndicatorDeclarations(IReadOnlyList<ChartIndicatorDefinition> Indicators, IReadOnlyList<AlgorithmIndicatorInfo> Info)
{
    public static ChartIndicatorDeclarations Empty { get; } = new([], []);
}
