namespace WELVORO.Api.Services;

/// <summary>The indicators an algorithm declares for a chart, with the series built for it.</summary>
public sealed record ChartIndicatorLoadResult(ChartIndicatorDeclarations Declarations, ChartIndicatorBuildResult Indicators);
