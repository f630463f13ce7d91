using WELVORO.Api.Models;

namespace WELVORO.Api.Mcp;

public sealed partial class McpConnectionTracker
{
    private readonly object syncRoot = new();
    private readonly Dictionary<long, ActivityEntry> activeRequests = new();
    private readonly List<LoggedRequest> requestLog = new();
    private readonly Dictionary<string, long> clientSequences = new(StringComparer.Ordinal);
    private readonly Dictionary<string, McpClientConnection> clientRecords = new(StringComparer.Ordinal);
    private readonly PriorityQueue<ActivityEntry, DateTime> hourlyEntries = new();

    public IReadOnlyList<McpClientConnection> GetClients()
    {
        lock (syncRoot)
            return clientRecords.Values.OrderByDescending(client => client.LastSeenUtc).ToList();
    }

    public IReadOnlyList<McpRequestLogEntry> GetRecentRequests()
    {
        lock (syncRoot)
            return requestLog.Select(entry => entry.Entry).Reverse().ToList();
    }

    /// <summary>Drops entries older than an hour; the queue is ordered by timestamp.</summary>
    private void Trim(DateTime now)
    {
        while (hourlyEntries.TryPeek(out _, out var timestamp) && now - timestamp >= TimeSpan.FromHours(1))
            hourlyEntries.Dequeue();
    }

    private static McpRequestLogEntry CreateLogEntry(McpObservedRequest request) =>
        new(request.ClientKey, request.Method, request.ToolName, request.StatusCode, request.DurationMs, request.TimestampUtc);

    private sealed class ActivityEntry
    {
        public bool IsError;
        public long? DurationMs;
    }

    private sealed record LoggedRequest(long Sequence, McpRequestLogEntry Entry);
}
