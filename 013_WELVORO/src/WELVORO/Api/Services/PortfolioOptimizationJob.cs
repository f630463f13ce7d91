/*
 * Holds the state of one portfolio optimization run: an id and creation time fixed at
 * construction, the request, candidate counters, the result or error, and private fields for
 * cancellation, pausing, progress and the best candidate. ComputeStatus reconciles a reported
 * status with whether cancellation was requested, under a lock.
 */
using WELVORO.Optimization.Portfolio;

namespace WELVORO.Api.Services;

public sealed partial class PortfolioOptimizationJob
{
    private volatile PortfolioJobStatus _status;

    private bool _cancellationRequested;

    private bool _statusObserved;

    private int _pauseDepth;

    private bool _isPaused;

    private IDisposable? _registration;

    private double _progress;

    private string? _statusMessage;

    private CancellationTokenSource? _cancellation;

    private PortfolioCandidateResult? _bestCandidate;

    private bool _finalized;

    public string JobId { get; } = Guid.NewGuid().ToString("n");

    public PortfolioOptimizationRequest Request { get; }

    public DateTime CreatedUtc { get; } = DateTime.UtcNow;

    public DateTime? LastProgressUtc { get; private set; }

    public PortfolioOptimizationResult? Result { get; set; }

    public string? Error { get; set; }

    public int AcceptedCandidateCount { get; internal set; }

    public int RejectedCandidateCount { get; internal set; }

    public int WarningCandidateCount { get; internal set; }

    /// <summary>
    /// Sets the observed flag on every call; once cancellation has been requested, the result is
    /// Cancelled whatever status is passed in.
    /// </summary>
    internal PortfolioJobStatus ComputeStatus(PortfolioJobStatus status)
    {
        lock (_gate)
        {
            _statusObserved = true;
            if (_cancellationRequested)
            {
                return PortfolioJobStatus.Cancelled;
            }

            // With no cancellation requested, an incoming Cancelled is turned into Failed
            // (Cancelled in gives Failed out), while any other value is returned unchanged.
            return status == PortfolioJobStatus.Cancelled ? PortfolioJobStatus.Failed : status;
        }
    }
}
