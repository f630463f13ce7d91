/*
 * Starts optimization runs as background jobs and carries each run to its end. StartOptimization
 * normalizes and validates the request, then claims the id with a cross-process file lease. Under
 * the lifecycle lock it registers the job and launches RunJobAsync, and a continuation tracks that
 * task for shutdown. RunJobAsync checks the licence, waits for CPU units, and runs an engine whose
 * completions feed the job. It then records the outcome, stores the job through the serializer and
 * releases the lease. The other helpers rank summaries, flatten exceptions, look up and expand
 * parameters, and test data coverage.
 */
using System.Globalization;
using App.Conversion;
using WELVORO.Api.Models;
using WELVORO.Core.Concurrency;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Api.Services;

/// <summary>
/// The optimization start: a request is normalized and checked, registered as a job under its id
/// and lease, and run on the thread pool, where the engine evaluates its candidates as backtests
/// within the CPU governor's share and the job gathers them as they complete.
/// </summary>
public sealed partial class OptimizationService
{
    /// <summary>
    /// Product code sent with the licence check in RunJobAsync.
    /// </summary>
    private const string LicensedProductCode = "optimization";

    /// <summary>Starts a run and returns its job while it is still Pending.</summary>
    public OptimizationJob StartOptimization(OptimizationRequest request, string? optimizationId = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Validation runs on the normalized request, and every later step uses that same
        // normalized copy.
        request = NormalizeRequest(request);
        ValidateOptimizationParameters(request);
        // A generated id is "opt-" followed by 32 hex digits. A caller-given id is validated the
        // same way.
        var id = optimizationId ?? "opt-" + Guid.NewGuid().ToString("N");
        NameValidation.ValidateName(id, nameof(optimizationId));

        // TotalCombinations is an estimate from the ranges and strategy, capped by MaxBacktests.
        var job = new OptimizationJob(id, request)
        {
            TotalCombinations = OptimizationEngine.EstimateCombinations(
                request.Parameters,
                request.Strategy,
                request.GridSearchConfig,
                request.GeneticConfig,
                1,
                request.MaxBacktests),
            Phase = "Queued",
        };

        Task run;
        // The disposal check, the lease, the registration and the task tracking happen together
        // under the lock, so disposal cannot slip between them and miss a starting job.
        lock (_lifecycleSync)
        {
            if (Volatile.Read(ref _isDisposed) != 0)
                throw new ObjectDisposedException(nameof(OptimizationService));
            // The lease guards the id across processes sharing the data folder.
            var lease = CrossProcessFileLock.TryAcquire(LeaseFolder, "optimization-" + id)
                ?? throw new InvalidOperationException("Request id '" + id + "' is already in use.");
            if (!_jobs.TryAdd(id, job))
            {
                // The lease is released before throwing, so a failed start does not keep the id
                // locked.
                lease.Dispose();
                throw new InvalidOperationException("Request id '" + id + "' is already in use.");
            }
            _leasesByOptimizationId[id] = lease;
            // The run is started but not awaited, so the method returns while the job is still
            // Pending.
            run = Task.Run(() => RunJobAsync(job));
            _startingJobTasks.Add(run);
        }

        // Untracks the finished task and keeps any fault for shutdown. Once the service is
        // disposed and the last starting task ends, it releases whoever waits for the drain.
        _ = run.ContinueWith(finished =>
        {
            lock (_lifecycleSync)
            {
                _startingJobTasks.Remove(finished);
                if (finished.Exception is { } failure)
                    _shutdownExceptions.Add(failure);
                if (_isDisposed != 0 && _startingJobTasks.Count == 0)
                    _startingJobsDrained.TrySetResult();
            }
        }, TaskScheduler.Default);
        return job;
    }

    /// <summary>Runs a request to its end and returns its finished job (the walk-forward's inner runs).</summary>
    internal async Task<OptimizationJob> RunOptimizationAsync(
        OptimizationRequest request,
        string optimizationId,
        CancellationToken cancellationToken)
    {
        var job = StartOptimization(request, optimizationId);
        // Cancelling the caller's token asks the job to cancel; the registration is undone when
        // the method returns.
        using var registration = cancellationToken.Register(() => job.TryRequestCancel());
        // Waits for the job to reach a terminal state, which the finally block of RunJobAsync
        // brings about.
        await job.TerminalState.ConfigureAwait(false);
        return job;
    }

    /// <summary>
    /// The walk-forward's inner runs share this service; the scope keeps their ids apart from the
    /// caller's own, and nothing needs undoing when it ends.
    /// </summary>
    /// <summary>Where candidates are stored, for the walk-forward's trade rule; null without storage.</summary>
    internal OptimizationResultSerializer? ResultSerializer => _resultSerializer;

    /// <summary>
    /// The scope argument is ignored and the returned scope does nothing when disposed.
    /// </summary>
    internal IDisposable EnsureRequestIsolation(string? scope) => new IsolationScope();

    private string LeaseFolder
    {
        get
        {
            // The folder is created on every read, so the lease never fails for a missing
            // directory.
            var folder = Path.Combine(_dataFolder, "locks", "optimization");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    private async Task RunJobAsync(OptimizationJob job)
    {
        var request = job.Request;
        // Either the job's own cancellation or the service's shutdown stops the run.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(job.CancellationToken, _lifecycleCancellation.Token);
        var token = linked.Token;
        try
        {
            // The licence is checked before CPU units are requested, so a run without entitlement
            // never holds capacity.
            if (_protectionService is not null)
            {
                // The licence check stays in force: a run starts only on an entitled licence.
                var feature = RequiredActiveLicenseFeature.ProtectedNativeWorkload.ToString();
                var entitlement = await _protectionService.CheckStatusAsync(LicensedProductCode, feature, true, token).ConfigureAwait(false);
                _protectionService.EnsureFeatureEntitled(entitlement, LicensedProductCode, feature);
            }
            // Asks for as many units as the run's parallelism, at least 1. The using scope is the
            // try block, so the units are returned before the catch and finally blocks run.
            using var cpu = await _cpuCapacityGovernor
                .AcquireAsync(Math.Max(1, request.MaxDegreeOfParallelism), token)
                .ConfigureAwait(false);
            // Status becomes Running only after the units are granted; until then the job waits in
            // its earlier state.
            job.Status = OptimizationJobStatus.Running;
            job.Phase = "Running";

            var completion = new BacktestCompletionContext { Owner = this, Job = job };
            var engine = new OptimizationEngine(
                _dataFolder,
                _loggerFactory,
                (algorithmId, parameters) => _algorithmFactory.Create(algorithmId, parameters, request.Folder)!,
                _resultSerializer!,
                TimeSpan.FromHours(1),
                _config!,
                _protectionService!,
                _symbolPropertiesDb,
                _tradingHoursDefinitionStore,
                MaxRetainedOptimizationResults,
                _futures,
                runDataPreparation: _dataPreparation,
                dataPreparationStatusChanged: status => BroadcastRunDataPreparationAsync(job, status));
            // Completed candidates reach the job through this handler as they finish, before
            // RunAsync returns.
            engine.BacktestCompleted += completion.OnBacktestCompleted;
            // An empty market-bars hash is passed, so no hash is shared across candidates.
            var results = await engine.RunAsync(request, string.Empty, token).ConfigureAwait(false);

            // The summary and the final state are set under the job's lock, so readers never see
            // Completed without its results.
            lock (job.SyncRoot)
            {
                var best = job.Summaries.FirstOrDefault();
                job.CompletedSummary = new OptimizationCompletedSummary(
                    null,
                    job.BestMetricValue,
                    best,
                    null,
                    job.Warnings.Count == 0 ? null : job.Warnings.ToList());
                // At most MaxRetainedOptimizationResults results are kept on the job.
                job.Results.AddRange(results.Take(MaxRetainedOptimizationResults));
                job.ProgressPercent = 100d;
                job.Phase = "Completed";
                job.Status = OptimizationJobStatus.Completed;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            job.Phase = "Cancelled";
            job.Status = OptimizationJobStatus.Cancelled;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Optimization {OptimizationId} failed", job.Id);
            job.Error = ex.Message;
            job.Phase = "Failed";
            job.Status = OptimizationJobStatus.Failed;
        }
        finally
        {
            // The job is completed before it is stored. Invalid data, IO and argument errors from
            // storing are logged, while other exceptions escape to the start continuation's
            // shutdown list.
            job.CompleteShutdown(true);
            try
            {
                if (_resultSerializer is not null)
                    await _resultSerializer.SaveResultsAsync(job.Id, job).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException)
            {
                _logger.LogError(ex, "Optimization {OptimizationId} result was not stored", job.Id);
            }
            // The lease goes last, so another process cannot reuse the id while the job is being
            // stored.
            if (_leasesByOptimizationId.TryRemove(job.Id, out var lease))
                lease.Dispose();
        }
    }

    /// <summary>
    /// Successful runs first, then the higher target metric, then the ordinally smaller backtest id,
    /// so the retained rows do not depend on completion order.
    /// </summary>
    private static int CompareSummaries(OptimizationBacktestSummary left, OptimizationBacktestSummary right)
    {
        // Same ordering as the engine's result buffer. For example, a failed run with metric 9
        // sorts after a successful run with metric 1.
        var bySuccess = right.Success.CompareTo(left.Success);
        if (bySuccess != 0)
            return bySuccess;
        var leftMetric = left.TargetMetricValue is { } l && double.IsFinite(l) ? l : double.NegativeInfinity;
        var rightMetric = right.TargetMetricValue is { } r && double.IsFinite(r) ? r : double.NegativeInfinity;
        var byMetric = rightMetric.CompareTo(leftMetric);
        return byMetric != 0 ? byMetric : string.CompareOrdinal(left.BacktestId, right.BacktestId);
    }

    /// <summary>
    /// Nested aggregates are flattened, so the list holds only the inner exceptions.
    /// </summary>
    private static void AddException(List<Exception> exceptions, Exception exception)
    {
        if (exception is AggregateException aggregate)
            exceptions.AddRange(aggregate.Flatten().InnerExceptions);
        else
            exceptions.Add(exception);
    }

    private static bool TryGetParameterValue(IReadOnlyDictionary<string, object> parameters, string name, out object? value)
    {
        foreach (var pair in parameters)
        {
            // Keys are trimmed and compared without case, and the first match in enumeration order
            // wins; for example, " Period " matches "period".
            if (string.Equals(pair.Key.Trim(), name, StringComparison.OrdinalIgnoreCase))
            {
                value = pair.Value;
                return true;
            }
        }
        value = null;
        return false;
    }

    /// <summary>
    /// Expands one range into its values by enumerating the combinations of that single range.
    /// </summary>
    private static List<object?> ExpandParameterValues(ParameterRange range) =>
        OptimizationEngine.EnumerateCombinations([range]).Select(candidate => (object?)candidate[range.Name]).ToList();

    /// <summary>
    /// Dates are compared by day only, and any overlap counts as coverage; data that starts inside
    /// the requested span still passes.
    /// </summary>
    private static bool HasDataCoverage(IDataLoader dataLoader, Symbol symbol, Timeframe timeframe, DateTime from, DateTime to)
    {
        var (start, end) = dataLoader.GetAvailableDateRange(symbol, timeframe);
        return start is not null && end is not null && start.Value.Date <= to.Date && end.Value.Date >= from.Date;
    }

    /// <summary>
    /// A scope with nothing to undo, returned by EnsureRequestIsolation.
    /// </summary>
    private sealed class IsolationScope : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
