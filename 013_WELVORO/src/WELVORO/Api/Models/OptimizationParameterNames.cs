using WELVORO.Api.Services;

namespace WELVORO.Api.Models;

/// <summary>
/// The optimizer parameters that are not the algorithm's own: the price chart type and the Renko
/// brick size, under the names the chart projector reads from a run's parameters.
/// </summary>
public static class OptimizationParameterNames
{
    public const string PriceChartTypes = PriceChartProjector.ChartTypeParameter;
    public const string TargetMetric = PriceChartProjector.RenkoBrickSizeParameter;
}

/// <summary>What an optimized parameter drives: the algorithm, the price chart type or the Renko brick size.</summary>
public enum OptimizerParameterKind
{
    Strategy,
    PriceChartType,
    TargetMetric
}
