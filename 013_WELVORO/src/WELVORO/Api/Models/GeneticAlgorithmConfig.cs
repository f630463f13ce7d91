namespace WELVORO.Api.Models;

/// <summary>Population and operator settings of a genetic optimization.</summary>
public sealed record GeneticAlgorithmConfig
{
    public int PopulationSize { get; init; } = 50;
    public int MaxGenerations { get; init; } = 20;
    public double CrossoverRate { get; init; } = 0.8;
    public double MutationRate { get; init; } = 0.1;
    public int EliteCount { get; init; } = 2;
}
