namespace WELVORO.Api.Models;

/// <summary>Where a backtest job stands, from waiting for its turn to its terminal state.</summary>
public enum BacktestJobStatus
{
    Waiting,
    Queued,
    Running,
    Completed,
    Failed,
    Cancelled,
    Stopped
}
