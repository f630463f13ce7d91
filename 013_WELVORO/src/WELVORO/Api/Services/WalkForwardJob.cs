namespace WELVORO.Api.Services;

using WELVORO.Api.Models;

/// <summary>
/// Tracks a single walk-forward optimization job's lifecycle.
/// </summary>
public sealed partial class WalkForwardJob : IDisposable
{
    /// <summary>
    /// Volatile so reads made outside syncRoot still see the most recent status write.
    /// </summary>
    private volatile WalkForwardJobStatus status;
    /// <summary>
    /// The first caller to claim the job sets this under syncRoot; while it stays set, CancelJob
    /// returns false.
    /// </summary>
    private bool isCompleting;
    private bool isDisposed;
    private bool isCancellationRequested;
    private IDisposable? subscription;
    private CancellationTokenRegistration cancellationRegistration;

    /// <summary>Unique job identifier.</summary>
    public string Id { get; init; } = string.Empty;
    /// <summary>The request that spawned this job.</summary>
    public WalkForwardRequest Request { get; init; } = null!;
    /// <summary>Path to downloaded training bars (if any).</summary>
    public string? TrainBarsPath { get; }
    /// <summary>Path to downloaded test bars (if any).</summary>
    public string? TestBarsPath { get; }
    /// <summary>Timestamp when the job was created.</summary>
    public DateTime CreatedAt { get; private set; }
    /// <summary>Timestamp when the job started executing.</summary>
    public DateTime? StartedAt { get; init; }
    /// <summary>Index of the current window being processed.</summary>
    public int CurrentWindow { get; internal set; }
    /// <summary>Total number of windows to process.</summary>
    public int TotalWindows { get; init; }
    /// <summary>Progress percentage (0-100).</summary>
    public double ProgressPercent { get; internal set; }
    /// <summary>Human-readable progress message.</summary>
    public string? ProgressMessage { get; private set; }
    /// <summary>Internal cancellation token source.</summary>
    public CancellationTokenSource? CancellationSource { get; init; }
    private string? errorMessage;
    /// <summary>Most recent data preparation status.</summary>
    public RunDataPreparationStatusDto? DataPreparation { get; internal set; }
    private bool hasResult;
    private double? averageInSampleMetric;
    private double? averageOutOfSampleMetric;
    private double? robustnessScore;
    private double? worstOutOfSampleMetric;
    private double? bestOutOfSampleMetric;
    private double? metricDegradationPercent;

    /// <summary>
    /// Claims the job for cancellation and cancels its token. Returns false if the job
    /// is already completing, disposed or in a terminal state.
    /// </summary>
    internal bool CancelJob()
    {
        lock (syncRoot)
        {
            if (isCompleting || isDisposed)
            {
                return false;
            }

            // Read the volatile status once so all three terminal checks test the same value.
            var Status = this.Status;
            bool isTerminal = Status is WalkForwardJobStatus.Completed or WalkForwardJobStatus.Failed or WalkForwardJobStatus.Cancelled;
            if (isTerminal)
            {
                return false;
            }

            // Claiming inside the lock means only one of several concurrent callers gets true.
            isCompleting = true;
        }

        // Cancel the token outside the lock to avoid potential deadlocks
        // when registered callbacks synchronously call back into this job.
        try
        {
            // A null source is skipped and a concurrently disposed one is ignored; either way the
            // job stays claimed and true is returned.
            CancellationSource?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        return true;
    }
}
