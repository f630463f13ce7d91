/*
 * Exposes the API's own services as MCP tool operations by calling them directly in the same
 * process. It maps their results into response objects and turns missing or rejected outcomes into
 * exceptions. Worker node and live session operations go through a persistent registry, which
 * exists only when the injected worker registry is the concrete WorkerRegistryStore; without it,
 * lists come back empty and the other node and session calls throw. Some worker and backtest
 * operations first pass a customer release-mode check. Backtest and broker history reads save any
 * in-memory job result before reading stored history, so the stored entry reflects the latest
 * result.
 */
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Api.Endpoints;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using WELVORO.Optimization.Contracts;

namespace WELVORO.Api.Mcp;

/// <summary>
/// Executes MCP tools inside the existing WELVORO API process.
/// </summary>
public sealed partial class InProcessWelvoroMcpFacade : IWelvoroMcpFacade
{
    private readonly BatchOptimizerService _batchOptimizer;

    private readonly BrokerTradesService _brokerTrades;
    private readonly IWorkerRegistryStore _workerRegistry;
    /// <summary>
    /// The same object as _workerRegistry when that is a WorkerRegistryStore, otherwise null. Node
    /// listing, node mutations and live session reads depend on it and fall back or throw when it
    /// is null.
    /// </summary>
    private readonly WorkerRegistryStore? _persistentWorkerRegistry;

    private readonly LocalCandleDatasetService _localDatasets;
    private readonly HealthService _health;
    private readonly ModelRegistryService _modelRegistry;
    private readonly ModelVersionService _modelVersions;
    private readonly IModelTrainingService _modelTraining;
    private readonly PredictModelService _predictModel;
    private readonly ModelValidationService _modelValidation;
    private readonly ModelEvaluationService _modelEvaluation;
    private readonly IBacktestArtifactStore _artifactStore;
    private readonly BacktestHistoryService _backtestHistory;
    private readonly BacktestJobManager _backtestJobs;
    private readonly InteractiveBrokersService _interactiveBrokers;
    private readonly CTraderService _cTrader;

    public InProcessWelvoroMcpFacade(
        BatchOptimizerService batchOptimizerService,
        BrokerTradesService brokerTradesService,
        IWorkerRegistryStore workerClient,
        LocalCandleDatasetService localCandleDatasetService,
        HealthService healthService,
        ModelRegistryService modelRegistryService,
        ModelVersionService modelVersionService,
        IModelTrainingService modelTrainingService,
        PredictModelService predictModelService,
        ModelValidationService modelValidationService,
        ModelEvaluationService modelEvaluationService,
        IBacktestArtifactStore backtestArtifactStore,
        BacktestHistoryService backtestHistoryService,
        BacktestJobManager backtestJobManager,
        InteractiveBrokersService interactiveBrokersService,
        CTraderService cTraderService)
    {
        // Only the worker registry is null-checked here; every other service is stored exactly as
        // injected.
        _workerRegistry = workerClient ?? throw new ArgumentNullException(nameof(workerClient));
        // The as-cast yields null for any other IWorkerRegistryStore implementation instead of
        // throwing, which leaves the persistent-only features switched off.
        _persistentWorkerRegistry = workerClient as WorkerRegistryStore;
        _localDatasets = localCandleDatasetService;
        _health = healthService;
        _modelRegistry = modelRegistryService;
        _modelVersions = modelVersionService;
        _modelTraining = modelTrainingService;
        _predictModel = predictModelService;
        _modelValidation = modelValidationService;
        _modelEvaluation = modelEvaluationService;
        _artifactStore = backtestArtifactStore;
        _backtestHistory = backtestHistoryService;
        _backtestJobs = backtestJobManager;
        _batchOptimizer = batchOptimizerService;
        _brokerTrades = brokerTradesService;
        _interactiveBrokers = interactiveBrokersService;
        _cTrader = cTraderService;
    }

    public Task<IReadOnlyList<WorkerRuntimeDescriptor>> ListWorkersAsync(CancellationToken ct = default)
        => Task.FromResult(_workerRegistry.GetRuntimeDescriptors());

    public Task<SystemPluginRuntimeStatus> GetPluginRuntimeStatusAsync(CancellationToken ct = default)
        => Task.FromResult(WelvoroPluginRuntime.GetSystemRuntimeStatus());

    public Task<WorkerHealthSummary> CheckWorkersAsync(CancellationToken ct = default)
        => _workerRegistry.GetWorkerHealthAsync(ct);

    /// <summary>
    /// Node statuses are refreshed before the snapshot is read so the list reflects current state.
    /// Without a persistent store the refresh is a completed task and the result is an empty list.
    /// </summary>
    public async Task<IReadOnlyList<WorkerNodeResponse>> ListWorkerNodesAsync(CancellationToken ct = default)
    {
        await RefreshWorkerNodesAsync(ct).ConfigureAwait(false);
        return _persistentWorkerRegistry?.GetWorkerNodes() ?? [];
    }

    public async Task<WorkerNodeOperationResponse> AddWorkerNodeAsync(
        string workerName,
        WorkerNodeSettingsRequest? request,
        CancellationToken ct = default)
    {
        // The professional release check runs first, so a denied check throws before storage
        // availability is even looked at. Only after it passes does a missing store raise
        // InvalidOperationException.
        await CustomerReleaseMode.EnsureProfessionalAllowedAsync(_workerRegistry, CustomerReleaseMode.RemoteWorkerFree, ct)
            .ConfigureAwait(false);
        return _persistentWorkerRegistry?.AddWorkerNode(workerName, request)
            ?? throw new InvalidOperationException("Persistent worker node storage is not available.");
    }

    public async Task<WorkerNodeOperationResponse> RebindWorkerNodeAsync(
        string workerName,
        string newWorkerName,
        CancellationToken ct = default)
    {
        // Same ordering as adding a node: release check first, then the storage requirement, then
        // the rebind from the old name to the new one.
        await CustomerReleaseMode.EnsureProfessionalAllowedAsync(_workerRegistry, CustomerReleaseMode.RemoteWorkerFree, ct)
            .ConfigureAwait(false);
        return _persistentWorkerRegistry?.RebindWorkerNode(workerName, newWorkerName)
            ?? throw new InvalidOperationException("Persistent worker node storage is not available.");
    }

    /// <summary>
    /// Enable, disable and delete call the store directly, with no release-mode check. They throw
    /// InvalidOperationException when no persistent store exists.
    /// </summary>
    public Task<WorkerNodeOperationResponse> EnableWorkerNodeAsync(string workerName, CancellationToken ct = default)
        => Task.FromResult(_persistentWorkerRegistry?.EnableWorkerNode(workerName)
            ?? throw new InvalidOperationException("Persistent worker node storage is not available."));

    public Task<WorkerNodeOperationResponse> DisableWorkerNodeAsync(string workerName, CancellationToken ct = default)
        => Task.FromResult(_persistentWorkerRegistry?.DisableWorkerNode(workerName)
            ?? throw new InvalidOperationException("Persistent worker node storage is not available."));

    public Task<WorkerNodeOperationResponse> DeleteWorkerNodeAsync(string workerName, CancellationToken ct = default)
        => Task.FromResult(_persistentWorkerRegistry?.DeleteWorkerNode(workerName)
            ?? throw new InvalidOperationException("Persistent worker node storage is not available."));

    public async Task<BatchWorkerSlotOperationResponse> AddWorkerSlotAsync(
        string workerName,
        BatchWorkerSlotAddRequest request,
        CancellationToken ct = default)
    {
        // The remote-target test uses the worker name inside the request body, not the workerName
        // route argument. A slot for a non-remote target skips the professional check entirely.
        if (CustomerReleaseMode.IsRemoteWorkerTarget(request.WorkerName))
        {
            await CustomerReleaseMode.EnsureProfessionalAllowedAsync(_workerRegistry, CustomerReleaseMode.RemoteWorkerFree, default)
                .ConfigureAwait(false);
        }
        // A null from AddWorkerSlot means the worker is not among the physical execution ports,
        // and it is reported as KeyNotFoundException.
        return _batchOptimizer.AddWorkerSlot(workerName, request)
            ?? throw new KeyNotFoundException($"Worker '{workerName}' was not found in physical execution worker ports.");
    }

    public async Task<WelvoroOperationResponse> CancelBatchAsync(string batchId, CancellationToken ct = default)
    {
        // The outcome has three cases: null means the batch is unknown, a status other than
        // Cancelled means it could not be cancelled, and only a Cancelled status produces a
        // response.
        var result = await _batchOptimizer.CancelBatchAsync(batchId).ConfigureAwait(false);
        if (result == null)
        {
            throw new KeyNotFoundException($"Batch '{batchId}' was not found.");
        }
        if (result.Status != BatchOptimizationStatus.Cancelled.ToString())
        {
            // The optimizer's own error text is preferred. When it is null, the message reports
            // the batch's current status instead.
            throw new InvalidOperationException(result.Error ?? $"Batch {batchId} is already {result.Status}.");
        }

        return new WelvoroOperationResponse
        {
            Id = batchId,
            Status = result.Status,
            Message = $"Batch {batchId} cancellation requested."
        };
    }

    public Task<IReadOnlyList<LocalDatasetSummary>> ListLocalDatasetsAsync(CancellationToken ct = default)
        => Task.FromResult(_localDatasets.List());

    public async Task<IReadOnlyList<MarketSymbolResolutionResponse>> SearchSymbolsAsync(
        string query,
        string? provider,
        int limit,
        CancellationToken ct = default)
    {
        // A blank provider or "all" (any casing) expands to three providers, queried in this
        // order. Any other value is passed through unchanged as the single provider.
        var providers = string.IsNullOrWhiteSpace(provider) || string.Equals(provider, "all", StringComparison.OrdinalIgnoreCase)
            ? new[] { "local", "interactiveBrokers", "ctrader" }
            : new[] { provider };

        var results = new List<MarketSymbolResolutionResponse>();
        foreach (var item in providers)
        {
            // Providers are queried one after another, each for page 1 with 50 results. At most 50
            // results per provider reach the de-duplication step.
            results.AddRange(await SymbolsEndpoint.ResolveAsync(
                query,
                item,
                1,
                50,
                _localDatasets,
                _interactiveBrokers,
                _cTrader,
                _workerRegistry,
                ct).ConfigureAwait(false));
        }

        // DistinctBy keeps the first occurrence of each provider id, symbol id and selector
        // triple, ignoring case, so earlier providers win ties. The limit is clamped to 1..200:
        // limit 0 yields 1 item and limit 500 yields 200. With three providers, though, at most
        // 150 results exist.
        return results
            .DistinctBy(static item => $"{item.ProviderId}:{item.ProviderSymbolId}:{item.Selector}", StringComparer.OrdinalIgnoreCase)
            .Take(Math.Clamp(limit, 1, 200))
            .ToList();
    }

    public async Task<WelvoroOperationResponse> EnsureLocalDatasetAsync(
        MassiveHistoricalCandleRequest request,
        CancellationToken ct = default)
    {
        // EnsureAsync either finds or builds the dataset; the CacheHit and PurgedExpired flags
        // report which happened. The response id is the candle bar id formatted with invariant
        // culture, and the status is always "available".
        var materialized = await _localDatasets.EnsureAsync(request, ct).ConfigureAwait(false);
        return new WelvoroOperationResponse
        {
            Id = materialized.CandleBarId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Status = "available",
            Message = "Local dataset is available.",
            Result = new
            {
                materialized.CandleBarId,
                materialized.Symbol,
                materialized.Timeframe,
                materialized.FromUtc,
                materialized.ToUtc,
                materialized.FirstTimestampUtc,
                materialized.LastTimestampUtc,
                materialized.BarCount,
                materialized.ProviderId,
                materialized.ProviderSymbolId,
                materialized.Digits,
                materialized.PipSize,
                materialized.DatasetPath,
                materialized.CacheHit,
                materialized.PurgedExpired
            }
        };
    }

    /// <summary>
    /// The status text is parsed first, so an invalid value throws ArgumentException before the
    /// registry is queried. Blank or "all" becomes a null status; the limit is passed through
    /// unchanged.
    /// </summary>
    public Task<IReadOnlyList<WelvoroModelRegistryEntry>> ListModelsAsync(
        string? status,
        int limit,
        CancellationToken ct = default)
        => Task.FromResult(_modelRegistry.List(new WelvoroModelQuery
        {
            Status = ParseNullableModelStatus(status),
            Limit = limit
        }));

    public Task<WelvoroModelRegistryEntry> GetModelAsync(string modelId, CancellationToken ct = default)
        => Task.FromResult(_modelRegistry.GetOrThrow(modelId));

    public async Task<WelvoroModelRegistryEntry> CreateModelAsync(WelvoroCreateModelRequest request, CancellationToken ct = default)
        => await _modelRegistry.CreateAsync(request, ct).ConfigureAwait(false);

    public Task<IReadOnlyList<ModelVersionEntry>> ListModelVersionsAsync(
        string modelId,
        CancellationToken ct = default)
        => Task.FromResult(_modelVersions.List(modelId));

    public Task<ModelVersionEntry> RegisterModelVersionAsync(
        string modelId,
        RegisterModelVersionRequest request,
        CancellationToken ct = default)
        => Task.FromResult(_modelVersions.Register(modelId, request));

    public Task<ModelValidationResult> ValidateModelAsync(
        string modelId,
        ValidateModelRequest request,
        CancellationToken ct = default)
        => _modelValidation.ValidateAsync(modelId, request, ct);

    public async Task<WelvoroOperationResponse> EnqueueModelTrainingAsync(
        string modelId,
        ReTrainModelRequest request,
        CancellationToken ct = default)
    {
        // Enqueue returns the job descriptor synchronously. The caller then polls
        // GetModelTrainingJobAsync with the returned JobId to follow progress.
        var job = _modelTraining.Enqueue(modelId, request, ct);
        return new WelvoroOperationResponse
        {
            Id = job.JobId,
            Status = "queued",
            Message = $"Model training job submitted. Poll using job_id '{job.JobId}'.",
            Result = job
        };
    }

    public Task<ModelTrainingResult> GetModelTrainingJobAsync(string jobId, CancellationToken ct = default)
        => _modelTraining.GetJobAsync(jobId, ct);

    public Task<ModelPredictResponse> PredictAsync(ModelPredictRequest request, CancellationToken ct = default)
        => _predictModel.PredictAsync(request, ct);

    public Task<IReadOnlyList<ModelEvaluationEntry>> ListModelEvaluationsAsync(
        string modelId,
        CancellationToken ct = default)
        => Task.FromResult(_modelEvaluation.List(modelId));

    public Task<ModelEvaluationEntry> RecordModelEvaluationAsync(
        string modelId,
        SaveModelEvaluationRequest request,
        CancellationToken ct = default)
        => Task.FromResult(_modelEvaluation.Record(modelId, request));

    public Task<WelvoroModelRegistryEntry> PromoteModelAsync(
        string modelId,
        PromoteModelRequest request,
        CancellationToken ct = default)
        => _modelRegistry.PromoteAsync(modelId, request, ct);

    public Task<WelvoroModelRegistryEntry> RollbackModelAsync(
        string modelId,
        RollbackModelRequest request,
        CancellationToken ct = default)
        => _modelRegistry.RollbackAsync(modelId, request, ct);

    public async Task<string> PrepareBacktestAsync(BacktestRequestDto request, CancellationToken ct = default)
    {
        // The release-mode check returns the request that is actually prepared, which may differ
        // from the one passed in. The returned string is the job id used by the other backtest
        // calls.
        var request2 = await CustomerReleaseMode.EnsureBacktestRequestAllowedAsync(_workerRegistry, request, ct)
                                                .ConfigureAwait(false);
        var jobId = await _backtestJobs.PrepareAsync(request2, ct: ct).ConfigureAwait(false);
        return jobId;
    }

    /// <summary>
    /// Yields null when the job manager has no job under this id.
    /// </summary>
    public Task<BacktestJob?> GetBacktestJobAsync(string jobId)
        => Task.FromResult(_backtestJobs.GetJob(jobId));

    /// <summary>
    /// Artifact access is ensured before the job is looked up. A missing job returns silently, a
    /// job that is not Completed throws, and a completed job without a result saves nothing.
    /// </summary>
    private async Task SaveCompletedBacktestResultsAsync(string jobId)
    {
        await _backtestJobs.EnsureBacktestArtifactAccessAsync(jobId).ConfigureAwait(false);
        var job = _backtestJobs.GetJob(jobId);
        if (job == null)
        {
            return;
        }

        if (job.Status != BacktestJobStatus.Completed)
        {
            throw new InvalidOperationException($"Backtest job '{jobId}' is not completed.");
        }

        if (job.Result != null)
        {
            await _backtestJobs.SaveResultsAsync(jobId, job).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads a backtest's stored history in three steps: ensure artifact access, save any in-memory
    /// result, then read the stored entry and shape it for the response.
    /// </summary>
    public async Task<BacktestHistoryEntry?> GetHistoryDetailAsync(string jobId, bool full)
    {
        await _backtestJobs.EnsureBacktestArtifactAccessAsync(jobId).ConfigureAwait(false);
        var job = _backtestJobs.GetJob(jobId);
        if (job?.Result != null)
        {
            // The full result is saved, so the stored history keeps every trade. Trades are capped
            // only on the entry read back below, and only when full is not requested.
            await _backtestJobs.SaveResultsAsync(jobId, job).ConfigureAwait(false);
        }

        // The read uses CancellationToken.None, so it cannot be cancelled by the caller. A missing
        // entry returns null.
        var entry = await _backtestHistory.ReadAsync(jobId, CancellationToken.None).ConfigureAwait(false);
        if (entry == null)
        {
            return null;
        }

        // Trades are capped only for a non-full read that has a result. A full read returns every
        // stored trade.
        if (!full && entry.BacktestResult != null)
        {
            BacktestJobManager.CapTradesForResponseBudget(entry.BacktestResult);
        }

        // The bars strategy is applied on both paths, with the full flag deciding how bars are
        // presented.
        BacktestHistoryService.ApplyBarsStrategy(entry, full);
        return entry;
    }

    /// <summary>
    /// Uses a full read so orders come back uncapped. Each call also re-saves the in-memory job
    /// result, through GetHistoryDetailAsync.
    /// </summary>
    public async Task<IReadOnlyList<BacktestOrderDto>> GetOrdersAsync(string jobId)
    {
        var detail = await GetHistoryDetailAsync(jobId, full: true).ConfigureAwait(false);
        return detail?.BacktestResult?.Orders ?? [];
    }

    /// <summary>
    /// Also uses a full read, so no trade cap applies. A missing entry or a missing result yields
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyList<TradeDto>> GetTradesAsync(string jobId)
    {
        var detail = await GetHistoryDetailAsync(jobId, full: true).ConfigureAwait(false);
        return detail?.BacktestResult?.Trades ?? [];
    }

    public async Task<WelvoroOperationResponse> CancelBacktestAsync(string jobId)
    {
        var job = _backtestJobs.GetJob(jobId);
        // Statuses are compared by their string form. Every status except Cancelled, Completed and
        // Failed goes to Cancel, and the response then reports Cancelled.
        if (job != null && job.Status.ToString() != BacktestJobStatus.Cancelled.ToString()
            && job.Status != BacktestJobStatus.Completed && job.Status != BacktestJobStatus.Failed)
        {
            _backtestJobs.Cancel(jobId);
            return new WelvoroOperationResponse
            {
                Id = jobId,
                Status = BacktestJobStatus.Cancelled.ToString(),
                Message = $"Backtest job {jobId} has been cancelled."
            };
        }

        // This point is reached only when the job is missing or already finished. A missing job
        // reports Failed, and a finished one reports its current status.
        return new WelvoroOperationResponse
        {
            Id = jobId,
            Status = job != null ? job.Status.ToString() : BacktestJobStatus.Failed.ToString(),
            Message = job == null
                ? $"Backtest job {jobId} was not found."
                : $"Backtest job {jobId} cannot be cancelled (current status={job.Status})."
        };
    }

    /// <summary>
    /// Live sessions are refreshed before the snapshot is read. Without a persistent store the
    /// refresh is skipped and the list is empty.
    /// </summary>
    public async Task<IReadOnlyList<LiveSessionResponse>> ListLiveSessionsAsync(CancellationToken ct = default)
    {
        await RefreshLiveSessionsAsync(ct).ConfigureAwait(false);
        return _persistentWorkerRegistry?.GetLiveSessions() ?? [];
    }

    /// <summary>
    /// With no persistent store, RefreshLiveSessionAsync throws InvalidOperationException, which
    /// reaches the caller through this awaited call.
    /// </summary>
    public async Task<LiveSessionResponse> GetLiveSessionAsync(string sessionId, CancellationToken ct = default)
        => await RefreshLiveSessionAsync(sessionId, ct).ConfigureAwait(false);

    public async Task<LiveSessionActionResponse> TriggerLiveSessionActionAsync(
        string sessionId,
        LiveSessionActionRequest request,
        CancellationToken ct = default)
    {
        // A null response is reported as an unknown session. A non-accepted response throws with
        // the worker's message, so only accepted responses are ever returned.
        var response = await _workerRegistry.TriggerSessionActionAsync(sessionId, request, default).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Live session '{sessionId}' was not found.");
        if (!response.Accepted)
        {
            throw new InvalidOperationException(response.Message ?? $"Live action '{request.ActionId}' was not accepted.");
        }

        return response;
    }

    /// <summary>
    /// brokerId is treated as a backtest job id. The sources are tried in turn: stored history, a
    /// worker addressed by the control prefix, then a remote job linked to the batch.
    /// </summary>
    public async Task<BrokerHistoryResponse?> GetBrokerHistoryAsync(
        string brokerId,
        int limit,
        DateTime? fromUtc,
        DateTime? toUtc)
    {
        // A blank id returns null before any lookup happens.
        if (string.IsNullOrWhiteSpace(brokerId))
        {
            return null;
        }

        // Missing bounds widen to DateTime.MinValue and MaxValue, so an open side keeps every
        // order and trade. These widened values are also echoed in From and To.
        var fromTime = fromUtc ?? DateTime.MinValue;
        var toTime = toUtc ?? DateTime.MaxValue;

        // Same save-then-read sequence as GetHistoryDetailAsync, so the stored entry includes the
        // latest in-memory result.
        await _backtestJobs.EnsureBacktestArtifactAccessAsync(brokerId).ConfigureAwait(false);

        var job = _backtestJobs.GetJob(brokerId);
        if (job?.Result != null)
        {
            await _backtestJobs.SaveResultsAsync(brokerId, job).ConfigureAwait(false);
        }

        var entry = await _backtestHistory.ReadAsync(brokerId, CancellationToken.None).ConfigureAwait(false);

        // A stored result is filtered by the time window and answered locally. ConfigurationId and
        // JobId both carry brokerId.
        if (entry?.BacktestResult != null)
        {
            var (orders, trades) = BrokerHistoryFilter.FromHistoryEntry(entry, fromTime, toTime);
            return new BrokerHistoryResponse
            {
                ConfigurationId = brokerId,
                JobId = brokerId,
                From = fromTime,
                To = toTime,
                Orders = orders,
                Trades = trades
            };
        }

        // Second source: an id that resolves through the "__worker__" control prefix to a worker
        // with a registered HTTP client. That worker is queried with brokerId as both job and
        // configuration id.
        if (RemoteWorkerRouteResolver.TryResolveWorkerName(
            brokerId,
            controlPrefix: WorkerControlPrefix,
            out var workerModelKey) &&
            _workerRegistry.TryGetWorkerHttpClient(workerModelKey, out var workerClient) &&
            workerClient != null)
        {
            var query = BrokerRemoteWorkerQuery.Build(brokerId, brokerId, fromTime, toTime);
            using var response = await workerClient.GetAsync(query).ConfigureAwait(false);
            // A non-success status is not an error here. Control falls through to the remote-job
            // lookup below.
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<BrokerHistoryResponse>().ConfigureAwait(false);
            }
        }

        // Third source, only for remote worker targets: the batch's remote job is looked up, and
        // its worker is queried with the remote job id.
        if (CustomerReleaseMode.IsRemoteWorkerTarget(brokerId))
        {
            var remoteJob = _brokerTrades.FindRemoteJobForBatch(brokerId);
            if (remoteJob is not null && _workerRegistry.TryGetWorkerHttpClient(remoteJob.WorkerName, out var remoteClient) && remoteClient is not null)
            {
                var q = BrokerRemoteWorkerQuery.Build(remoteJob.RemoteJobId, brokerId, fromTime, toTime);
                using var resp = await remoteClient.GetAsync(q).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    // The professional check runs only after a successful remote response. A
                    // denied check therefore throws instead of returning the fetched history.
                    await CustomerReleaseMode.EnsureProfessionalAllowedAsync(_workerRegistry, CustomerReleaseMode.RemoteWorkerFree)
                        .ConfigureAwait(false);
                    return await resp.Content.ReadFromJsonAsync<BrokerHistoryResponse>().ConfigureAwait(false);
                }
            }
        }

        // Reached when no source produced data; the caller receives null, not an exception.
        return null;
    }

    /// <summary>
    /// The prefix passed to RemoteWorkerRouteResolver to recognize ids that address a worker
    /// directly.
    /// </summary>
    private const string WorkerControlPrefix = "__worker__";

    /// <summary>
    /// Without a persistent store this returns an already completed task, so callers can always
    /// await it.
    /// </summary>
    private Task RefreshWorkerNodesAsync(CancellationToken ct)
        => _persistentWorkerRegistry?.RefreshWorkerNodeStatusesAsync(ct) ?? Task.CompletedTask;

    /// <summary>
    /// The throw happens when the method is called, before any task is returned. Through the async
    /// caller it surfaces as an exception from the awaited call.
    /// </summary>
    private Task<LiveSessionResponse> RefreshLiveSessionAsync(string sessionId, CancellationToken ct)
        => _persistentWorkerRegistry?.RefreshLiveSessionAsync(sessionId, ct)
            ?? throw new InvalidOperationException("Persistent live session storage is not available.");

    private Task RefreshLiveSessionsAsync(CancellationToken ct)
        => _persistentWorkerRegistry?.RefreshLiveSessionsAsync(ct) ?? Task.CompletedTask;

    /// <summary>
    /// Blank input or "all" (any casing) yields null. Any other text must match a contract value,
    /// otherwise ArgumentException lists the accepted values.
    /// </summary>
    private static WelvoroModelStatus? ParseNullableModelStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status) || string.Equals(status, "all", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!WelvoroModelStatus.TryFromContractValue(status, out var parsed))
        {
            throw new ArgumentException("Invalid model status. Supported: draft, candidate, approved, production, deprecated, archived, all.");
        }

        return parsed;
    }
}
