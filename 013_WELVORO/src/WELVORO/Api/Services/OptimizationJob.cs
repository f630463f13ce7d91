using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// One optimization run as OptimizationService tracks it: its request, status, progress counts,
/// best candidate so far and the summaries of its completed backtests.
/// </summary>
public sealed partial class OptimizationJob
{
    private readonly object syncRoot = new();
    private readonly TaskCompletionSource terminalState = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public OptimizationJob(string jobId, OptimizationRequest request, bool isRehydrated = false)
    {
        this.jobId = jobId;
        this.request = request;
        this.isRehydrated = isRehydrated;
        cancellation = new CancellationTokenSource();
        createdAt = DateTime.UtcNow;
        status = OptimizationJobStatus.Pending;
    }

    /// <summary>Lock taken by readers that need a consistent view of the job.</summary>
    public object SyncRoot => syncRoot;
    public string Id => jobId;

    /// <summary>Current status; a final status completes <see cref="TerminalState"/>.</summary>
    public OptimizationJobStatus Status
    {
        get => status;
        set
        {
            status = value;
            if (value is OptimizationJobStatus.Completed or OptimizationJobStatus.Succeeded or OptimizationJobStatus.Failed or OptimizationJobStatus.Cancelled)
            {
                completedAt ??= DateTime.UtcNow;
                terminalState.TrySetResult();
            }
        }
    }

    /// <summary>Completes once the job reaches a final status.</summary>
    public Task TerminalState => terminalState.Task;
    public string? Phase { get => statusMessage; set => statusMessage = value; }
    public RunDataPreparationStatusDto? DataPreparation { get => dataPreparation; set => dataPreparation = value; }
    public int TotalCombinations { get => totalCandidates; set => totalCandidates = value; }
    public int CompletedBacktests { get => completedCandidates; set => completedCandidates = value; }
    public double ProgressPercent { get => progress; set => progress = value; }
    public Dictionary<string, object>? BestParameters { get => bestParameters; set => bestParameters = value; }
    public double? BestMetricValue { get => bestFitness; set => bestFitness = value; }
    public string? BestBacktestId { get => bestBacktestId; set => bestBacktestId = value; }
    public OptimizationCompletedSummary? CompletedSummary { get => completedSummary; set => completedSummary = value; }
    /// <summary>The worker the job runs on; null while it runs in this process.</summary>
    public string? RunningOn { get; set; }
    public List<OptimizationBacktestSummary> Summaries { get; } = new();
    public List<OptimizationBacktestResult> Results { get; } = new();
    public List<string> Warnings { get; } = new();
    public OptimizationRequest Request => request;
    public CancellationToken CancellationToken => cancellation.Token;
    public string? Error { get => errorMessage; set => errorMessage = value; }
    public DateTime StartedAt => createdAt;
    public DateTime? CompletedAt => completedAt;

    /// <summary>Cancels the job's token; callbacks run outside syncRoot.</summary>
    private void SignalCancellation()
    {
        try { cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Finalizes the job once: a job not yet in a final status ends Completed when
    /// <paramref name="completed"/> is true, else Cancelled.
    /// </summary>
    internal void CompleteShutdown(bool completed)
    {
        lock (syncRoot)
        {
            if (isFinalized) return;
            isFinalized = true;
            if (!terminalState.Task.IsCompleted)
                Status = completed ? OptimizationJobStatus.Completed : OptimizationJobStatus.Cancelled;
        }
    }

    /// <summary>Releases the cancellation source and its registration.</summary>
    internal void ReleaseResources()
    {
        cancellationRegistration?.Dispose();
        cancellation.Dispose();
    }
}

public sealed partial class OptimizationJob
{
    private volatile OptimizationJobStatus status;
    private CancellationTokenSource cancellation;
    private IDisposable? cancellationRegistration;
    private bool cancelRequested;
    private bool isFinalized;
    private readonly string jobId;
    private readonly OptimizationRequest request;
    private readonly bool isRehydrated;
    private string? statusMessage;
    private RunDataPreparationStatusDto? dataPreparation;
    private DateTime createdAt;
    private DateTime? completedAt;
    private int completedCandidates;
    private int totalCandidates;
    private double progress;
    private string? errorMessage;
    private JobFailureClassification? failureClassification;
    private string? failureDetails;
    private string? resultPath;
    private Dictionary<string, object>? bestParameters;
    private double? bestFitness;
    private string? bestBacktestId;
    private OptimizationCompletedSummary? completedSummary;

    internal bool TryRequestCancel()
    {
        lock (syncRoot)
        {
            if (isFinalized)
            {
                return false;
            }

            // Even if the job is not finalized, one already in a final status cannot be cancelled.
            OptimizationJobStatus current = Status;
            bool isFinal = current is OptimizationJobStatus.Completed or OptimizationJobStatus.Failed or OptimizationJobStatus.Cancelled;
            if (isFinal)
            {
                return false;
            }

            cancelRequested = true;
        }

        // This runs outside the lock so cancellation callbacks do not run while syncRoot is held.
        // cancelRequested is already set by then.
        SignalCancellation();
        return true;
    }
}

public sealed record OptimizationCompletedSummary(
    Dictionary<string, object>? BacktestMetrics,
    double? RankingMetricValue,
    OptimizationBacktestSummary? BestBacktest,
    WELVORO.Api.Models.GeneticGenerationDiagnostics? GeneticDiag,
    IReadOnlyList<string>? DiagnosticMessages) : IEquatable<OptimizationCompletedSummary>;
