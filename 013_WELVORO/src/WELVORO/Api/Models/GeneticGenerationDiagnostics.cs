namespace WELVORO.Api.Models;

/// <summary>
/// One generation of a genetic optimization: its budget, population, how many individuals were new
/// or cached, diversity and fitness, and the controls applied to keep the search exploring.
/// </summary>
public sealed record GeneticGenerationDiagnostics
{
    public string Phase { get; init; } = string.Empty;
    public int Generation { get; init; }
    public int ConfiguredMaxGenerations { get; init; }
    public int MaxGenerationBudget { get; init; }
    public int PopulationSize { get; init; }
    public int EliteCount { get; init; }
    public int UnevaluatedIndividuals { get; init; }
    public int NewUniqueEvaluations { get; init; }
    public int NewBacktests { get; init; }
    public int CacheHitIndividuals { get; init; }
    public int CompletedBacktestsTotal { get; init; }
    public int DistinctEvaluatedParameterSets { get; init; }
    public double DiversityRatio { get; init; }
    public double? ParameterDiversityRatio { get; init; }
    public double? EffectiveDiversityRatio { get; init; }
    public bool ExplorationRestarted { get; init; }
    public bool ConvergenceDeferred { get; init; }
    public double BestFitness { get; init; }
    public double AverageFitness { get; init; }
    public double EffectiveMutationRate { get; init; }
    public int EffectiveTournamentSize { get; init; }
    public int ImmigrantsInjected { get; init; }
    public bool DiversityControlsApplied { get; init; }
    public List<GeneticParameterExplorationDiagnostics>? ParameterDiagnostics { get; init; }
    public DateTime TimestampUtc { get; init; }
}

/// <summary>
/// One parameter's exploration within a generation; no caller reads its figures.
/// </summary>
public sealed record GeneticParameterExplorationDiagnostics;
