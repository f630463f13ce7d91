using WELVORO.Api.Models;
using WELVORO.Optimization.Portfolio;

namespace WELVORO.Api.Services;

/// <summary>
/// One cTrader portfolio optimization as the service holds it: its request, progress over the
/// sleeves, result or error, and a signal set once it has ended. The service hands out snapshots,
/// so a caller's copy does not change while the job runs.
/// </summary>
public sealed class PortfolioCTraderOptimizationJob
{
    private readonly object _gate = new();
    private readonly TaskCompletionSource _terminal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private List<PortfolioCTraderSleeveState> _sleeves;

    public PortfolioCTraderOptimizationJob(string id, PortfolioCTraderOptimizationRequest request, IEnumerable<PortfolioCTraderSleeveState> sleeves)
    {
        Id = id;
        Request = request;
        _sleeves = sleeves.ToList();
        TotalStrategies = _sleeves.Count;
        StartedAtUtc = DateTime.UtcNow;
        Status = PortfolioJobStatus.Running;
    }

    private PortfolioCTraderOptimizationJob(PortfolioCTraderOptimizationJob source)
    {
        Id = source.Id;
        Request = source.Request;
        _sleeves = source._sleeves.ToList();
        TotalStrategies = source.TotalStrategies;
        CompletedStrategies = source.CompletedStrategies;
        StartedAtUtc = source.StartedAtUtc;
        CompletedAtUtc = source.CompletedAtUtc;
        Status = source.Status;
        Result = source.Result;
        Error = source.Error;
        _terminal = source._terminal;
    }

    public string Id { get; }
    public PortfolioCTraderOptimizationRequest Request { get; }
    public PortfolioJobStatus Status { get; private set; }
    public DateTime StartedAtUtc { get; }
    public DateTime? CompletedAtUtc { get; private set; }
    public int CompletedStrategies { get; private set; }
    public int TotalStrategies { get; }
    public double ProgressPercent => TotalStrategies == 0 ? 0d : 100d * CompletedStrategies / TotalStrategies;
    public PortfolioCTraderOptimizationResult? Result { get; private set; }
    public string? Error { get; private set; }
    public IReadOnlyList<PortfolioCTraderSleeveState> Sleeves { get { lock (_gate) return _sleeves; } }

    /// <summary>Completes once the job has ended, whatever its outcome.</summary>
    public Task TerminalState => _terminal.Task;

    internal CancellationTokenSource Cancellation { get; } = new();

    public PortfolioCTraderOptimizationJob GetSnapshot()
    {
        lock (_gate)
            return new PortfolioCTraderOptimizationJob(this);
    }

    /// <summary>Replaces a finished sleeve's state and counts it.</summary>
    internal void CompleteSleeve(PortfolioCTraderSleeveState sleeve)
    {
        lock (_gate)
        {
            _sleeves = _sleeves.Select(existing => existing.StrategyId == sleeve.StrategyId ? sleeve : existing).ToList();
            CompletedStrategies++;
        }
    }

    internal void Complete(PortfolioJobStatus status, PortfolioCTraderOptimizationResult? result, string? error)
    {
        lock (_gate)
        {
            Status = status;
            Result = result;
            Error = error;
            CompletedAtUtc = DateTime.UtcNow;
        }
    }

    internal void SignalTerminal() => _terminal.TrySetResult();
}
