using Analytics.Series;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// A genetic search over the parameter ranges: an individual holds one value index per range;
/// each generation keeps its elite, fills the rest by tournament selection, uniform crossover and
/// per-gene mutation, and the fittest individual seen is the result.
/// </summary>
public sealed partial class GeneticOptimizationEngine
{
    internal const int TournamentSize = 3;

    /// <summary>Refuses a configuration the search cannot run with.</summary>
    internal static void ValidateConfig(GeneticAlgorithmConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (config.PopulationSize < 2)
            throw new ArgumentException("Genetic population size must be at least two.", nameof(config));
        if (config.MaxGenerations < 1)
            throw new ArgumentException("Genetic maximum generations must be at least one.", nameof(config));
        if (!double.IsFinite(config.CrossoverRate) || config.CrossoverRate < 0d || config.CrossoverRate > 1d)
            throw new ArgumentException("Genetic crossover rate must be between zero and one.", nameof(config));
        if (!double.IsFinite(config.MutationRate) || config.MutationRate < 0d || config.MutationRate > 1d)
            throw new ArgumentException("Genetic mutation rate must be between zero and one.", nameof(config));
        if (config.EliteCount < 0 || config.EliteCount >= config.PopulationSize)
            throw new ArgumentException("Genetic elite count must be non-negative and smaller than the population.", nameof(config));
    }

    /// <summary>
    /// The most backtests a search can run: every individual of every generation, once per
    /// symbol, capped at int.MaxValue.
    /// </summary>
    internal static int EstimateCombinations(GeneticAlgorithmConfig config, int symbolCount)
    {
        ValidateConfig(config);
        var total = (long)config.PopulationSize * config.MaxGenerations * Math.Max(1, symbolCount);
        return (int)Math.Min(int.MaxValue, total);
    }

    /// <summary>The number of values of each range, the alphabet of each gene.</summary>
    internal static long[] GeneSizes(IReadOnlyList<ParameterRange> ranges) =>
        ranges.Select(range => Math.Max(1L, RangeValues.CountCandidates(range))).ToArray();

    internal static int[] RandomGenes(IReadOnlyList<long> geneSizes, Random random) =>
        geneSizes.Select(size => (int)random.NextInt64(size)).ToArray();

    /// <summary>The parameters an individual stands for, one value per range.</summary>
    internal static Dictionary<string, object> ToParameters(IReadOnlyList<ParameterRange> ranges, IReadOnlyList<int> genes)
    {
        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < ranges.Count; index++)
            parameters[ranges[index].Name] = RangeValues.ValueAt(ranges[index], genes[index]);
        return parameters;
    }

    /// <summary>
    /// The next population: the <c>EliteCount</c> fittest carried over unchanged, then children of
    /// tournament-selected parents, crossed over with CrossoverRate and mutated gene by gene with
    /// MutationRate.
    /// </summary>
    internal static List<int[]> NextGeneration(
        IReadOnlyList<(int[] Genes, double Fitness)> scored,
        IReadOnlyList<long> geneSizes,
        GeneticAlgorithmConfig config,
        Random random)
    {
        var ranked = scored.OrderByDescending(individual => individual.Fitness).ToList();
        var next = ranked.Take(config.EliteCount).Select(individual => (int[])individual.Genes.Clone()).ToList();
        while (next.Count < config.PopulationSize)
        {
            var first = Tournament(ranked, random);
            var second = Tournament(ranked, random);
            var child = random.NextDouble() < config.CrossoverRate
                ? Crossover(first, second, random)
                : (int[])first.Clone();
            Mutate(child, geneSizes, config.MutationRate, random);
            next.Add(child);
        }
        return next;
    }

    /// <summary>The share of distinct individuals in a population, 1 when all differ.</summary>
    internal static double DiversityRatio(IReadOnlyList<int[]> population) =>
        population.Count == 0
            ? 0d
            : population.Select(genes => string.Join(',', genes)).Distinct(StringComparer.Ordinal).Count() / (double)population.Count;

    private static int[] Tournament(IReadOnlyList<(int[] Genes, double Fitness)> ranked, Random random)
    {
        var best = ranked[random.Next(ranked.Count)];
        for (var round = 1; round < TournamentSize; round++)
        {
            var contender = ranked[random.Next(ranked.Count)];
            if (contender.Fitness > best.Fitness)
                best = contender;
        }
        return best.Genes;
    }

    private static int[] Crossover(int[] first, int[] second, Random random)
    {
        var child = new int[first.Length];
        for (var index = 0; index < child.Length; index++)
            child[index] = random.Next(2) == 0 ? first[index] : second[index];
        return child;
    }

    private static void Mutate(int[] genes, IReadOnlyList<long> geneSizes, double mutationRate, Random random)
    {
        for (var index = 0; index < genes.Length; index++)
        {
            if (geneSizes[index] > 1 && random.NextDouble() < mutationRate)
                genes[index] = (int)random.NextInt64(geneSizes[index]);
        }
    }
}
