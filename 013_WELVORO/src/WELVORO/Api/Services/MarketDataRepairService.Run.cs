/*
 * Runs queued market-data repair jobs one at a time on a background loop. Each pass claims the
 * next due job under a lease that is tied to this instance's runner id, then runs the supplied
 * repair delegate and confirms a reported success with the verify delegate. The outcome goes back
 * to the store with a retry time. Every timestamp comes from one clock, which can be injected for
 * tests. Dispose cancels the loop, and both dispose methods share a lock so that only the first
 * call tears anything down.
 */
using Analytics.Series;

namespace WELVORO.Api.Services;

public sealed partial class MarketDataRepairService
{
    /// <summary>
    /// Once a job's Attempts has reached this count, any run that is not a success is stored as
    /// Abandoned instead of Failed.
    /// </summary>
    private const int MaximumAttempts = 5;
    private readonly object _gate = new();
    /// <summary>
    /// Cancelling this ends the claim loop and is passed to every repair and verify call.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Identifies this instance's claims to the store in both ClaimNextJob and UpdateJobStatus.
    /// </summary>
    private readonly string _runnerId = Guid.NewGuid().ToString("N");
    private Task? _runTask;

    /// <summary>
    /// PollInterval is the idle wait between empty claims and after errors. LeaseDuration is how
    /// long a claimed job stays reserved for this runner.
    /// </summary>
    static MarketDataRepairService()
    {
        PollInterval = TimeSpan.FromSeconds(5);
        LeaseDuration = TimeSpan.FromMinutes(10);
    }

    public MarketDataRepairService(string databasePath, Action<Exception> onError, Func<DateTime>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(onError);
        _store = new MarketDataRepairJobStore(databasePath);
        _onError = onError;
        // Every timestamp comes from this clock: the enqueue time, the claim time, the update time
        // and the next attempt time.
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public MarketDataRepairJob Enqueue(MarketDataRepairRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Enqueueing after disposal throws, even though the store itself would still accept the
        // row.
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _store.Enqueue(request, _clock());
    }

    public IReadOnlyList<MarketDataRepairJob> GetRecentJobs() => _store.GetRecentJobs();

    /// <summary>The wait before the next attempt doubles per attempt from 30 seconds, capped at one hour; a final status waits nothing.</summary>
    public static TimeSpan CalculateRetryDelay(int attempts, MarketDataRepairStatus status)
    {
        var cap = TimeSpan.FromHours(1);
        if (status is MarketDataRepairStatus.Succeeded or MarketDataRepairStatus.Abandoned)
            return TimeSpan.Zero;

        // The exponent is clamped to 0..16, so an attempt count of 0 or less still gives 30
        // seconds. For example, 1 attempt gives 30 s, 3 attempts give 120 s, and 8 attempts give
        // 3840 s, which the cap cuts to 3600 s.
        var seconds = 30d * Math.Pow(2, Math.Clamp(attempts - 1, 0, 16));
        return TimeSpan.FromSeconds(Math.Min(seconds, cap.TotalSeconds));
    }

    private async Task RunAsync(
        Func<MarketDataRepairRequest, CancellationToken, Task<MarketDataRepairResult>> repair,
        Func<MarketDataRepairRequest, CancellationToken, Task<bool>> verify,
        Func<string, bool>? startupActive)
    {
        var token = _stopping.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // A null result means no job is due, so the loop sleeps one poll interval and then
                // claims again.
                var job = _store.ClaimNextJob(_runnerId, _clock(), LeaseDuration, startupActive);
                if (job is null)
                {
                    await Task.Delay(PollInterval, token).ConfigureAwait(false);
                    continue;
                }

                await RunJobAsync(job, repair, verify, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // The error is reported and the loop pauses for a poll interval, so a store that
                // keeps failing does not spin the loop.
                _onError(ex);
                try { await Task.Delay(PollInterval, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>
    /// A reported success counts only once verify confirms it; anything else is stored as Failed,
    /// which the store claims again when its next attempt is due, until the attempts run out and
    /// the job is abandoned.
    /// </summary>
    private async Task RunJobAsync(
        MarketDataRepairJob job,
        Func<MarketDataRepairRequest, CancellationToken, Task<MarketDataRepairResult>> repair,
        Func<MarketDataRepairRequest, CancellationToken, Task<bool>> verify,
        CancellationToken token)
    {
        MarketDataRepairStatus status;
        string? reason;
        try
        {
            var result = await repair(job.Request, token).ConfigureAwait(false);
            status = result.Status;
            reason = result.Reason;
            // Verify runs only after a reported success. A refusal turns the success into a
            // failure and keeps any reason that repair gave.
            if (status == MarketDataRepairStatus.Succeeded && !await verify(job.Request, token).ConfigureAwait(false))
            {
                status = MarketDataRepairStatus.Failed;
                reason ??= "The repaired range did not verify.";
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            status = MarketDataRepairStatus.Failed;
            reason = ex.Message;
        }

        // Any other status returned by repair (Pending, Running, Retrying) is also folded into
        // Failed or Abandoned. For example, a job with Attempts = 5 becomes Abandoned.
        if (status is not (MarketDataRepairStatus.Succeeded or MarketDataRepairStatus.Abandoned))
            status = job.Attempts >= MaximumAttempts ? MarketDataRepairStatus.Abandoned : MarketDataRepairStatus.Failed;

        var now = _clock();
        // The next attempt time is now plus the backoff, so a job at 3 attempts is due again two
        // minutes after this update.
        _store.UpdateJobStatus(job, _runnerId, status, now, now + CalculateRetryDelay(job.Attempts, status), reason);
    }

    public void Dispose()
    {
        Task? run;
        // The flag is checked and set under the lock, so a second Dispose or DisposeAsync returns
        // at once.
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            run = _runTask;
        }

        _stopping.Cancel();
        // The wait lasts at most five seconds, and a fault from the run task is swallowed so that
        // disposal always completes.
        try { run?.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
        _stopping.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        Task? run;
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            run = _runTask;
        }

        _stopping.Cancel();
        if (run is not null)
        {
            // Unlike Dispose, this waits without a time limit for the loop to finish.
            try { await run.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        _stopping.Dispose();
    }
}
