/*
 * Lists comparison statuses and validates comparison requests before any work starts.
 * GetAllStatuses reads persisted statuses first and then overlays live jobs from s_activeJobs, so
 * a running job's in-memory status replaces its stored copy. ValidateRequest2 checks request-level
 * limits and transport settings, then candidate completeness and support, then the per-candidate
 * path rules in ValidateCandidatePaths, then inline parameter sets and optimization consistency.
 * Each rule throws at the first failure, so only the earliest broken rule is reported.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;


public sealed partial class CTraderComparisonService(
    BacktestService backtestService,
    ResultSerializer resultSerializer,
    OptimizationResultSerializer optimizationSerializer,
    ILogger<CTraderComparisonService> logger) : IDisposable, IAsyncDisposable
{
    private const int DefaultCapacity = 128;
    private const string PerMillionNotionalCommissionType = "PerMillionNotional";

    private readonly BacktestService backtestService = backtestService;
    private readonly ResultSerializer resultSerializer = resultSerializer;
    private readonly OptimizationResultSerializer optimizationResultSerializer = optimizationSerializer;
    private readonly ILogger<CTraderComparisonService> logger = logger;
    /// <summary>
    /// Resolved once per instance from the application's base directory, so it does not depend on
    /// the process working directory.
    /// </summary>
    private readonly string rootPath = Path.Combine(AppContext.BaseDirectory, "ctrader_comparison_cache");

    private Task? backgroundTask;
    private Func<CancellationToken, Task>? backgroundWorker;
    private Action<CTraderComparisonStatusResponse>? statusCallback;
    /// <summary>
    /// 86,400 seconds is 24 hours, the inclusive upper bound ValidateRequest2 applies to
    /// TimeoutSeconds.
    /// </summary>
    private const int MaxTimeoutSeconds = 86_400;

    public const string TradePairStatusMatched = "matched";
    public const string TradePairStatusMismatched = "mismatched";
    public const string TradePairStatusWelvoroOnly = "welvoro_only";
    public const string TradePairStatusCTraderOnly = "ctrader_only";

    public IReadOnlyList<CTraderComparisonStatusResponse> GetAllStatuses()
    {
        // Ids that differ only in letter case collapse into a single entry.
        Dictionary<string, CTraderComparisonStatusResponse> statuses = new(StringComparer.OrdinalIgnoreCase);
        foreach (CTraderComparisonStatusResponse cachedStatus in ReadPersistedStatuses())
            statuses[cachedStatus.Id] = cachedStatus;

        // Active jobs are added after persisted statuses, so they overwrite any stored status with
        // the same id.
        foreach (CTraderComparisonJob job in s_activeJobs.Values)
            statuses[job.Id] = ToStatus(job);

        // Sorted with the most recently updated status first.
        return statuses.Values.OrderByDescending(static status => status.UpdatedAtUtc).ToList();
    }
    internal static void ValidateRequest2(CTraderComparisonRequest request)
    {
        // A null candidate list and an empty one are both rejected.
        if ((request.Candidates?.Count ?? 0) == 0)
            throw new ArgumentException("At least one candidate is required.", nameof(request));
        if (request.TopN <= 0)
            throw new ArgumentOutOfRangeException(nameof(request), "TopN must be greater than zero.");
        if (request.TopN > 500)
            throw new ArgumentOutOfRangeException(nameof(request), $"TopN must be less than or equal to {500}.");
        // Both bounds are inclusive: 59 or 86,401 throws, while 60 and 86,400 pass.
        if (request.TimeoutSeconds < 60 || request.TimeoutSeconds > MaxTimeoutSeconds)
            throw new ArgumentOutOfRangeException(nameof(request), "Timeout must be between 60 and 86400 seconds.");

        ValidateTransportSettings(request);

        if (request.Candidates?.FirstOrDefault(static item => IsIncompleteCandidate(item)) is not null)
            throw new ArgumentException("One or more candidates are incomplete.", nameof(request));
        if (request.Candidates?.FirstOrDefault(static item => IsUnsupportedCandidate(item)) is not null)
            throw new ArgumentException("One or more candidates are not supported for cTrader comparisons.", nameof(request));

        foreach (CTraderComparisonCandidate candidate in request.Candidates ?? [])
            ValidateCandidatePaths(request, candidate);

        // Inline parameter sets are refused; a candidate must point to a saved set by id instead.
        CTraderComparisonCandidate? inlineCandidate = request.Candidates?.FirstOrDefault(static item => item.ParameterSet is not null);
        if (inlineCandidate is not null)
            throw new ArgumentException("A candidate has parameterSet. Save it with /api/v1/ctrader-parameter-sets and submit parameterSetId.", nameof(request));

        // The optimization conflict check runs only when an optimization id is given and is not
        // blank.
        if (!string.IsNullOrWhiteSpace(request.OptimizationId))
        {
            if ((request.Candidates ?? []).Any(candidate => ConflictsWithOptimization(request, candidate)))
                throw new ArgumentException("One or more candidates do not match the requested optimization.", nameof(request));
        }
    }

    /// <summary>
    /// Enforces which path combinations a candidate may use. For example, a report path plus an
    /// algo path passes, and so does no report with ExecuteCTrader true plus a bot project path. A
    /// report path plus a bot project path throws.
    /// </summary>
    private static void ValidateCandidatePaths(CTraderComparisonRequest request, CTraderComparisonCandidate candidate)
    {
        bool hasReport = !string.IsNullOrWhiteSpace(candidate.CTraderReportPath);
        bool hasManifest = !string.IsNullOrWhiteSpace(candidate.CTraderReportManifestPath);
        bool hasTextAlgo = !string.IsNullOrWhiteSpace(candidate.CTraderAlgoPath);
        bool hasBotProject = !string.IsNullOrWhiteSpace(candidate.CTraderBotProjectPath);

        // A manifest describes a report, so a manifest without a report path is rejected.
        if (hasManifest && !hasReport)
            throw new ArgumentException("A candidate provides cTraderReportManifestPath without cTraderReportPath.", nameof(request));
        if (hasTextAlgo && hasBotProject)
            throw new ArgumentException("A candidate must not provide both cTraderAlgoPath and cTraderBotProjectPath.", nameof(request));

        // With no existing report, cTrader must produce one, so execution must be enabled and
        // something runnable must be supplied.
        if (!hasReport)
        {
            if (!request.ExecuteCTrader)
                throw new ArgumentException("A candidate must provide cTraderReportPath when cTrader execution is disabled.", nameof(request));
            if (!hasTextAlgo && !hasBotProject)
                throw new ArgumentException("A candidate must provide cTraderAlgoPath or cTraderBotProjectPath for executable cTrader comparisons.", nameof(request));
            return;
        }

        // Once a report is supplied, only the text algo path is accepted; a bot project path is
        // refused here even though it is allowed when cTrader runs.
        if (!hasTextAlgo || hasBotProject)
            throw new ArgumentException("A candidate with cTraderReportPath must provide cTraderAlgoPath.", nameof(request));
    }
}
