namespace WELVORO.Api.Models;

/// <summary>
/// One configured worker as a status check saw it: its settings, the check's outcome and, when it
/// answered, the live figures of its telemetry.
/// </summary>
public sealed class RemoteWorkerInfo
{
    public string Name { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string? Description { get; init; }
    public bool Enabled { get; init; }
    public long? MaximumBacktestArtifactBytes { get; init; }
    public WorkerStatus Status { get; init; }
    public DateTime? LastHealthCheck { get; init; }
    public string? Error { get; init; }
    public string? Platform { get; init; }
    public string? Architecture { get; init; }
    public string? LifecycleMode { get; init; }
    public string? SshHost { get; init; }
    public string? SshUser { get; init; }
    public string? NativeStatus { get; init; }
    public string? NativeDetail { get; init; }
    public long? UptimeSeconds { get; init; }
    public long? WorkingSetBytes { get; init; }
    public long? PrivateMemoryBytes { get; init; }
    public int? ActiveJobs { get; init; }
    public int? CompletedJobs { get; init; }
    public int? Cores { get; init; }
    public string? BuildVersion { get; init; }
    public double? CpuPercent { get; init; }
}
