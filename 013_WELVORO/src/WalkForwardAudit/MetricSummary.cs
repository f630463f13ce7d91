/*
 * Bundles six nullable walk-forward metrics into one immutable value, compared by value equality.
 */
namespace WalkForwardAudit;

internal readonly record struct MetricSummary(
    double? AverageInSampleMetric,
    double? AverageOutOfSampleMetric,
    double? RobustnessScore,
    double? WorstOutOfSampleMetric,
    double? BestOutOfSampleMetric,
    double? MetricDegradationPercent);
