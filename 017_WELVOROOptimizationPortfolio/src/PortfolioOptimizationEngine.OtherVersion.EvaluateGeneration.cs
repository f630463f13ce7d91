/*
 * Evaluates one generation of portfolio candidates, grouping candidates whose selections share a
 * canonical key so that each distinct selection is scored at most once. Groups already in the
 * shared cache reuse the stored result. Up to maxEvaluations uncached groups go to the evaluator
 * in parallel, and each result is cached and copied to every candidate index in its group with a
 * generation-specific id.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace WELVORO.Optimization.Portfolio;

public sealed partial class PortfolioOptimizationEngine
{
    private async Task<List<PortfolioCandidateResult>> EvaluateGenerationAsync(
        PortfolioOptimizationRequest request,
        int generation,
        IPortfolioCandidateEvaluator evaluator,
        ConcurrentDictionary<string, PortfolioCandidateResult> cache,
        int maxEvaluations,
        IReadOnlyList<Candidate> candidates,
        int maxDegreeOfParallelism,
        CancellationToken cancellationToken)
    {
        var evaluatedResults = new List<PortfolioCandidateResult>();
        // A nonpositive budget returns an empty list, even when every candidate is already cached.
        if (maxEvaluations <= 0) return evaluatedResults;

        // Slots follow input positions, so the output keeps candidate order; slots left unfilled
        // are dropped at the end.
        var results = new PortfolioCandidateResult[candidates.Count];
        var options = new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism, CancellationToken = cancellationToken };
        // If candidates 0 and 3 share a canonical key, one group holds Indices [0, 3] and the
        // first selection.
        var groups = candidates
            .Select((candidate, index) => (Index: index, Selection: CreateSelection(candidate, request)))
            .ToList()
            .GroupBy(x => x.Selection.Canonical, StringComparer.Ordinal)
            .Select(g => (Key: g.Key, Selection: g.First().Selection, Indices: g.Select(x => x.Index).ToArray()))
            .ToList();
        var pending = new List<(CandidateSelection Selection, int[] Indices)>(groups.Count);

        var cachedCount = 0;
        foreach (var group in groups)
        {
            if (cache.TryGetValue(group.Key, out var cached))
            {
                foreach (var index in group.Indices)
                {
                    results[index] = cached with { Generation = generation, CandidateId = CreateCandidateId(group.Key, generation, index) };
                }
                cachedCount += group.Indices.Length;
            }
            else
            {
                pending.Add((group.Selection, group.Indices));
            }
        }

        _logger?.LogDebug("Generation {Generation}: {CandidateCount} candidates, {UniqueCount} unique, {CachedCount} cached, {PendingCount} pending evaluation.", generation + 1, candidates.Count, groups.Count, cachedCount, pending.Count);

        // Only the first maxEvaluations pending groups run, and later ones are omitted. Groups
        // never share an index, so parallel writes hit distinct slots.
        await Parallel.ForEachAsync(pending.Take(maxEvaluations).ToList(), options, async (item, token) =>
        {
            var result = await evaluator.EvaluateAsync(request, item.Selection, token).ConfigureAwait(false);
            cache[item.Selection.Canonical] = result;
            foreach (var index in item.Indices)
            {
                results[index] = result with { Generation = generation, CandidateId = CreateCandidateId(item.Selection.Canonical, generation, index) };
            }
        }).ConfigureAwait(false);

        evaluatedResults = results.Where(r => r is not null).ToList();
        return evaluatedResults;

        // The key must have at least 12 characters, or Substring throws; generation 2, index 45
        // yields suffix -002-000045.
        static string CreateCandidateId(string key, int generation, int index) => $"C-{key.Substring(0, 12)}-{generation:D3}-{index:D6}";
    }
}
