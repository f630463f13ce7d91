using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The job's identity, request and status, and the cancellation that TryCancelJob requests.
/// </summary>
public sealed partial class BacktestJob
{
    private readonly object _lifecycleLock = new();

    public BacktestJob(string id, BacktestRequest request)
    {
        _id = id;
        _request = request;
    }

    public string Id => _id;

    public BacktestRequest Request => _request;

    public BacktestJobStatus Status => _status;

    /// <summary>Cancels the run's token unless the cancellation has already been disposed.</summary>
    private void CancelExecution()
    {
        CancellationTokenSource? cts;
        lock (_lifecycleLock)
        {
            if (_cancellationDisposed)
                return;
            cts = _cts;
        }

        cts?.Cancel();
    }
}
