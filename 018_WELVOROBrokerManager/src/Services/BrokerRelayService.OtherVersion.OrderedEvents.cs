/*
 * Sends one event to each given lease through its session in _sessions, serializing the value once
 * and attempting every lease. Failed sends are gathered and reported together in one IOException
 * at the end.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using WELVORO.Core.ConnectionManager.Types;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.LiveBroker.Session;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task SendOrderedEventAsync<T>(IReadOnlyCollection<string> leaseIds, T value, string eventName)
    {
        // An empty lease set returns before serialization, so nothing is thrown even for a value
        // that cannot serialize.
        if (leaseIds.Count == 0) {
            return;
        }
        var payload = LiveBrokerJson.SerializeToNode(value)
            ?? throw new InvalidOperationException($"JSON serialization returned no payload for {eventName}.");
        var failedLeaseIds = new List<string>();
        foreach (var leaseId in leaseIds) {
            if (!_sessions.TryGetValue(leaseId, out var session)) {
                continue;
            }
            // Each envelope gets its own deep clone of the payload, so no JSON node is shared
            // between envelopes.
            var envelope = new LiveBrokerWsEvent
            {
                Type = LiveBrokerMessageTypes.WsEvent,
                EventName = eventName,
                LeaseId = leaseId,
                Payload = payload.DeepClone(),
            };
            var beforeSend = BeforeOrderedEventSendForTesting;
            if (beforeSend is not null) {
                await beforeSend(leaseId, eventName);
            }
            var outcome = await session.Session.SendOrderedAsync(leaseId, envelope, CancellationToken.None);
            // A failure counts only if the lease still maps to the same session object; if that
            // session was removed or replaced meanwhile, the failure is ignored.
            if (outcome == BrokerRelaySendOutcome.Failed
                && _sessions.TryGetValue(leaseId, out var current)
                && ReferenceEquals(current, session)) {
                failedLeaseIds.Add(leaseId);
                continue;
            }
            if (outcome != BrokerRelaySendOutcome.SentToLaneWithDurableReceipt) {
                _logger.LogDebug("Ordered event {EventName} for lease {LeaseId} was not sent with a durable receipt.", eventName, leaseId);
            }
        }
        if (failedLeaseIds.Count > 0) {
            throw new IOException($"Ordered event {eventName} could not be delivered to {failedLeaseIds.Count} broker session(s).");
        }
    }
}
