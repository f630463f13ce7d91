/*
 * Checks how optimization candidates are enumerated and keyed: brute-force combinations, the
 * initial grid, combination keys, and genetic selection, mutation and config checks. Ranges are
 * given as discrete int lists, so expected candidates can be counted directly.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.OptimizationApi;

public class CandidateGenerationTests
{
    // Discrete ranges: a Min/Max/Step range's values stop at the hidden table Localization.Messages.DoubleTypeName().
    private static ParameterRange Values(string name, string json) =>
        new() { Name = name, ParameterType = "int", DiscreteValues = JsonSerializer.Deserialize<List<object>>(json)! };

    [Fact]
    public void BruteForceVisitsEveryCombinationOnceAndStopsAtTheCap()
    {
        var ranges = new[] { Values("Fast", "[5, 10]"), Values("Slow", "[20, 30, 40]") };
        // Two values by three give six combinations, each with a different key.
        var all = OptimizationEngine.EnumerateCombinations(ranges).ToList();
        Assert.Equal(6, all.Count);
        Assert.Equal(6, all.Select(OptimizationEngine.BuildCombinationKey).Distinct().Count());
        // The second combination changes Slow and keeps Fast, so the last range changes fastest.
        Assert.Equal(new Dictionary<string, object> { ["Fast"] = 5, ["Slow"] = 30 }, all[1]);
        Assert.Equal(4, OptimizationEngine.EnumerateCombinations(ranges, 4).Count());
        // No ranges still give one empty combination, so a run with no parameters is tried once.
        Assert.Single(OptimizationEngine.EnumerateCombinations([]));
    }

    [Fact]
    public void InitialGridKeepsBothEndsOfEachRange()
    {
        // Three points over nine values take indices 0, 4 and 8, so both ends and the middle are
        // kept.
        var grid = OptimizationEngine.EnumerateInitialGrid(
            [Values("Fast", "[1, 2, 3, 4, 5, 6, 7, 8, 9]")], new GridSearchConfig { InitialGridPoints = 3 }).ToList();
        Assert.Equal([1, 5, 9], grid.Select(candidate => (int)candidate["Fast"]));
    }

    [Fact]
    public void CombinationKeyIgnoresOrderCaseAndNumberForm()
    {
        // Key case and order differ here, and 20.0 is a JsonElement while 20m is typed, yet both
        // dictionaries give the same key.
        var json = JsonSerializer.Deserialize<Dictionary<string, object>>("{\"slow\": 20.0, \"Fast\": 5}")!;
        var typed = new Dictionary<string, object> { ["Fast"] = 5, ["Slow"] = 20m };
        Assert.Equal(OptimizationEngine.BuildCombinationKey(typed), OptimizationEngine.BuildCombinationKey(json));
        Assert.NotEqual(OptimizationEngine.BuildCombinationKey(typed), OptimizationEngine.BuildCombinationKey(new Dictionary<string, object> { ["Fast"] = 5, ["Slow"] = 21 }));
    }

    [Fact]
    public void GeneticGenerationKeepsTheEliteAndStaysInsideTheRanges()
    {
        var ranges = new[] { Values("Fast", "[5, 10, 15]"), Values("Slow", "[20, 30]") };
        // Gene sizes are the value counts, 3 and 2, and each gene is an index into its range.
        var sizes = GeneticOptimizationEngine.GeneSizes(ranges);
        var config = new GeneticAlgorithmConfig { PopulationSize = 6, EliteCount = 2, MutationRate = 0.5 };
        var random = new Random(7);
        // Fitness equals the index, so candidates 5 and 4 are the two best.
        var scored = Enumerable.Range(0, 6).Select(i => (Genes: GeneticOptimizationEngine.RandomGenes(sizes, random), Fitness: (double)i)).ToList();

        var next = GeneticOptimizationEngine.NextGeneration(scored, sizes, config, random);
        Assert.Equal(6, next.Count);
        // The elites are copied unchanged, best first.
        Assert.Equal(scored[5].Genes, next[0]);
        Assert.Equal(scored[4].Genes, next[1]);
        Assert.All(next, genes => Assert.True(genes[0] is >= 0 and < 3 && genes[1] is >= 0 and < 2));
        // Genes [2, 0] pick the third Fast value and the first Slow value.
        Assert.Equal(new Dictionary<string, object> { ["Fast"] = 15, ["Slow"] = 20 }, GeneticOptimizationEngine.ToParameters(ranges, [2, 0]));
    }

    [Fact]
    public void GeneticSettingsThatCannotRunAreRefused()
    {
        // An elite count equal to the population leaves no room for offspring and is refused, and
        // so is a NaN mutation rate.
        Assert.Throws<ArgumentException>(() => GeneticOptimizationEngine.ValidateConfig(new GeneticAlgorithmConfig { PopulationSize = 4, EliteCount = 4 }));
        Assert.Throws<ArgumentException>(() => GeneticOptimizationEngine.ValidateConfig(new GeneticAlgorithmConfig { MutationRate = double.NaN }));
        // The estimate here is the product 10 × 10 × 2.
        Assert.Equal(200, GeneticOptimizationEngine.EstimateCombinations(new GeneticAlgorithmConfig { PopulationSize = 10, MaxGenerations = 10 }, 2));
    }
}
