
namespace WELVORO.Api.Models;

/// <summary>
/// A page of a backtest's chart bars: the page, the series' total, the page's skip and take, the
/// indicator series over the page, the declared indicators that have none, and the declarations.
/// </summary>
public sealed class BacktestBarsResponse
{
    public List<BarDto> Bars { get; init; } = [];
    public int TotalCount { get; init; }
    public int Skip { get; init; }
    public int Take { get; init; }
    public List<ChartIndicatorSeriesDto> ChartIndicators { get; init; } = [];
    public List<UnavailableChartIndicatorDto> UnavailableChartIndicators { get; init; } = [];
    public List<AlgorithmIndicatorInfo> Indicators { get; init; } = [];
}
