namespace WELVORO.Api.Models;

/// <summary>The API process's processor, memory and thread use, and the live sessions it runs.</summary>
public sealed class SystemResourcesResponse
{
    public int ProcessorCount { get; init; }
    public double? ProcessCpuPercent { get; init; }
    public long WorkingSetBytes { get; init; }
    public long ManagedHeapBytes { get; init; }
    public int ThreadCount { get; init; }
    public long UptimeSeconds { get; init; }
    public int LiveSessions { get; init; }
    public int RunningLiveSessions { get; init; }
}
