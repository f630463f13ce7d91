/*
 * Accepts a batch, registers it in memory and starts its run on the thread pool. The run spreads
 * the batch's items over a per-batch semaphore, so only the allowed number of backtests run at
 * once. Each item record is updated under the job's own lock and set to a finished status, and the
 * whole batch is written once as a manifest after every item has ended. A service-wide lock ties
 * together batch registration, the count of running executions and the shutdown flag, so the last
 * execution to end after shutdown begins can signal that every run has drained.
 */
using System.Collections.Concurrent;
using WELVORO.Api.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// BatchBacktestService's start: the constructor, the batch list and status, and the run core. A
/// batch runs each item as a backtest
/// through BacktestService, at most MaxConcurrentBacktests at a time, copies the finished backtest
/// into its record and saves the batch through BatchBacktestResultSerializer.
/// </summary>
public sealed partial class BatchBacktestService
{
    /// <summary>
    /// Guards activeExecutionCount, executionTasks, shutdownFailures and every read of
    /// shutdownRequested that must agree with them.
    /// </summary>
    private readonly object syncRoot = new();
    /// <summary>
    /// Holds only the batches started by this service instance; batch ids are compared ordinally.
    /// </summary>
    private readonly ConcurrentDictionary<string, BatchBacktestJob> jobs = new(StringComparer.Ordinal);
    private readonly List<Task> executionTasks = [];
    private readonly List<Exception> shutdownFailures = [];
    /// <summary>
    /// Continuations run asynchronously because TrySetResult is called inside the syncRoot lock;
    /// otherwise an awaiter would resume while that lock is still held.
    /// </summary>
    private readonly TaskCompletionSource executionsDrained = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public BatchBacktestService(
        BacktestService backtestService,
        ResultSerializer resultSerializer,
        BatchBacktestResultSerializer batchResultSerializer,
        WebSocketHandler webSocketHandler,
        JobRepository jobRepository,
        ILogger<BatchBacktestService> logger)
    {
        this.backtestService = backtestService;
        this.resultSerializer = resultSerializer;
        this.batchResultSerializer = batchResultSerializer;
        this.webSocketHandler = webSocketHandler;
        this.jobRepository = jobRepository;
        this.logger = logger;
    }

    /// <summary>
    /// Returns a copy of the in-memory jobs, so batches started later do not change the array a
    /// caller holds.
    /// </summary>
    public IReadOnlyList<BatchBacktestJob> GetAllBatches() => jobs.Values.ToArray();

    /// <summary>A batch of this run from memory, else a stored one; null for an unknown id.</summary>
    public BatchBacktestStatusResponse? GetBatchStatus(string batchId)
    {
        // A batch still in memory is built from its live job, and each started backtest is read
        // through backtestService.GetJob.
        if (jobs.TryGetValue(batchId, out var job))
            return BuildStatusResponse(BuildManifest(job), backtestService.GetJob);
        // Otherwise the stored manifest is loaded, and no stored manifest gives null.
        var stored = jobRepository.LoadBatchManifest(batchId);
        return stored is null ? null : BuildStatusResponse(stored);
    }

    /// <summary>Starts a batch and returns its id at once; its backtests run in the background.</summary>
    public string StartBatch(BatchBacktestRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Rejects a null list, an empty list and a list with any null entry.
        if (request.Backtests is not { Count: > 0 } || request.Backtests.Any(backtest => backtest is null))
            throw new ArgumentException("A batch needs at least one backtest request.", nameof(request));
        if (request.MaxConcurrentBacktests < 1)
            throw new ArgumentException("MaxConcurrentBacktests must be at least 1.", nameof(request));

        var batchId = Guid.NewGuid().ToString("N");
        // Until an item's backtest starts, its id names the item's place in the batch.
        var items = request.Backtests.Select((backtest, index) => new BacktestJobRecord
        {
            BatchItemId = batchId + "-" + index,
            ItemIndex = index,
            LocalBacktestId = ExecutionPrefix + batchId + "-" + index,
            Request = backtest
        }).ToList();
        var job = new BatchBacktestJob(batchId, request.BatchName, request.MaxConcurrentBacktests, items);
        lock (syncRoot)
        {
            // The shutdown check and the registration share the lock. Once the flag is set, no new
            // job, count or task is added, and StartBatch throws ObjectDisposedException.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref shutdownRequested) != 0, this);
            jobs[batchId] = job;
            // Counted before the task exists, so the decrement in ExecuteBatchAsync's finally can
            // never run ahead of this increment.
            activeExecutionCount++;
            // Task.Run keeps every part of the run off the caller's thread, so StartBatch returns
            // without doing any of it.
            job.ExecutionTask = Task.Run(() => ExecuteBatchAsync(job));
            executionTasks.Add(job.ExecutionTask);
        }

        return batchId;
    }

    private async Task ExecuteBatchAsync(BatchBacktestJob job)
    {
        try
        {
            lock (job.SyncRoot)
                job.Status = BatchBacktestStatus.Running;
            // One semaphore per batch: with MaxConcurrentBacktests 2 and five items, two backtests
            // run and the other three wait for a released slot.
            using var slots = new SemaphoreSlim(job.MaxConcurrentBacktests);
            await Task.WhenAll(job.Items.Select(record => ExecuteItemAsync(job, record, slots))).ConfigureAwait(false);

            // Read after every item has ended; a cancelled token marks the batch as interrupted
            // for ResolveBatchStatus.
            var interrupted = job.CancellationToken.IsCancellationRequested;
            var status = ResolveBatchStatus(job, interrupted);
            lock (job.SyncRoot)
            {
                job.Status = status;
                job.CompletedAt = DateTime.UtcNow;
                // A failed batch takes the first non-blank item error in item order, or a fixed
                // message when no item has one.
                if (status == BatchBacktestStatus.Failed)
                    job.Error = job.Items.Select(item => item.Error).FirstOrDefault(error => !string.IsNullOrWhiteSpace(error))
                        ?? "The batch stopped before any backtest completed.";
            }

            // Saved only after Status, CompletedAt and Error are set, so the manifest carries the
            // final state.
            batchResultSerializer.Save(BuildManifest(job));
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so the execution task itself ends
            // normally.
            logger.LogError(ex, "Batch backtest {BatchId} could not be finished.", job.BatchId);
            // A failure while the service stops is reported by the shutdown as well.
            lock (syncRoot)
                if (Volatile.Read(ref shutdownRequested) != 0)
                    shutdownFailures.Add(ex);
        }
        finally
        {
            // Runs on every path, so waiters on the job are released even after a failure.
            job.Complete();
            lock (syncRoot)
            {
                activeExecutionCount--;
                // Only the last execution to end while shutdown is requested completes
                // executionsDrained; TrySetResult makes a repeated call harmless.
                if (activeExecutionCount == 0 && Volatile.Read(ref shutdownRequested) != 0)
                    executionsDrained.TrySetResult();
            }
        }
    }

    /// <summary>
    /// One item: its backtest starts when a slot is free and is followed to its end; a failure to
    /// start or to read its result fails the item, a stop of the batch stops it.
    /// </summary>
    private async Task ExecuteItemAsync(BatchBacktestJob job, BacktestJobRecord record, SemaphoreSlim slots)
    {
        var token = job.CancellationToken;
        string? backtestId = null;
        try
        {
            // If the token is cancelled during this wait, WaitAsync throws before the inner try is
            // entered, so Release is never called for a slot that was not taken.
            await slots.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Once the backtest has started, its real id replaces the placeholder id that
                // StartBatch gave the record.
                backtestId = await backtestService.StartBacktestAsync(record.Request, token).ConfigureAwait(false);
                lock (job.SyncRoot)
                {
                    record.LocalBacktestId = backtestId;
                    record.Status = BacktestJobStatus.Running;
                    record.StartedAt = DateTime.UtcNow;
                }

                BacktestJob? child;
                try
                {
                    child = await backtestService.WaitForTerminalStateAsync(backtestId, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // After a batch stop, the backtest is asked to cancel with
                    // CancellationToken.None because the batch token is already cancelled; its
                    // current state is then read back.
                    await backtestService.RequestCallerOwnedCancellationAsync(backtestId, CancellationToken.None).ConfigureAwait(false);
                    child = backtestService.GetJob(backtestId);
                }

                // A null child leaves the record as it was.
                if (child is not null)
                    lock (job.SyncRoot)
                        CopyJobToRecord(record, child);
                await ProcessItemAsync(backtestId, job).ConfigureAwait(false);
            }
            finally
            {
                // Releases the slot on every path once it was taken, including a failed start or a
                // failed result read.
                slots.Release();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            lock (job.SyncRoot)
                record.Status = BacktestJobStatus.Stopped;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Batch {BatchId} item {ItemIndex} failed.", job.BatchId, record.ItemIndex);
            lock (job.SyncRoot)
            {
                record.Status = BacktestJobStatus.Failed;
                record.Error = ex.Message;
            }
        }

        // Example: a backtest that the batch stop left Cancelled is stored as Stopped, and so is a
        // record still marked Running.
        lock (job.SyncRoot)
        {
            // A stored batch knows only Completed, Failed and Stopped as finished items.
            if (record.Status is not (BacktestJobStatus.Completed or BacktestJobStatus.Failed))
                record.Status = BacktestJobStatus.Stopped;
            // An item stopped before it started gets a completion time as well.
            record.CompletedAt ??= DateTime.UtcNow;
            // Clamping keeps CompletedAt from being earlier than StartedAt, which the serializer's
            // item validation requires.
            if (record.StartedAt > record.CompletedAt)
                record.StartedAt = record.CompletedAt;
        }

        // Items that never obtained a backtest id are not broadcast.
        if (backtestId is not null)
            await BroadcastItemAsync(backtestId, job).ConfigureAwait(false);
    }

    private static BatchBacktestManifest BuildManifest(BatchBacktestJob job)
    {
        // Built under the job's lock, so the manifest is one consistent copy of the batch state
        // and the item state.
        lock (job.SyncRoot)
        {
            return new BatchBacktestManifest
            {
                BatchId = job.BatchId,
                BatchName = job.BatchName,
                Status = job.Status.ToString(),
                StartedAt = job.StartedAt,
                CompletedAt = job.CompletedAt,
                MaxConcurrentBacktests = job.MaxConcurrentBacktests,
                Error = job.Error,
                Items = job.Items.Select(item => new BatchBacktestManifestItem
                {
                    BatchItemId = item.BatchItemId,
                    ItemIndex = item.ItemIndex,
                    LocalBacktestId = item.LocalBacktestId,
                    Status = item.Status.ToString(),
                    ProcessedBars = item.ProcessedBars,
                    TotalBars = item.TotalBars,
                    StartedAt = item.StartedAt,
                    CompletedAt = item.CompletedAt,
                    TotalTrades = item.TotalTrades,
                    Error = item.Error
                }).ToList()
            };
        }
    }

    /// <summary>
    /// The parse is case-sensitive, and a status string that names no BacktestJobStatus throws.
    /// </summary>
    private static BatchBacktestItemStatus ToItemStatus(BatchBacktestManifestItem item) => new()
    {
        BatchItemId = item.BatchItemId,
        ItemIndex = item.ItemIndex,
        LocalBacktestId = item.LocalBacktestId,
        Status = Enum.Parse<BacktestJobStatus>(item.Status, false),
        ProcessedBars = item.ProcessedBars,
        TotalBars = item.TotalBars,
        StartedAt = item.StartedAt,
        CompletedAt = item.CompletedAt,
        TotalTrades = item.TotalTrades,
        Error = item.Error
    };

    /// <summary>
    /// Unlike the finished statuses of a stored batch, Cancelled also counts as terminal here.
    /// </summary>
    private static bool IsTerminalStatus(BacktestJobStatus status) =>
        status is BacktestJobStatus.Completed or BacktestJobStatus.Failed or BacktestJobStatus.Cancelled or BacktestJobStatus.Stopped;

    private static void AddFailure(List<Exception> failures, Exception exception)
    {
        // An AggregateException is flattened so that each inner failure is listed on its own.
        if (exception is AggregateException aggregate)
            failures.AddRange(aggregate.Flatten().InnerExceptions);
        else
            failures.Add(exception);
    }

    /// <summary>Stops every batch and waits until their runs have ended.</summary>
    public ValueTask DisposeAsync() => new(BeginShutdown());

    /// <summary>
    /// Blocks the calling thread until the shutdown has finished.
    /// </summary>
    public void Dispose() => BeginShutdown().GetAwaiter().GetResult();
}
