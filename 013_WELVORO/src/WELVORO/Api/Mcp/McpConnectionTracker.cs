/*
 * Tracks MCP clients and their requests, and sums up the last hour of traffic. RecordClient stamps
 * each client with the sequence number of its newest request and counts that request. Complete
 * later adds the outcome and duration to the matching in-flight request and its log entry. It
 * updates the client record only if no newer request from that client has been recorded since.
 * GetHourlyActivity turns the timed entries into per-minute counts and a median duration, and the
 * public methods use the shared collections only while holding syncRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using WELVORO.Api.Models;

namespace WELVORO.Api.Mcp;

public sealed partial class McpConnectionTracker
{
    private long lastSequence;
    /// <summary>
    /// Complete ignores any token whose Generation differs from this value and changes nothing.
    /// </summary>
    private long generation;

    public void Complete(McpRequestTrackingToken token, McpObservedRequest request)
    {
        lock (syncRoot)
        {
            if (token.Generation != generation)
                return;

            // Only a request still in activeRequests gets its error flag and duration, and status
            // 400 or higher counts as an error; its log entry is then rebuilt from the completed
            // request under the same sequence.
            if (activeRequests.Remove(token.Sequence, out var active))
            {
                active.IsError = request.StatusCode >= 400;
                active.DurationMs = request.DurationMs;

                var index = requestLog.FindIndex(entry => entry.Sequence == token.Sequence);
                if (index >= 0)
                    requestLog[index] = new(token.Sequence, CreateLogEntry(request));
            }

            // The client record is refreshed only when this was the client's latest recorded
            // request, so finishing an older request cannot overwrite fields set by a newer one.
            if (clientSequences.TryGetValue(request.ClientKey, out var currentSequence) &&
                currentSequence == token.Sequence)
            {
                if (clientRecords.TryGetValue(request.ClientKey, out var existing))
                {
                    // RequestCount stays the same because RecordClient already counted this
                    // request; identity fields the request leaves null keep their stored values.
                    clientRecords[request.ClientKey] = new()
                    {
                        ClientKey = existing.ClientKey,
                        SessionId = request.SessionId ?? existing.SessionId,
                        ClientName = request.ClientName ?? existing.ClientName,
                        UserAgent = request.UserAgent ?? existing.UserAgent,
                        Transport = request.Transport,
                        RemoteAddress = request.RemoteAddress,
                        FirstSeenUtc = existing.FirstSeenUtc,
                        LastSeenUtc = request.TimestampUtc,
                        RequestCount = existing.RequestCount,
                        LastMethod = request.Method,
                        LastToolName = request.ToolName,
                        LastStatusCode = request.StatusCode
                    };
                }
            }
        }
    }

    public McpHourlyActivity GetHourlyActivity(DateTime now)
    {
        var activity = new McpHourlyActivity();
        var durations = new List<long>();

        lock (syncRoot)
        {
            Trim(now);
            foreach (var (entry, timestamp) in hourlyEntries.UnorderedItems)
            {
                if (timestamp > now)
                    continue;

                // Slot 59 is the current minute, so a timestamp 90 seconds old is one whole minute
                // old and goes to slot 58; entries up to 59 minutes old map to slots 0 through 59.
                var minuteIndex = 59 - (int)((now - timestamp).Ticks / TimeSpan.TicksPerMinute);
                activity.PerMinute[minuteIndex]++;
                activity.Count++;
                if (entry.IsError)
                {
                    activity.Errors++;
                    activity.ErrorMinutes[minuteIndex] = true;
                }

                if (entry.DurationMs is { } duration)
                    durations.Add(duration);
            }
        }

        if (durations.Count <= 0)
            return activity;

        // For 10, 20, 30 the median is the middle value, 20; for 10 and 21 the two middle values
        // average to 15.5, which rounds away from zero to 16. The sum is taken as decimal so two
        // large longs cannot overflow.
        durations.Sort();
        var middle = durations.Count / 2;
        activity.P50Ms = durations.Count % 2 == 0
            ? (long)Math.Round(((decimal)durations[middle - 1] + durations[middle]) / 2m, MidpointRounding.AwayFromZero)
            : durations[middle];
        return activity;
    }

    private void RecordClient(McpObservedRequest request, int statusCode, long sequence)
    {
        clientSequences[request.ClientKey] = sequence;
        if (!clientRecords.TryGetValue(request.ClientKey, out var existing))
        {
            clientRecords[request.ClientKey] = new()
            {
                ClientKey = request.ClientKey,
                SessionId = request.SessionId,
                ClientName = request.ClientName,
                UserAgent = request.UserAgent,
                Transport = request.Transport,
                RemoteAddress = request.RemoteAddress,
                FirstSeenUtc = request.TimestampUtc,
                LastSeenUtc = request.TimestampUtc,
                RequestCount = 1,
                LastMethod = request.Method,
                LastToolName = request.ToolName,
                LastStatusCode = statusCode
            };
            return;
        }

        // A repeat client keeps its FirstSeenUtc and has RequestCount raised by one.
        clientRecords[request.ClientKey] = new()
        {
            ClientKey = existing.ClientKey,
            SessionId = request.SessionId ?? existing.SessionId,
            ClientName = request.ClientName ?? existing.ClientName,
            UserAgent = request.UserAgent ?? existing.UserAgent,
            Transport = request.Transport,
            RemoteAddress = request.RemoteAddress,
            FirstSeenUtc = existing.FirstSeenUtc,
            LastSeenUtc = request.TimestampUtc,
            RequestCount = existing.RequestCount + 1,
            LastMethod = request.Method,
            LastToolName = request.ToolName,
            LastStatusCode = statusCode
        };
    }
}
