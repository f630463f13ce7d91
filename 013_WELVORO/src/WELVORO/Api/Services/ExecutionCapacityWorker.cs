namespace WELVORO.Api.ViewModels;

/// <summary>One execution node in the capacity answer: this API or a remote worker, as last polled.</summary>
public sealed record ExecutionCapacityWorker
{
    public string Name { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    public string Status { get; init; } = string.Empty;
    public bool Online { get; init; }
    public int? Cores { get; init; }
    public double? CpuPercent { get; init; }
    public int? ActiveJobs { get; init; }
    public string? BuildVersion { get; init; }
}

/// <summary>Where the work stands: each node and the jobs queued and running, by workload kind.</summary>
public sealed record ExecutionCapacityResponse
{
    public DateTime GeneratedAtUtc { get; init; }
    public List<ExecutionCapacityWorker> Workers { get; init; } = new();
    public int QueuedJobs { get; init; }
    public int RunningJobs { get; init; }
    public Dictionary<string, ExecutionCapacityWorkload> Workloads { get; init; } = new();
}

/// <summary>Jobs of one kind; Forwarded counts the running ones handed to a worker.</summary>
public sealed record ExecutionCapacityWorkload(int Queued, int Running, int Forwarded);
