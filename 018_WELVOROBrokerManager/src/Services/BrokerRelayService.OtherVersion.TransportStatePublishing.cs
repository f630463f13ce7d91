/*
 * Publishes relay events to subscribers keyed by lease id. SendOrderedProtoEventAsync wraps base64
 * data for each lease and sends it one lease at a time, collecting failures and throwing only
 * after every lease has been tried. The two publish methods copy lease or symbol state under the
 * subscription's SyncRoot, then await their sends outside the lock.
 */
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task SendOrderedProtoEventAsync(IReadOnlyCollection<string> leaseIds, string eventName, string dataBase64)
    {
        if (leaseIds.Count == 0)
            return;

        // Failures are collected rather than thrown at once, so one failing lease does not stop
        // sends to the rest.
        List<string> failedLeaseIds = new List<string>();
        foreach (string leaseId in leaseIds)
        {
            // A lease with no entry is skipped and is not counted as failed.
            if (!this.vb.TryGetValue(leaseId, out hx? subscription))
                continue;

            LiveBrokerWsEvent message = new LiveBrokerWsEvent
            {
                Type = hd.jz.FM(),
                EventName = eventName,
                LeaseId = leaseId
            };
            message.Payload = LiveBrokerJson.SerializeToNode(new LiveBrokerProtoPayload { DataBase64 = dataBase64 });

            // Checks again that the entry is the same object found above. If another thread
            // removed or replaced it, this lease is skipped.
            if (!this.vb.TryGetValue(leaseId, out hx? current) || !ReferenceEquals(current, subscription))
                continue;

            // The hook is read into a local once, so it cannot change between the null check and
            // the call.
            Func<string, string, Task>? beforeSend = this.BeforeOrderedEventSendForTesting;
            if (beforeSend != null)
                await beforeSend(leaseId, eventName);

            BrokerRelaySendOutcome outcome = await subscription.Session.A<LiveBrokerWsEvent>(leaseId, message, CancellationToken.None);
            // Only Failed counts as an error. Any outcome other than Sent or Failed is just logged
            // at debug level.
            if (outcome == BrokerRelaySendOutcome.Failed)
                failedLeaseIds.Add(leaseId);
            else if (outcome != BrokerRelaySendOutcome.Sent)
                this.uz.LogDebug(hd.jz.Fm(), eventName, leaseId);
        }

        // Example: three leases, one fails. The other two are still sent, then this throws with a
        // count of 1, and the call below is skipped.
        if (failedLeaseIds.Count > 0)
            throw new IOException($"{hd.jz.FN()}{eventName}{hd.jz.Fn()}{failedLeaseIds.Count}{hd.jz.FO()}");

        // The count includes leases that were skipped, and the length is in base64 characters.
        await this.A(eventName, leaseIds.Count, dataBase64.Length);
    }

    private async Task PublishTransportStateAsync(hu subscription, string? leaseId, LiveBrokerTransportStateEvent stateEvent)
    {
        List<string> leaseIds;
        lock (subscription.SyncRoot)
        {
            // A null leaseId selects all leases. A lease id that is not held gives an empty list.
            if (leaseId == null)
                leaseIds = subscription.LeaseIds.ToList();
            else if (subscription.LeaseIds.Contains(leaseId))
                leaseIds = new List<string>(1) { leaseId };
            else
                leaseIds = new List<string>();
        }

        await this.A<LiveBrokerTransportStateEvent>(leaseIds, hd.jz.Fg(), stateEvent);
    }

    private async Task PublishAlpacaMarketDataFaultsAsync(hu subscription, string leaseId)
    {
        // A nonzero flag stops publishing before any lock is taken.
        if (System.Threading.Volatile.Read(in subscription.c) != 0)
            return;

        long[] symbolIds;
        long[] minuteBarSymbolIds;
        lock (subscription.SyncRoot)
        {
            if (!subscription.LeaseIds.Contains(leaseId))
                return;

            System.Collections.Generic.HashSet<long>? symbolSet = System.Collections.Generic.CollectionExtensions.GetValueOrDefault<string, System.Collections.Generic.HashSet<long>>(
                (System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.HashSet<long>>)subscription.SymbolSubscriptionsByLease,
                leaseId);
            // A missing set becomes an empty array.
            symbolIds = symbolSet?.ToArray() ?? System.Array.Empty<long>();

            System.Collections.Generic.HashSet<long>? minuteBarSet = System.Collections.Generic.CollectionExtensions.GetValueOrDefault<string, System.Collections.Generic.HashSet<long>>(
                (System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.HashSet<long>>)subscription.MinuteBarSubscriptionsByLease,
                leaseId);
            minuteBarSymbolIds = minuteBarSet?.ToArray() ?? System.Array.Empty<long>();
        }

        // With nothing subscribed for this lease, no faults are sent.
        if (symbolIds.Length == 0 && minuteBarSymbolIds.Length == 0)
            return;

        AlpacaRelayUpstreamClient alpacaClient = (AlpacaRelayUpstreamClient)(object)subscription.BrokerClient;
        WELVORO.Alpaca.AlpacaClient.e result = alpacaClient.A(symbolIds, minuteBarSymbolIds);
        foreach (LiveBrokerMarketDataFault fault in result.BarFaults)
            await this.A<LiveBrokerMarketDataFault>([leaseId], hd.jz.Fh(), fault);

        // When no terminal fault is returned, one is built, with its code and description chosen
        // by Ready. This way one terminal fault is always sent after the bar faults.
        LiveBrokerMarketDataFault terminalFault = result.TerminalFault ?? new LiveBrokerMarketDataFault
        {
            Code = result.Ready ? hd.jz.Fq() : hd.jz.FQ(),
            Description = result.Ready ? hd.jz.Fr() : hd.jz.FR(),
            OccurredAtUtc = DateTime.UtcNow
        };
        await this.A<LiveBrokerMarketDataFault>([leaseId], hd.jz.Fh(), terminalFault);
    }
}
