using WELVORO.Optimization.Portfolio;

namespace WELVORO.Api.Services;

/// <summary>
/// The job members the portfolio optimization service reads: its id, status and times, the
/// candidate counts under SyncRoot, the live best candidate, the cancellation request and the
/// terminal state that completes when the run has ended.
/// </summary>
public sealed partial class PortfolioOptimizationJob
{
    /// <summary>Guards the job's status and cancellation flags.</summary>
    private readonly object _gate = new();
    private readonly TaskCompletionSource _terminal = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public PortfolioOptimizationJob(PortfolioOptimizationRequest request, int evaluationLimit, string? runningOn)
    {
        Request = request;
        EvaluationLimit = evaluationLimit;
        TotalCandidates = evaluationLimit;
        RunningOn = runningOn;
        StartedAtUtc = CreatedUtc;
        _cancellation = new CancellationTokenSource();
    }

    public string Id => JobId;

    public PortfolioJobStatus Status
    {
        get => _status;
        set => _status = value;
    }

    public DateTime StartedAtUtc { get; }

    public DateTime? CompletedAtUtc { get; set; }

    public object SyncRoot { get; } = new();

    public Task TerminalState => _terminal.Task;

    public int CompletedCandidates { get; set; }

    public int TotalCandidates { get; set; }

    public int EvaluationLimit { get; }

    public double ProgressPercent
    {
        get => _progress;
        set
        {
            _progress = value;
            LastProgressUtc = DateTime.UtcNow;
        }
    }

    public PortfolioCandidateResult? LiveBestCandidate
    {
        get => _bestCandidate;
        set => _bestCandidate = value;
    }

    public string? RunningOn { get; }

    internal CancellationToken CancellationToken => _cancellation!.Token;

    /// <summary>
    /// Accepted once, while the job has not reached its terminal state: the run's token is
    /// cancelled and the status becomes Cancelling.
    /// </summary>
    public bool TryRequestCancellation()
    {
        lock (_gate)
        {
            if (_cancellationRequested || _finalized)
                return false;
            _cancellationRequested = true;
            _status = PortfolioJobStatus.Cancelling;
        }
        _cancellation!.Cancel();
        return true;
    }

    /// <summary>
    /// Ends the job once with its final status; later calls change nothing. The terminal state
    /// completes separately, once the final status is stored.
    /// </summary>
    internal void Complete(PortfolioJobStatus status)
    {
        lock (_gate)
        {
            if (_finalized)
                return;
            _finalized = true;
            _status = status;
            CompletedAtUtc = DateTime.UtcNow;
        }
    }

    internal void SignalTerminal() => _terminal.TrySetResult();
}
