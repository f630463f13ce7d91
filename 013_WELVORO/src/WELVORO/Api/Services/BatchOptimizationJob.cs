using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// Represents a single optimization job.
/// Holds state for a single optimization run including configuration, status,
/// and cancellation support.
/// </summary>
public sealed partial class BatchOptimizationJob : IDisposable
{
    /// <summary>Whether the job has been started.</summary>
    private bool _isStarted;

    /// <summary>Whether cancellation has been requested.</summary>
    private bool _isCancellationRequested;

    /// <summary>
    /// Set once, under the request-cancellation lock, so that Dispose releases resources only on
    /// its first call.
    /// </summary>
    private bool _isDisposed;

    /// <summary>Current status of the job.</summary>
    private volatile BatchOptimizationStatus _status;

    /// <summary>Registration for propagating HTTP request cancellation.</summary>
    private IDisposable? _requestCancellationRegistration;

    /// <summary>Cancellation callback registration.</summary>
    private CancellationTokenRegistration _cancellationRegistration;

    /// <summary>Unique identifier for this job.</summary>
    private readonly string _jobId;

    /// <summary>The request configuration for this job.</summary>
    private readonly BatchOptimizationRequest _request;

    /// <summary>Time when the job started execution.</summary>
    private DateTime? _startedAt;

    /// <summary>Last error message.</summary>
    private string? _lastError;

    private int _processedCount;

    private int _totalCount;

    private int _failedCount;

    private int _skippedCount;

    /// <summary>
    /// Releases resources held by this job including the cancellation registration,
    /// the cancellation token source, and all remote data sync locks.
    /// </summary>
    public void Dispose()
    {
        // The flag is checked and set under this lock so that concurrent Dispose calls cannot both
        // get past it.
        lock (_requestCancellationLock)
        {
            if (_isDisposed)
                return;
            _isDisposed = true;
        }
        // These releases run outside the lock, and only the caller that set the flag reaches them.
        _cancellationRegistration.Dispose();
        CancellationTokenSource.Dispose();
        foreach (var sem in RemoteDataSyncLocks.Values)
            sem.Dispose();
        // Cleared after disposal so that no disposed lock stays in the map.
        RemoteDataSyncLocks.Clear();
    }
}
