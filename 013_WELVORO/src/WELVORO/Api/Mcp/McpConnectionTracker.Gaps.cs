using WELVORO.Api.Models;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Mcp;

public sealed partial class McpConnectionTracker
{
    private readonly object syncRoot = new();
    private readonly Dictionary<long, ActivityEntry> activeRequests = new();
    private readonly List<LoggedRequest> requestLog = new();
    private readonly Dictionary<string, long> clientSequences = new(StringComparer.Ordinal);
    private readonly Dictionary<string, McpClientConnection> clientRecords = new(StringComparer.Ordinal);
    private readonly PriorityQueue<ActivityEntry, DateTime> hourlyEntries = new();
    private readonly int maxRecentRequests;
    private readonly int maxRecentClients;

    /// <summary>The request log and the client records keep the Mcp section's most recent counts.</summary>
    public McpConnectionTracker(WelvoroConfiguration configuration)
    {
        var mcp = configuration.Mcp ?? new McpConfiguration();
        maxRecentRequests = Math.Max(1, mcp.MaxRecentRequests);
        maxRecentClients = Math.Max(1, mcp.MaxRecentClients);
    }

    /// <summary>Logs a request still in flight; its token lets <see cref="Complete"/> fill in its status and duration.</summary>
    public McpRequestTrackingToken Begin(McpObservedRequest request)
    {
        lock (syncRoot)
        {
            var sequence = ++lastSequence;
            var entry = new ActivityEntry();
            activeRequests[sequence] = entry;
            Add(sequence, entry, request);
            return new McpRequestTrackingToken(generation, sequence);
        }
    }

    /// <summary>Logs a request that is already over, such as one refused before it ran.</summary>
    public void Record(McpObservedRequest request)
    {
        lock (syncRoot)
            Add(++lastSequence, new ActivityEntry { IsError = request.StatusCode >= 400, DurationMs = request.DurationMs }, request);
    }

    // The log keeps the newest requests and the records the most recently seen clients.
    private void Add(long sequence, ActivityEntry entry, McpObservedRequest request)
    {
        requestLog.Add(new LoggedRequest(sequence, CreateLogEntry(request)));
        if (requestLog.Count > maxRecentRequests)
            requestLog.RemoveAt(0);
        hourlyEntries.Enqueue(entry, request.TimestampUtc);
        Trim(DateTime.UtcNow);
        RecordClient(request, request.StatusCode, sequence);
        if (clientRecords.Count > maxRecentClients)
        {
            var oldest = clientRecords.Values.MinBy(client => client.LastSeenUtc)!.ClientKey;
            clientRecords.Remove(oldest);
            clientSequences.Remove(oldest);
        }
    }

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
