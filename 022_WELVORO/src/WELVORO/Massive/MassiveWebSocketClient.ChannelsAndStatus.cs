/*
 * Keeps per-channel subscription state under the shared syncRoot lock, works out socket buffer
 * limits and the stream URI, and reads status messages sent by the Massive WebSocket. Channel keys
 * have the form "stream:symbol", or "stream:*" for a wildcard, and TryRecordEvent keeps the newest
 * event time for each key. HandleMessage reads the authentication handshake: every status is first
 * raised to the statusChanged handlers, after which "connected" lets it continue, "authenticated"
 * ends it, and any other status throws. CompleteSubscription settles a pending subscribe request
 * from a status reply, then replays events buffered while it waited, after the lock is released.
 */
using WELVORO.Core.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace WELVORO.Massive;

public sealed partial class MassiveWebSocketClient : IDisposable
{
    private void RemoveChannels(IEnumerable<string> clientKeys)
    {
        lock (syncRoot)
        {
            foreach (string clientKey in clientKeys)
            {
                channelStates.Remove(clientKey);
            }
        }
    }

    private string[] GetChannelKeys()
    {
        lock (syncRoot)
        {
            // Returns a snapshot copy, so callers can iterate over it without holding the lock
            // while the dictionary changes.
            return [.. channelStates.Keys];
        }
    }

    private int GetChannelCount()
    {
        lock (syncRoot)
        {
            return channelStates.Count;
        }
    }

    internal static (int BufferSize, long MaximumIncompleteMessageSize) ComputeBufferSizes(int configuredDegreeOfParallelism)
    {
        int normalizedDegree = Math.Max(1, configuredDegreeOfParallelism);
        // Multiplies in long so that a very large degree cannot overflow. Degree 2 gives 8,192,
        // which is clamped up to 16,384; degree 8 gives 32,768; degree 100 gives 409,600, which is
        // clamped down to 262,144. A degree of zero or less counts as 1.
        int bufferSize = (int)Math.Clamp(normalizedDegree * 4_096L, 16_384L, 262_144L);
        // A degree above 16 allows 256 MiB for an incomplete message; 16 or below allows 64 MiB.
        long maximumIncompleteMessageSize = normalizedDegree > 16
            ? 268_435_456L
            : 67_108_864L;

        return (bufferSize, maximumIncompleteMessageSize);
    }

    public static Uri ResolveStreamUri(MassiveApiConfiguration configuration, string assetFamily)
    {
        // The second argument is a setting name, picked by the same delayed flag that selects the
        // URL.
        Uri hostUri = global::Archive.UriParser.ParseAllowedUri(
            configuration.GetSelectedWebSocketUrl(),
            configuration.UseDelayedWebSocket ? "stocksDelayedUrl" : "stocksRealTimeUrl");
        // Slashes are trimmed and the name is escaped, so "/stocks/" becomes "/stocks".
        string routeSuffix = "/" + Uri.EscapeDataString(assetFamily.Trim('/'));
        string basePath = hostUri.AbsolutePath.TrimEnd('/');

        // The suffix is appended only when the path does not already end with it
        // (case-insensitive): a host with an empty path gets "/stocks", while ".../Stocks" stays
        // unchanged.
        UriBuilder builder = new(hostUri)
        {
            Path = basePath.EndsWith(routeSuffix, StringComparison.OrdinalIgnoreCase)
                ? basePath
                : basePath + routeSuffix
        };

        return builder.Uri;
    }

    private DateTime GetFeedTimeUtc()
    {
        return configuration.GetWebSocketFeedTimeUtc(clock.GetUtcNow().UtcDateTime);
    }

    private bool TryRecordEvent(string streamName, string symbol, DateTime eventUtc)
    {
        lock (syncRoot)
        {
            // Tries the exact stream and symbol key first, then falls back to the stream's
            // wildcard key.
            string clientKey = streamName + ':' + symbol;
            if (!channelStates.TryGetValue(clientKey, out ChannelState state))
            {
                clientKey = streamName + ":*";
                if (!channelStates.TryGetValue(clientKey, out state))
                {
                    // When no channel matches, the event is accepted only if there is neither a
                    // receive task nor an active feed.
                    return receiveTask == null && activeFeed == null;
                }
            }

            DateTime? lastEventUtc = state.LastEventUtc;
            // The time only moves forward, but an older event that arrives out of order is still
            // accepted.
            if (!lastEventUtc.HasValue || eventUtc > lastEventUtc.GetValueOrDefault())
            {
                state.LastEventUtc = eventUtc;
                // Stores the updated state back under whichever key matched, exact or wildcard.
                channelStates[clientKey] = state;
            }

            return true;
        }
    }

    /// <summary>
    /// Returns true at the first "authenticated" event, ignoring any events after it. Returns false
    /// when every event was "connected" or there were no events.
    /// </summary>
    internal bool HandleMessage(JsonElement json)
    {
        foreach (JsonElement wsEvent in EnumerateEvents(json))
        {
            if (!TryParseStatus(wsEvent, out MassiveStreamStatusEvent? status))
            {
                throw new InvalidDataException("Massive WebSocket sent a non-status message during authentication.");
            }

            (string value, string? normalizedValue) = status!;
            RaiseHandlers(statusChanged, status, "status");
            if (string.Equals(value, "authenticated", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(value, "auth_failed", StringComparison.OrdinalIgnoreCase))
            {
                // normalizedValue is the status message; a fixed text is used when it is null.
                throw new UnauthorizedAccessException("Massive WebSocket authentication failed: " + (normalizedValue ?? "authentication failed."));
            }

            if (!string.Equals(value, "connected", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Unexpected Massive WebSocket status '" + value + "'.");
            }
        }

        return false;
    }

    private void CompleteSubscription(PendingRequest operation, MassiveStreamStatusEvent status)
    {
        List<JsonElement>? bufferedEvents = null;
        lock (syncRoot)
        {
            // Once the request is completed, its state is left alone and nothing is replayed, but
            // the status is still raised below.
            if (!operation.Completion.Task.IsCompleted)
            {
                if (string.Equals(status.Status, "auth_failed", StringComparison.OrdinalIgnoreCase))
                {
                    operation.Completion.TrySetException(new MassiveWebSocketSubscriptionRejectedException(status.Message ?? status.Status));
                }
                else if (string.Equals(status.Status, "error", StringComparison.OrdinalIgnoreCase))
                {
                    operation.Completion.TrySetException(new MassiveWebSocketSubscriptionRejectedException(status.Message ?? status.Status));
                }
                else if (string.Equals(status.Status, "success", StringComparison.OrdinalIgnoreCase))
                {
                    string? message = status.Message;
                    if (message != null &&
                        message.StartsWith("already subscribed to", StringComparison.OrdinalIgnoreCase))
                    {
                        // For a message "already subscribed to T.AAPL", "T.AAPL" is removed from
                        // Remaining.
                        operation.Remaining.Remove(message.Substring("already subscribed to".Length).Trim());
                    }

                    TrackChannels(operation.Channels, operation.StartUtc);

                    // The request completes only after Remaining is empty; other success replies
                    // do not shrink it here.
                    if (operation.Remaining.Count == 0)
                    {
                        operation.Completion.TrySetResult();
                    }

                    // Buffered events are taken out on any success reply that is not abandoned,
                    // even before the request completes.
                    if (!operation.Abandoned)
                    {
                        bufferedEvents = [.. operation.BufferedEvents];
                        operation.BufferedEvents.Clear();
                    }
                }
            }
        }

        // Runs after the lock is released, so handlers and replayed dispatches never execute while
        // syncRoot is held.
        RaiseHandlers(statusChanged, status, "status");
        if (bufferedEvents == null)
        {
            return;
        }

        foreach (JsonElement wsEvent in bufferedEvents)
        {
            DispatchMessage(wsEvent, null, 0L);
        }
    }

    private static bool TryParseStatus(JsonElement json, out MassiveStreamStatusEvent? status)
    {
        if (json.ValueKind == JsonValueKind.Object)
        {
            bool flag = json.TryGetProperty("status", out JsonElement element);
            if (flag && element.ValueKind == JsonValueKind.String)
            {
                // A null status string becomes empty; "message" may be absent, in which case it is
                // null.
                status = new MassiveStreamStatusEvent(element.GetString() ?? string.Empty, GetStringOrNull(json, "message"));
                return true;
            }
        }

        status = null;
        return false;
    }
}
