using WELVORO.Api.Models;
using WELVORO.Engine;

namespace WELVORO.Api.Services;

/// <summary>The figures of a finished run that the estimate's throughput model reads.</summary>
public sealed record BacktestRunProfiling(long BarCount, long WorkerTickLoopInUtcStorageNanoseconds);

/// <summary>
/// The job's run state: its phase, the data preparation, its result or failure, and the terminal
/// state that completes once the job has finished, failed or been cancelled.
/// </summary>
public sealed partial class BacktestJob
{
    private readonly TaskCompletionSource _terminalState = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public DateTime CreatedAt { get; } = DateTime.UtcNow;

    public DateTime StartedAt => _startedAt;

    public DateTime? CompletedAt => _completedAt;

    public BacktestResult? Result => _result;

    public string? Error => _errorMessage;

    public double ProgressPercent => _completionPercent;

    public string Phase { get; set; } = nameof(BacktestJobStatus.Waiting);

    /// <summary>The remote worker the run was handed to; null while it runs in this API.</summary>
    public string? RunningOn { get; set; }

    public RunDataPreparationStatusDto DataPreparation
    {
        get => _dataPreparation;
        set => _dataPreparation = value;
    }

    public List<string> PreparationWarnings { get; } = [];

    public BacktestRunProfiling? Profiling { get; internal set; }

    /// <summary>The bars the run went through, known once it has finished (all of them, for a completed run).</summary>
    public long ProcessedBars => Profiling?.BarCount ?? 0;

    public long TotalBars => Profiling?.BarCount ?? 0;

    public BacktestCompletedSummary? CompletedSummary => _completedSummary;

    /// <summary>Completes once the job is Completed, Failed or Cancelled.</summary>
    public Task TerminalState => _terminalState.Task;

    internal void AttachCancellation(CancellationTokenSource cancellation)
    {
        lock (_lifecycleLock)
            _cts = cancellation;
        // A cancellation asked for before the run had its token is passed on now.
        if (_cancellationRequested)
            cancellation.Cancel();
    }

    internal void MarkRunning()
    {
        _startedAt = DateTime.UtcNow;
        _status = BacktestJobStatus.Running;
        Phase = nameof(BacktestJobStatus.Running);
    }

    internal void Complete(BacktestResult result)
    {
        _result = result;
        _completionPercent = 100d;
        Finish(BacktestJobStatus.Completed, null);
    }

    internal void Fail(string message) => Finish(BacktestJobStatus.Failed, message);

    internal void Cancel() => Finish(BacktestJobStatus.Cancelled, null);

    private void Finish(BacktestJobStatus status, string? error)
    {
        lock (_lifecycleLock)
        {
            if (_status is BacktestJobStatus.Completed or BacktestJobStatus.Failed or BacktestJobStatus.Cancelled)
                return;
            _errorMessage = error;
            _completedAt = DateTime.UtcNow;
            _status = status;
            Phase = status.ToString();
        }

        _terminalState.TrySetResult();
    }

    /// <summary>Ends the job's tracking: a job that never finished ends cancelled (failed when asked).</summary>
    internal void Retire(bool failed)
    {
        if (failed)
            Fail(_errorMessage ?? "The backtest was retired before it finished.");
        else
            Cancel();
    }

    /// <summary>Disposes the run's cancellation and execution scope once.</summary>
    internal void DisposeResources()
    {
        CancellationTokenSource? cts;
        IDisposable? scope;
        lock (_lifecycleLock)
        {
            if (_cancellationDisposed)
                return;
            _cancellationDisposed = true;
            cts = _cts;
            scope = _executionScope;
            _cts = null;
            _executionScope = null;
        }

        cts?.Dispose();
        scope?.Dispose();
    }
}

/// <summary>
/// The figures of a completed backtest that a batch copies into its record (BatchBacktestService
/// reads them beside FinalEquity).
/// </summary>
public sealed partial record BacktestCompletedSummary
{
    public decimal StartingEquity { get; init; }
    public decimal TotalReturnPct { get; init; }
    public decimal MaxDrawdownPct { get; init; }
    public decimal TimeWeightedTradeProfit { get; init; }
    public decimal ProfitFactor { get; init; }
    public decimal WinRate { get; init; }
    public int TotalTrades { get; init; }
}
