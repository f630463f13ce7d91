/*
 * Runs a seeded genetic search over strategy portfolios and returns every distinct evaluated
 * candidate, ranked by fitness. Each generation's genes go to EvaluateGenerationAsync along with a
 * cache shared across generations, and results are recorded once per candidate hash. The best
 * fitness and the count of generations with no new hashes both feed the stop and restart rules.
 * After stagnation or a batch with nothing new, the next population is the batch elites plus fresh
 * random genes; otherwise it is bred from the sorted batch.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace WELVORO.Optimization.Portfolio;

public sealed partial class PortfolioOptimizationEngine
{
    public async Task<PortfolioOptimizationResult> RunAsync(string jobId, PortfolioOptimizationRequest request, IPortfolioCandidateEvaluator evaluator, DateTime? startedAtUtc = null, CancellationToken cancellationToken = default, Action<PortfolioOptimizationProgress>? onProgress = null, Action<PortfolioCandidateResult>? onCandidate = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId, ca.ch.CA());
        ArgumentNullException.ThrowIfNull(request, ca.ch.Ba());
        ArgumentNullException.ThrowIfNull(evaluator, ca.ch.Ca());
        PortfolioOptimizationEngine.ValidateRequest(request);
        DateTime startedAt = startedAtUtc ?? DateTime.UtcNow;
        // A null startedAtUtc takes DateTime.UtcNow and passes this check; a supplied Local or
        // Unspecified value throws.
        if (startedAt.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException(ca.ch.CB(), ca.ch.Cb());
        }
        // Every random draw in this method comes from this one instance, so the same RandomSeed
        // and the same evaluated results give the same sequence of populations.
        Random random = new Random(request.RandomSeed);
        int populationSize = request.Search.PopulationSize;
        int maxGenerations = request.Search.MaxGenerations;
        // The product is taken in long so it cannot overflow int. For example, MaxEvaluations 5000
        // with 50 genes over 60 generations gives min(5000, 3000) = 3000.
        int evaluationLimit = (int)Math.Min((long)request.Search.MaxEvaluations, Math.Min(2147483647L, (long)populationSize * (long)maxGenerations));
        int eliteCount = request.Search.EliteCount;
        int maxParallelism = PortfolioOptimizationEngine.ResolveEffectiveParallelism(request.Search.MaxDegreeOfParallelism);
        ConcurrentDictionary<string, PortfolioCandidateResult> evaluationCache = new ConcurrentDictionary<string, PortfolioCandidateResult>(StringComparer.Ordinal);
        List<PortfolioCandidateResult> allCandidates = new List<PortfolioCandidateResult>(evaluationLimit);
        // Hashes seen in any generation are remembered, so a candidate that comes back later adds
        // nothing to the completed count or the recorded list.
        HashSet<string> seenHashes = new HashSet<string>(StringComparer.Ordinal);
        PortfolioCandidateResult? bestCandidate = null;
        int generation = 0;
        bool limitReached = false;
        int stagnantGenerations = 0;
        int emptyGenerations = 0;
        double bestFitness = double.MinValue;
        string? completionReason = null;
        List<PortfolioGene> population = PortfolioOptimizationEngine.CreateRandomGenes(request, populationSize, random);
        int completedCandidates = 0;
        // With MaxGenerations of 2, two empty generations in a row end the run instead of three.
        int maxEmptyGenerations = Math.Min(maxGenerations, 3);
        while (generation < maxGenerations && completedCandidates < evaluationLimit && !limitReached)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Passing the remaining budget lets the evaluator stop short of the limit on the last
            // generation.
            List<PortfolioCandidateResult> batch = await EvaluateGenerationAsync(request, evaluator, population, generation, evaluationCache, maxParallelism, evaluationLimit - completedCandidates, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // Ordering by fitness and then ordinal hash fixes which candidates are kept when the
            // limit cuts the batch short, and which head of the batch becomes the elites.
            batch = batch.OrderByDescending(x => x.FitnessScore).ThenBy(x => x.CandidateHash, StringComparer.Ordinal).ToList();
            int newCandidates = 0;
            foreach (PortfolioCandidateResult candidate in batch)
            {
                if (seenHashes.Add(candidate.CandidateHash))
                {
                    newCandidates++;
                    completedCandidates++;
                    allCandidates.Add(PortfolioOptimizationEngine.CloneCandidate(candidate));
                    onCandidate?.Invoke(candidate);
                }
                // Repeated hashes can still replace the best. Strict greater-than keeps the
                // earlier candidate on a tie, which is the smaller hash within one sorted batch.
                if (bestCandidate == null || candidate.FitnessScore > bestCandidate.FitnessScore)
                {
                    bestCandidate = PortfolioOptimizationEngine.CloneCandidate(candidate);
                }
                // Because the batch is sorted, candidates skipped by this break have fitness no
                // higher than those already recorded.
                if (completedCandidates >= evaluationLimit)
                {
                    completionReason = ca.ch.CC();
                    limitReached = true;
                    break;
                }
            }
            if (newCandidates != 0)
            {
                emptyGenerations = 0;
            }
            else
            {
                emptyGenerations++;
            }
            if (emptyGenerations >= maxEmptyGenerations)
            {
                completionReason = ca.ch.Cc();
                _logger?.LogWarning(ca.ch.CD(), emptyGenerations, completedCandidates, evaluationLimit);
                break;
            }
            // Gains of 1e-6 or less count as stagnation. Since bestFitness starts at
            // double.MinValue, the first generation that has a best candidate always resets the
            // counter.
            if (bestCandidate != null && bestCandidate.FitnessScore > bestFitness + 1E-06)
            {
                bestFitness = bestCandidate.FitnessScore;
                stagnantGenerations = 0;
            }
            else
            {
                stagnantGenerations++;
            }
            PortfolioOptimizationProgress progress = new PortfolioOptimizationProgress
            {
                JobId = jobId,
                Status = PortfolioJobStatus.Running,
                Generation = generation + 1,
                CompletedCandidates = completedCandidates,
                TotalCandidates = evaluationLimit,
                ProgressPercent = (double)completedCandidates / (double)evaluationLimit * 100.0,
                BestCandidate = bestCandidate
            };
            onProgress?.Invoke(progress);
            if (limitReached || completedCandidates >= evaluationLimit)
            {
                break;
            }
            generation++;
            if (generation >= maxGenerations)
            {
                break;
            }
            // With 50 genes and 5 elites, the top 5 of the batch survive and 45 new random genes
            // are added. A zero newCandidates only reaches this point while the empty streak is
            // still below its limit.
            if (stagnantGenerations >= 20 || newCandidates == 0)
            {
                _logger?.LogInformation(ca.ch.Cd(), generation, stagnantGenerations, newCandidates, populationSize - eliteCount, populationSize);
                List<PortfolioGene> nextPopulation = (from x in batch.Take(eliteCount)
                                           select PortfolioOptimizationEngine.ToGene(x)).ToList();
                List<PortfolioGene> collection = PortfolioOptimizationEngine.CreateRandomGenes(request, populationSize - eliteCount, random);
                nextPopulation.AddRange(collection);
                population = nextPopulation;
                stagnantGenerations = 0;
            }
            else
            {
                population = PortfolioOptimizationEngine.BreedNextGeneration(request, batch, populationSize, eliteCount, random);
            }
        }
        // Rank is 1-based and follows the same fitness-then-hash order used for each batch; `with`
        // sets it on copies of the recorded results.
        List<PortfolioCandidateResult> rankedCandidates = allCandidates
            .OrderByDescending(h => h.FitnessScore)
            .ThenBy(h => h.CandidateHash, StringComparer.Ordinal)
            .Select((h, index) => h with { Rank = index + 1 })
            .ToList();
        PortfolioCandidateResult? best = rankedCandidates.FirstOrDefault();
        // A run that stopped without setting a reason gets the limit reason if the budget was used
        // up, and the other reason otherwise.
        if (completionReason == null)
        {
            completionReason = ((completedCandidates >= evaluationLimit) ? ca.ch.CC() : ca.ch.CE());
        }
        onProgress?.Invoke(new PortfolioOptimizationProgress
        {
            JobId = jobId,
            Status = PortfolioJobStatus.Running,
            Generation = Math.Min(generation + 1, maxGenerations),
            CompletedCandidates = rankedCandidates.Count,
            TotalCandidates = rankedCandidates.Count,
            ProgressPercent = 100.0,
            BestCandidate = best
        });
        return new PortfolioOptimizationResult
        {
            JobId = jobId,
            Status = PortfolioJobStatus.Completed,
            StartedAtUtc = startedAt,
            CompletedAtUtc = DateTime.UtcNow,
            Request = request,
            Candidates = rankedCandidates,
            BestCandidate = best,
            CompletedCandidates = rankedCandidates.Count,
            TotalCandidates = rankedCandidates.Count,
            EvaluationLimit = evaluationLimit,
            CompletionReason = completionReason
        };
    }
}
