namespace WELVORO.Api.Models;

/// <summary>Population and operator settings of a genetic optimization.</summary>
public sealed record GeneticAlgorithmConfig
{
    public int PopulationSize { get; init; } = 50;
    public int MaxGenerations { get; init; } = 20;
    public double CrossoverRate { get; init; } = 0.8;
    public double MutationRate { get; init; } = 0.1;
    public int EliteCount { get; init; } = 2;

    /// <summary>The criteria a candidate must meet to count as a success (genetic runs only).</summary>
    public List<OptimizationSuccessCriterion> SuccessCriteria { get; init; } = [];

    /// <summary>The fewest trades a week a candidate must make (genetic runs only); null sets no floor.</summary>
    public double? MinTradesPerWeek { get; init; }
}

/// <summary>One success criterion of a genetic optimization, as the request lists it.</summary>
public sealed record OptimizationSuccessCriterion;
