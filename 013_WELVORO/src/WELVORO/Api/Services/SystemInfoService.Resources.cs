using System.Diagnostics;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class SystemInfoService
{
    /// <summary>
    /// The API process's use of this machine: the processor share since the last call (null on the
    /// first), memory, threads and uptime, with the live sessions it runs.
    /// </summary>
    public async Task<SystemResourcesResponse> GetResourcesAsync(LiveTradingService liveTrading, CancellationToken cancellationToken)
    {
        var sessions = await liveTrading.GetSessionsAsync(cancellationToken).ConfigureAwait(false);
        using var process = Process.GetCurrentProcess();
        var now = DateTime.UtcNow;
        var cpu = process.TotalProcessorTime;
        double? cpuPercent = null;
        lock (this)
        {
            if (_lastSample is var (sampledAt, sampledCpu) && now > sampledAt)
                cpuPercent = Math.Round((cpu - sampledCpu).TotalMilliseconds / (now - sampledAt).TotalMilliseconds / Environment.ProcessorCount * 100d, 1);
            _lastSample = (now, cpu);
        }
        return new SystemResourcesResponse
        {
            ProcessorCount = Environment.ProcessorCount,
            ProcessCpuPercent = cpuPercent,
            WorkingSetBytes = process.WorkingSet64,
            ManagedHeapBytes = GC.GetTotalMemory(false),
            ThreadCount = process.Threads.Count,
            UptimeSeconds = (long)(now - process.StartTime.ToUniversalTime()).TotalSeconds,
            LiveSessions = sessions.Count,
            RunningLiveSessions = sessions.Count(session => session.Status is "Running" or "RemoteRunning"),
        };
    }
}
