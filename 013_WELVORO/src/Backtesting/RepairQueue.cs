/*
 * Merges repair requests by job type and key, and runs one background worker per job type that
 * works through them one at a time. EnqueueRepair works under _gate: it widens any pending range
 * for the same key, starts a worker only when the type has no entry in _jobs, and returns that
 * worker's task. The worker polls every 100 ms and runs a due entry only when no data update is
 * pending and either the queue has been quiet for the settle delay or the entry has waited long
 * enough. A failed repair is put back with a backoff delay, and the worker removes itself from
 * _jobs once nothing is pending.
 */
using WELVORO.Api.Services;

namespace Backtesting;

internal sealed partial class RepairQueue : IDisposable
{
    /// <summary>
    /// Called with the job type; while it returns true, the worker runs no repair for that type.
    /// </summary>
    private readonly Func<string, bool> _isDataUpdatePending;
    private readonly Action<Exception> _onUnexpectedError;
    /// <summary>
    /// All timing goes through this clock and the delay below, so due checks and the 100 ms polling
    /// follow whatever functions were supplied.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Quiet time since the last enqueue for a type before its repairs may start.
    /// </summary>
    private readonly TimeSpan _settleDelay;
    /// <summary>
    /// Lets an entry run after waiting this long since it was first queued, even while new enqueues
    /// keep the settle window open.
    /// </summary>
    private readonly TimeSpan _opportunisticSkipAfter;
    private bool _disposed;

    public Task EnqueueRepair(
        string jobType,
        string key,
        DateTime startUtc,
        DateTime endUtc,
        Func<DateTime, DateTime, CancellationToken, Task> repair)
    {
        lock (_gate)
        {
            // Once disposed, requests are dropped and callers get a completed task.
            if (_disposed)
                return Task.CompletedTask;

            var created = false;
            if (!_jobs.TryGetValue(jobType, out var job))
            {
                job = new SymbolRepairQueue();
                _jobs.Add(jobType, job);
                created = true;
            }

            var enqueuedAtUtc = _utcNow();
            // Each enqueue restarts the settle window for the whole job type.
            job.LastEnqueuedAtUtc = enqueuedAtUtc;

            if (job.Pending.TryGetValue(key, out var existing))
            {
                // Ranges are widened, not replaced: pending 10:00–11:00 plus a request for
                // 10:30–12:00 gives 10:00–12:00. The newest delegate wins, while QueuedAtUtc keeps
                // the first enqueue time.
                existing.StartUtc = startUtc < existing.StartUtc ? startUtc : existing.StartUtc;
                existing.EndUtc = endUtc > existing.EndUtc ? endUtc : existing.EndUtc;
                existing.Repair = repair;
            }
            else
            {
                job.Pending.Add(key, new PendingRepair(startUtc, endUtc, enqueuedAtUtc, repair));
            }

            // One worker per type; every caller gets the same task, which finishes when that queue
            // drains.
            if (created)
                job.Worker = Task.Run(() => RunWorkerAsync(jobType, job, CancellationToken.None));

            return job.Worker;
        }
    }

    private async Task RunWorkerAsync(string symbol, SymbolRepairQueue queue, CancellationToken cancellation)
    {
        try
        {
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                PendingRepair? current = null;
                string? currentKey = null;

                lock (_gate)
                {
                    // Removing the entry under the same lock as EnqueueRepair means a later
                    // request either joins this queue before the check or starts a new worker.
                    if (queue.Pending.Count == 0)
                    {
                        _jobs.Remove(symbol);
                        return;
                    }

                    var now = _utcNow();
                    // An entry is due when it has no retry time or the retry time has passed; when
                    // none is due, the default pair has a null Value.
                    var due = queue.Pending.FirstOrDefault(
                        entry => entry.Value.NextAttemptUtc is not { } nextAttemptUtc || nextAttemptUtc <= now);

                    if (due.Value is not null &&
                        !_isDataUpdatePending(symbol) &&
                        (now - queue.LastEnqueuedAtUtc >= _settleDelay ||
                         now - due.Value.QueuedAtUtc >= _opportunisticSkipAfter))
                    {
                        current = due.Value;
                        currentKey = due.Key;
                        // The entry is removed before running, so requests for the same key made
                        // during the repair create a fresh pending entry.
                        queue.Pending.Remove(due.Key);
                    }
                }

                if (current is null)
                {
                    await _delay(TimeSpan.FromMilliseconds(100), cancellation).ConfigureAwait(false);
                    continue;
                }

                try
                {
                    // The repair runs outside the lock, so enqueues are not blocked while it
                    // works.
                    await current.Repair(current.StartUtc, current.EndUtc, cancellation).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    lock (_gate)
                    {
                        current.Attempts++;
                        // Attempts grows on each failure and sets the backoff passed to
                        // MarketDataRepairService.CalculateRetryDelay.
                        current.NextAttemptUtc = _utcNow() + MarketDataRepairService.CalculateRetryDelay(current.Attempts, MarketDataRepairStatus.Retrying);
                        // If the key was queued again during the failed run, the ranges are merged
                        // into that entry and the retry state is carried over.
                        if (queue.Pending.TryGetValue(currentKey!, out var pending))
                        {
                            pending.StartUtc = current.StartUtc < pending.StartUtc ? current.StartUtc : pending.StartUtc;
                            pending.EndUtc = current.EndUtc > pending.EndUtc ? current.EndUtc : pending.EndUtc;
                            pending.Attempts = current.Attempts;
                            pending.NextAttemptUtc = current.NextAttemptUtc;
                        }
                        else
                        {
                            queue.Pending.Add(currentKey!, current);
                        }
                    }

                    try
                    {
                        // Exceptions from the error callback are swallowed, so the worker keeps
                        // running.
                        _onUnexpectedError(ex);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other exception ends this worker, and its pending entries stay in the queue
            // object.
            _onUnexpectedError(ex);
        }
        finally
        {
            lock (_gate)
            {
                // The reference check keeps a newer queue registered under the same type from
                // being removed.
                if (_jobs.TryGetValue(symbol, out var registered) && ReferenceEquals(registered, queue))
                    _jobs.Remove(symbol);
            }
        }
    }
}
