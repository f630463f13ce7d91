namespace WELVORO.Api.Models;

/// <summary>
/// A coarse grid of InitialGridPoints values per parameter, then up to MaxRefinementIterations
/// finer grids around the top share of results, each narrowed by RefinementShrinkFactor, until a
/// pass improves the best score by less than MinImprovementThreshold.
/// </summary>
public sealed record GridSearchConfig
{
    public int InitialGridPoints { get; init; } = 5;
    public int MaxRefinementIterations { get; init; } = 2;
    public double TopPercentileForRefinement { get; init; } = 0.1;
    public double RefinementShrinkFactor { get; init; } = 0.5;
    public double MinImprovementThreshold { get; init; } = 0.001;
}
