namespace WELVORO.Api.Models
{
    public sealed partial class ParameterRange
    {
        /// <summary>The kind its name gives; names compare as the chart projector reads them, ignoring case.</summary>
        public OptimizerParameterKind Kind =>
            string.Equals(Name, OptimizationParameterNames.PriceChartTypes, StringComparison.OrdinalIgnoreCase) ? OptimizerParameterKind.PriceChartType
            : string.Equals(Name, OptimizationParameterNames.TargetMetric, StringComparison.OrdinalIgnoreCase) ? OptimizerParameterKind.TargetMetric
            : OptimizerParameterKind.Strategy;
    }
}
