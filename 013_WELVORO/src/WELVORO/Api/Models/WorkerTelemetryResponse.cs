namespace WELVORO.Api.Models;

/// <summary>
/// A worker's heartbeat snapshot: its host, process, native runtime and the jobs it holds.
/// ActiveJobCount counts every active job, while <see cref="Jobs"/> may list fewer.
/// </summary>
public sealed record WorkerTelemetryResponse
{
    public string? Platform { get; init; }
    public string? Architecture { get; init; }
    public string? BuildVersion { get; init; }
    public int ProcessorCount { get; init; }
    public double? CpuPercent { get; init; }
    public long? UptimeSeconds { get; init; }
    public long? WorkingSetBytes { get; init; }
    public long? PrivateMemoryBytes { get; init; }
    public string? NativeStatus { get; init; }
    public string? NativeDetail { get; init; }
    public int ActiveJobCount { get; init; }
    public int CompletedJobCount { get; init; }
    public IReadOnlyList<WorkerTelemetryJob> Jobs { get; init; } = [];
}

/// <summary>One job a worker holds: its id, its kind (backtest, optimization, ...) and its <see cref="RemoteJobStatus"/>.</summary>
public sealed record WorkerTelemetryJob(string Id, string Kind, RemoteJobStatus Status);
