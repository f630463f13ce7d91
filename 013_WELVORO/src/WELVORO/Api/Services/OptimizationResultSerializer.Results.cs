using System.Text.Json;
using App.Conversion;
using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.IO;

namespace WELVORO.Api.Services;

/// <summary>One ranked candidate of an optimization as the walk-forward reads it back.</summary>
public sealed record OptimizationCandidate(
    string BacktestId,
    Dictionary<string, object> Parameters,
    double? TargetMetricValue,
    int TotalTrades);

/// <summary>
/// The best candidates of a stored optimization: those with fewer trades than asked are skipped
/// and counted, and the most trades any successful candidate made is kept.
/// </summary>
public sealed record OptimizationTopCandidates(
    IReadOnlyList<OptimizationCandidate> Candidates,
    int SkippedForTrades,
    int MostTrades);

/// <summary>
/// The stored optimization results: one folder per run under the data folder's optimization
/// folder, holding the run's result (its request, counts and every candidate's row), checked
/// against the result rules before it is written and again when it is read.
/// </summary>
public partial class OptimizationResultSerializer
{
    /// <summary>The largest candidate page a caller may ask for.</summary>
    public const int MaxCandidatePageSize = 500;

    private readonly string _jobsDirectory;
    private readonly ILogger<OptimizationResultSerializer> _logger;

    public OptimizationResultSerializer(string dataFolder, ILogger<OptimizationResultSerializer> logger)
    {
        _jobsDirectory = Path.Combine(dataFolder, "optimization");
        _logger = logger;
    }

    /// <summary>Writes a finished job's result; a job still running or a broken result is refused.</summary>
    public async Task SaveResultsAsync(string jobId, OptimizationJob job)
    {
        NameValidation.ValidateName(jobId, nameof(jobId));
        List<OptimizationBacktestResultDto> rows;
        OptimizationResultResponse response;
        lock (job.SyncRoot)
        {
            rows = job.Summaries.Select(ToRow).ToList();
            rows.Sort(CompareRows);
            var best = rows.FirstOrDefault(row => row.Success);
            response = new OptimizationResultResponse
            {
                Id = jobId,
                Status = job.Status.ToString(),
                StartedAt = job.StartedAt,
                CompletedAt = job.CompletedAt,
                Error = job.Error,
                Request = job.Request,
                TotalCombinations = job.TotalCombinations,
                CompletedBacktests = rows.Count,
                SuccessfulBacktests = rows.Count(row => row.Success),
                FailedBacktests = rows.Count(row => !row.Success),
                TotalExecutionTimeMs = job.Summaries.Sum(summary => summary.ExecutionTimeMs),
                Results = rows,
                BestBacktest = best,
                BestMetricValue = best?.TargetMetricValue,
                BestParameters = best?.Parameters.ToDictionary(pair => pair.Key, pair => pair.Value!)
            };
        }

        SerializeResponse(response);
        var directory = Path.Combine(_jobsDirectory, jobId);
        Directory.CreateDirectory(directory);
        await DurableAtomicFile.WriteAllTextAsync(Path.Combine(directory, "result.json"), WelvoroJsonSerializer.Serialize(response)).ConfigureAwait(false);
    }

    /// <summary>The run's result without its candidate rows; null when nothing is stored.</summary>
    public async Task<OptimizationResultResponse?> LoadOptimizationRunSummaryAsync(string jobId)
    {
        var result = await LoadOptimizationSummaryAndRowsAsync(jobId).ConfigureAwait(false);
        return result is null ? null : result with { Results = [] };
    }

    /// <summary>The run's result with every candidate row, best first; null when nothing is stored.</summary>
    public async Task<OptimizationResultResponse?> LoadOptimizationSummaryAndRowsAsync(string jobId)
    {
        NameValidation.ValidateName(jobId, nameof(jobId));
        var path = Path.Combine(_jobsDirectory, jobId, "result.json");
        if (!File.Exists(path))
            return null;
        OptimizationResultResponse? result;
        try
        {
            result = WelvoroJsonSerializer.Deserialize<OptimizationResultResponse>(await File.ReadAllTextAsync(path).ConfigureAwait(false));
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Optimization result '{jobId}' cannot be read: {ex.Message}", ex);
        }
        if (result is null || result.Id != jobId)
            throw new InvalidDataException($"Optimization result '{jobId}' does not belong to its folder.");
        SerializeResponse(result, allowActive: true);
        return result;
    }

    /// <summary>One page of the run's candidates, best first; null when nothing is stored.</summary>
    public async Task<OptimizationCandidatePageResponse?> LoadOptimizationCandidatePageAsync(string jobId, int page, int pageSize)
    {
        if (page < 0)
            throw new ArgumentOutOfRangeException(nameof(page), page, "Page must not be negative.");
        if (pageSize < 1 || pageSize > MaxCandidatePageSize)
            throw new ArgumentOutOfRangeException(nameof(pageSize), pageSize, $"Page size must be between 1 and {MaxCandidatePageSize}.");
        var result = await LoadOptimizationSummaryAndRowsAsync(jobId).ConfigureAwait(false);
        if (result is null)
            return null;
        var rows = result.Results.OrderBy(row => row, Comparer<OptimizationBacktestResultDto>.Create(CompareRows)).ToList();
        return new OptimizationCandidatePageResponse
        {
            OptimizationId = jobId,
            Page = page,
            PageSize = pageSize,
            TotalCandidates = rows.Count,
            Candidates = rows.Skip((int)Math.Min(int.MaxValue, (long)page * pageSize)).Take(pageSize).ToList()
        };
    }

    /// <summary>One candidate's row; null when the run or the candidate is not stored.</summary>
    public async Task<OptimizationBacktestResultDto?> LoadOptimizationCandidateAsync(string jobId, string candidateId)
    {
        var result = await LoadOptimizationSummaryAndRowsAsync(jobId).ConfigureAwait(false);
        return result?.Results.FirstOrDefault(row => string.Equals(row.BacktestId, candidateId, StringComparison.Ordinal));
    }

    /// <summary>
    /// The best successful candidates, at most <paramref name="candidateCount"/>; with
    /// <paramref name="minimumTrades"/>, candidates with fewer trades are skipped and counted.
    /// </summary>
    public async Task<OptimizationTopCandidates> LoadTopCandidatesAsync(string jobId, int candidateCount, int? minimumTrades)
    {
        if (candidateCount < 1)
            throw new ArgumentOutOfRangeException(nameof(candidateCount), candidateCount, "At least one candidate must be asked for.");
        var result = await LoadOptimizationSummaryAndRowsAsync(jobId).ConfigureAwait(false)
                     ?? throw new InvalidDataException($"Optimization '{jobId}' has no stored result.");
        var candidates = new List<OptimizationCandidate>();
        var skipped = 0;
        var mostTrades = 0;
        foreach (var row in result.Results.Where(row => row.Success).OrderBy(row => row, Comparer<OptimizationBacktestResultDto>.Create(CompareRows)))
        {
            mostTrades = Math.Max(mostTrades, row.TotalTrades);
            if (candidates.Count == candidateCount)
                continue;
            if (minimumTrades is { } minimum && row.TotalTrades < minimum)
            {
                skipped++;
                continue;
            }
            candidates.Add(new OptimizationCandidate(
                row.BacktestId,
                row.Parameters.Where(pair => pair.Value is not null).ToDictionary(pair => pair.Key, pair => pair.Value!, StringComparer.OrdinalIgnoreCase),
                row.TargetMetricValue,
                row.TotalTrades));
        }
        return new OptimizationTopCandidates(candidates, skipped, mostTrades);
    }

    /// <summary>The stored result file of a finished run, for download.</summary>
    public async Task<Stream> OpenCompletedStoreTransferAsync(string jobId, CancellationToken cancellationToken)
    {
        var result = await LoadOptimizationSummaryAndRowsAsync(jobId).ConfigureAwait(false)
                     ?? throw new FileNotFoundException($"Optimization '{jobId}' has no stored result.");
        SerializeResponse(result);
        cancellationToken.ThrowIfCancellationRequested();
        return File.OpenRead(Path.Combine(_jobsDirectory, jobId, "result.json"));
    }

    /// <summary>The stored runs for the job history, leaving out the ids the live jobs already cover.</summary>
    public IReadOnlyList<OptimizationHistoryEntry> GetSavedOptimizations(IReadOnlySet<string> excludedIds)
    {
        if (!Directory.Exists(_jobsDirectory))
            return [];
        var entries = new List<OptimizationHistoryEntry>();
        foreach (var directory in Directory.EnumerateDirectories(_jobsDirectory))
        {
            var id = Path.GetFileName(directory);
            if (excludedIds.Contains(id) || !File.Exists(Path.Combine(directory, "result.json")))
                continue;
            try
            {
                var result = LoadOptimizationSummaryAndRowsAsync(id).GetAwaiter().GetResult()!;
                entries.Add(new OptimizationHistoryEntry
                {
                    Id = id,
                    Name = result.Request.RunLabel ?? result.Request.Algorithm,
                    Symbol = result.Request.Instruments.FirstOrDefault()?.Symbol,
                    From = result.Request.StartDate,
                    To = result.Request.EndDate,
                    Status = Enum.Parse<OptimizationJobStatus>(result.Status),
                    StartedAt = result.StartedAt,
                    CompletedAt = result.CompletedAt,
                    ErrorMessage = result.Error,
                    EvaludatedCandidateCount = result.CompletedBacktests,
                    TotalCandidateCount = result.TotalCombinations
                });
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IOException)
            {
                _logger.LogWarning(ex, "Stored optimization {OptimizationId} is left out of the history", id);
            }
        }
        return entries;
    }

    /// <summary>A stored request must equal its normalized form, compared as JSON.</summary>
    private static bool AreEquivalent(OptimizationRequest stored, OptimizationRequest normalized) =>
        JsonElement.DeepEquals(
            JsonSerializer.SerializeToElement(stored, WelvoroJsonSerializer.Options),
            JsonSerializer.SerializeToElement(normalized, WelvoroJsonSerializer.Options));

    /// <summary>Successful rows first, then the higher target metric, then the ordinally smaller id.</summary>
    private static int CompareRows(OptimizationBacktestResultDto left, OptimizationBacktestResultDto right)
    {
        var bySuccess = right.Success.CompareTo(left.Success);
        if (bySuccess != 0)
            return bySuccess;
        var leftMetric = left.TargetMetricValue is { } l && double.IsFinite(l) ? l : double.NegativeInfinity;
        var rightMetric = right.TargetMetricValue is { } r && double.IsFinite(r) ? r : double.NegativeInfinity;
        var byMetric = rightMetric.CompareTo(leftMetric);
        return byMetric != 0 ? byMetric : string.CompareOrdinal(left.BacktestId, right.BacktestId);
    }

    private static OptimizationBacktestResultDto ToRow(OptimizationBacktestSummary summary) => new()
    {
        BacktestId = summary.BacktestId,
        Parameters = summary.Parameters.ToDictionary(pair => pair.Key, pair => (object?)pair.Value),
        Success = summary.Success,
        TargetMetricValue = summary.Success ? summary.TargetMetricValue : null,
        TotalReturnPct = summary.TotalReturnPct,
        MaxDrawdownPct = summary.MaxDrawdownPct,
        CapitalUsageMetrics = summary.CapitalUsageMetrics,
        TimeWeightedTradeProfit = summary.TimeWeightedTradeProfit,
        WinRate = summary.WinRate,
        ProfitFactor = summary.ProfitFactor,
        TotalSwaps = summary.TotalSwaps,
        LongSwaps = summary.LongSwaps,
        ShortSwaps = summary.ShortSwaps,
        TotalTrades = summary.TotalTrades,
        EquityCurve = summary.EquityCurve,
        StoppedEarly = summary.StoppedEarly,
        StopReason = summary.StopReason,
        StoppedAt = summary.StoppedAt
    };
}
