/*
 * Holds the mutable state of a single backtest job: a status that starts as Waiting, start and
 * completion times, progress counters, the result or error, run artifacts and the data-preparation
 * phase. It also lets a caller request cancellation. TryCancelJob records the request under
 * _lifecycleLock and then calls CancelExecution once the lock is released.
 * BacktestCompletedSummary is an immutable record of the figures captured when a run completes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using WELVORO.Api.Models;
using WELVORO.Engine;

namespace WELVORO.Api.Services;

/// <summary>
/// Tracks a running backtest and its cancellation.
/// </summary>
public sealed partial class BacktestJob
{
    private const int MaxRetainedMessages = 256;

    private CancellationTokenSource? _cts;
    private IDisposable? _executionScope;
    private bool _cancellationRequested;
    private bool _cancellationDisposed;
    private readonly string _id;
    private readonly BacktestRequest _request;

    /// <summary>
    /// Because the field is volatile, threads that read the status without taking the lock still
    /// see the latest written value.
    /// </summary>
    private volatile BacktestJobStatus _status = BacktestJobStatus.Waiting;
    /// <summary>
    /// The start time is stamped when the job object is created, with Kind Utc.
    /// </summary>
    private DateTime _startedAt = DateTime.UtcNow;
    private DateTime? _completedAt;
    private double _completionPercent;
    private int _remainingStrategyBacktests;
    private int _completedStrategyBacktests;
    private BacktestResult? _result;
    private string? _errorMessage;
    private string? _stopReason;
    private string? _runDirectory;
    private BacktestRunManifest? _runManifest;
    private readonly OptimizationTarget? _bestBacktestTarget;
    private readonly bool _closeResultAfterViewing;
    private string? _webSocketDispatchKey;
    private RunDataPreparationStatusDto _dataPreparation =
        new() { Phase = RunDataPreparationPhase.Waiting };

    private BacktestCompletedSummary? _completedSummary;

    /// <summary>
    /// Returns false when cancellation resources are already disposed or the job has reached
    /// Completed, Failed or Cancelled. Returns true once the request is recorded, which does not
    /// mean the job has stopped.
    /// </summary>
    internal bool TryCancelJob()
    {
        lock (_lifecycleLock)
        {
            if (_cancellationDisposed
                || Status is BacktestJobStatus.Completed or BacktestJobStatus.Failed or BacktestJobStatus.Cancelled)
                return false;

            // The flag is set inside the lock, so it is already recorded before CancelExecution
            // runs below.
            _cancellationRequested = true;
        }

        CancelExecution();
        return true;
    }
}

public sealed partial record BacktestCompletedSummary(
    DateTime CompletedAt,
    DateTime StoppedAt,
    decimal OriginalStoppingEquity,
    decimal AdjustedStoppingEquity,
    decimal ActualStoppingEquity,
    decimal OriginalConsecutiveLosses,
    decimal AdjustedConsecutiveLosses,
    decimal ActualConsecutiveLosses,
    decimal FinalEquity,
    int StoppedWeek,
    IReadOnlyDictionary<OptimizationTarget, double>? EvaluationScores);
