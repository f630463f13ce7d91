using System.Text.Json;
using WELVORO.Api.Models;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

/// <summary>
/// The tracker's lookups that the endpoints and the batch optimizer read, the poll loop that reads
/// each active optimization's status from its worker and saves it to the envelope, and its helpers.
/// </summary>
public sealed partial class RemoteJobTracker
{
    static RemoteJobTracker()
    {
        PollInterval = TimeSpan.FromSeconds(2);
        RemoteJsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }

    /// <summary>The tracked job with this local id, reread from the envelope store when it changed there.</summary>
    public RemoteJobInfo? GetJobInfo(string localJobId)
    {
        if (string.IsNullOrWhiteSpace(localJobId))
            return null;
        _jobs.TryGetValue(localJobId, out var tracked);
        return RefreshJob(localJobId, tracked);
    }

    public IReadOnlyList<RemoteJobInfo> GetAllJobs() => _jobs.Values.OrderBy(job => job.StartedAt).ToList();

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _shutdownCts.Cancel();
        try
        {
            _pollingTask.Wait(TimeSpan.FromSeconds(10));
        }
        catch (AggregateException)
        {
        }
        _shutdownCts.Dispose();
        _pollSemaphore.Dispose();
        _downloadsIdleSignal.Dispose();
    }

    private void ThrowIfShuttingDown()
    {
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(RemoteJobTracker));
    }

    private static string GetOwnershipLockName(string localJobId) => "remote-job-" + localJobId;

    private static bool IsTerminal(RemoteJobStatus status) =>
        status is RemoteJobStatus.Completed or RemoteJobStatus.Failed or RemoteJobStatus.Cancelled or RemoteJobStatus.OwnershipConflict;

    private async Task PollLoopAsync()
    {
        var token = _shutdownCts.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PollInterval, token).ConfigureAwait(false);
                ReconcileJobs();
                var due = _jobs.Values
                    .Where(job => !IsTerminal(job.Status)
                        && (job.NextConnectivityAttemptUtc is null || job.NextConnectivityAttemptUtc <= DateTime.UtcNow))
                    .Take(MaxConcurrentPollsPerTick)
                    .ToList();
                await Task.WhenAll(due.Select(job => PollJobAsync(job, token))).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Remote job polling failed; the next tick retries.");
            }
        }
    }

    /// <summary>
    /// Reads one job's status from its worker. Only optimizations have a status call on the
    /// worker client; a backtest waits for its result to be read by the endpoints.
    /// </summary>
    private async Task PollJobAsync(RemoteJobInfo job, CancellationToken token)
    {
        if (!string.Equals(job.JobType, "optimization", StringComparison.OrdinalIgnoreCase))
            return;
        await _pollSemaphore.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var before = job.Status;
            for (var poll = 0; poll < MaxConsecutivePolls; poll++)
            {
                using var client = _clientFactory.CreateClient(job.WorkerName);
                OptimizationStatusResponse? status = null;
                string? failure = client is null ? "Worker '" + job.WorkerName + "' is not available." : null;
                if (client is not null)
                {
                    try
                    {
                        status = await client.GetOptimizationStatusAsync(job.RemoteJobId, token).ConfigureAwait(false);
                        failure = status is null ? "Worker '" + job.WorkerName + "' did not return the job's status." : null;
                    }
                    catch (HttpRequestException ex)
                    {
                        failure = ex.Message;
                    }
                }

                if (status is null)
                {
                    // The worker could not be reached: the next try waits the job's retry delay.
                    job.ConnectivityAttemptCount++;
                    job.LastConnectivityError = failure;
                    job.NextConnectivityAttemptUtc = DateTime.UtcNow.AddSeconds(ComputeRetryDelaySeconds(job.LocalJobId, job.ConnectivityAttemptCount));
                    PersistJob(job, force: true);
                    return;
                }

                job.ConnectivityAttemptCount = 0;
                job.NextConnectivityAttemptUtc = null;
                job.LastConnectivityError = null;
                job.Status = ParseJobStatus(job, status.Status);
                job.CompletedBacktests = status.CompletedBacktests;
                job.Error = status.Error;
                if (job.TotalCombinations > 0)
                    job.ProgressPercent = Math.Min(100d, 100d * job.CompletedBacktests / job.TotalCombinations);
                if (IsTerminal(job.Status))
                {
                    job.CompletedAt ??= DateTime.UtcNow;
                    if (job.Status == RemoteJobStatus.Completed)
                        job.ProgressPercent = 100d;
                    break;
                }
            }

            PersistJob(job, force: job.Status != before);
        }
        catch (JobRevisionConflictException ex)
        {
            _logger.LogWarning(ex, "Remote job {LocalJobId} is now owned elsewhere.", job.LocalJobId);
        }
        finally
        {
            _pollSemaphore.Release();
        }
    }

    private void ReconcileJob(string localJobId)
    {
        _jobs.TryGetValue(localJobId, out var tracked);
        RefreshJob(localJobId, tracked);
    }

    private void AdoptRecord(StoredJobRecord record)
    {
        var job = record.Job;
        _jobs[job.LocalJobId] = job;
        _trackedRevisions[job.LocalJobId] = record.Revision;
        _trackedGenerationTokens[job.LocalJobId] = record.GenerationToken;
        _envelopeDiagnostics[job.LocalJobId] = new RemoteJobSnapshot(job.Status, job.ProgressPercent, record.UpdatedAtUtc);
    }

    private void ForgetJob(string localJobId)
    {
        _jobs.TryRemove(localJobId, out _);
        _trackedRevisions.TryRemove(localJobId, out _);
        _trackedGenerationTokens.TryRemove(localJobId, out _);
        _envelopeDiagnostics.TryRemove(localJobId, out _);
    }

    private static bool IsSameJob(RemoteJobInfo left, RemoteJobInfo right) =>
        string.Equals(left.LocalJobId, right.LocalJobId, StringComparison.Ordinal)
        && string.Equals(left.RemoteJobId, right.RemoteJobId, StringComparison.Ordinal)
        && string.Equals(left.WorkerName, right.WorkerName, StringComparison.Ordinal)
        && string.Equals(left.JobType, right.JobType, StringComparison.Ordinal)
        && left.StartedAt == right.StartedAt;

    /// <summary>
    /// Another process took the job's envelope: the job stops here with the status it had, and
    /// this process no longer writes it.
    /// </summary>
    private void HandleOwnershipConflict(RemoteJobInfo jobInfo)
    {
        if (jobInfo.Status != RemoteJobStatus.OwnershipConflict)
            jobInfo.StatusBeforeOwnershipConflict = jobInfo.Status;
        jobInfo.Status = RemoteJobStatus.OwnershipConflict;
        jobInfo.Error = "Remote job '" + jobInfo.LocalJobId + "' is owned by another platform process.";
        _logger.LogWarning("Remote job {LocalJobId} on worker {WorkerName} lost its envelope ownership.", jobInfo.LocalJobId, jobInfo.WorkerName);
    }

    /// <summary>A valid result header ends the backtest: it is complete with all its bars.</summary>
    private static void ApplyBacktestHeader(RemoteJobInfo jobInfo, BacktestResultResponse header)
    {
        jobInfo.Status = RemoteJobStatus.Completed;
        jobInfo.ProgressPercent = 100d;
        jobInfo.ProcessedBars = jobInfo.TotalBars;
        jobInfo.CompletedAt ??= DateTime.UtcNow;
    }
}
