namespace WELVORO.Api.Services;

using WELVORO.Api.Models;

/// <summary>
/// The walk-forward job's state as WalkForwardService and its run loop read and write it.
/// </summary>
public sealed partial class WalkForwardJob
{
    private readonly object syncRoot = new();
    private readonly TaskCompletionSource terminalState = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Lock taken by readers that need a consistent snapshot of the job.</summary>
    public object SyncRoot => syncRoot;

    /// <summary>Current status; a terminal status completes <see cref="TerminalState"/>.</summary>
    public WalkForwardJobStatus Status
    {
        get => status;
        internal set
        {
            status = value;
            if (value is WalkForwardJobStatus.Completed or WalkForwardJobStatus.Failed or WalkForwardJobStatus.Cancelled)
                terminalState.TrySetResult();
        }
    }

    /// <summary>Completes once the job reaches Completed, Failed or Cancelled.</summary>
    public Task TerminalState => terminalState.Task;

    public string? BatchId { get; init; }
    public string? BatchName { get; init; }
    public DateTime? CompletedAt { get; internal set; }
    public string? Error { get => errorMessage; internal set => errorMessage = value; }
    public int CompletedWindows { get; internal set; }
    public int FailedWindows { get; internal set; }
    public double? AverageOutOfSampleMetric { get => averageOutOfSampleMetric; internal set => averageOutOfSampleMetric = value; }
    public double? RobustnessScore { get => robustnessScore; internal set => robustnessScore = value; }
    public string? CurrentPhase { get; internal set; }
    public string? Phase { get; internal set; }
    public bool DataPrepared { get; internal set; }
    public List<WalkForwardWindow> Windows { get; } = new();
    public List<string> Warnings { get; } = new();

    /// <summary>Serializes the job's saves.</summary>
    public SemaphoreSlim PersistenceGate { get; } = new(1, 1);

    /// <summary>Cancels the job's execution when <paramref name="token"/> is cancelled.</summary>
    internal void LinkCancellation(CancellationToken token) => cancellationRegistration = token.Register(CancelExecution);

    /// <summary>Holds the lease on the job id until the job is disposed.</summary>
    internal void AttachOwnershipLease(IDisposable lease) => subscription = lease;

    /// <summary>Cancels the execution token without claiming the job.</summary>
    internal void CancelExecution()
    {
        isCancellationRequested = true;
        try { CancellationSource?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        lock (syncRoot)
        {
            if (isDisposed) return;
            isDisposed = true;
        }
        cancellationRegistration.Dispose();
        subscription?.Dispose();
        CancellationSource?.Dispose();
    }
}
