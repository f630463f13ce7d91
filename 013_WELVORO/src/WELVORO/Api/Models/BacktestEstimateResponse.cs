namespace WELVORO.Api.Models;

/// <summary>How long a backtest would take: the bars it would replay and the throughput they are timed at.</summary>
public sealed record BacktestEstimateResponse
{
    public List<BacktestEstimateInstrument> Instruments { get; init; } = [];
    public long TotalBarsEstimated { get; init; }
    public string RunsOn { get; init; } = string.Empty;
    public double EstimatedSeconds { get; init; }
    public BacktestEstimateModel Model { get; init; } = new();
    public bool Cached { get; init; }
    public string CacheNote { get; init; } = string.Empty;
    public List<string> Warnings { get; init; } = [];
}

/// <summary>The bars one instrument would replay over the run's window.</summary>
public sealed record BacktestEstimateInstrument
{
    public string InstrumentId { get; init; } = string.Empty;
    public string? Symbol { get; init; }
    public string DataResolution { get; init; } = string.Empty;
    public long BarsEstimated { get; init; }
}

/// <summary>The throughput an estimate is timed at: measured from recent runs, or the default.</summary>
public sealed record BacktestEstimateModel
{
    public string Source { get; init; } = string.Empty;
    public double RecordsPerSecond { get; init; }
    public double FixedOverheadSeconds { get; init; }
    public int SampleCount { get; init; }
}
