/*
 * Manages market-data subscriptions and the set of records in dealRecords, with every change made
 * while holding connectLock. Market-data subscriptions are reference-counted per conid, so a
 * request goes out only for the first acquirer. UpdatePnlSubscriptionsAsync reconciles dealRecords
 * against a wanted set: it drops unwanted records first, then requests the missing ones. Each new
 * entry is registered before its send and removed again if the send throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient
{
    private async Task AcquireMarketDataSubscriptionAsync(long conid, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(conid, Resources.Messages.IL());
        // The connection is awaited before connectLock is taken.
        await ConnectMarketDataAsync(cancellationToken).ConfigureAwait(false);
        await connectLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Matches on SymbolId, the caller's conid, not the routed data conid.
            ActiveSubscription? existing = callbacksByRequestId.Values.FirstOrDefault(subscription => subscription.SymbolId == conid);
            if (existing != null)
            {
                // Counting under the lock keeps two concurrent acquires of one conid from both
                // sending a request.
                existing.References++;
                return;
            }

            InteractiveBrokersMarketDataRoute route = await ResolveMarketDataRouteAsync(conid, cancellationToken).ConfigureAwait(false);
            ContractDetails details = await RequestContractDetailsAsync(route.DataConid, cancellationToken).ConfigureAwait(false);
            int requestId = session.NextRequestId();
            // Registered before sending, so replies tagged with requestId can already find the
            // subscription.
            callbacksByRequestId[requestId] = new ActiveSubscription(requestId, conid, details.Request);
            try
            {
                await session.SendAsync(
                    Resources.Messages.Kf(),
                    new object[] { requestId, details.Request, Resources.Messages.Qp(), 0, false },
                    cancellationToken,
                    null,
                    false).ConfigureAwait(false);
            }
            catch
            {
                callbacksByRequestId.TryRemove(requestId, out _);
                throw;
            }
        }
        finally
        {
            connectLock.Release();
        }
    }

    private async Task UpdatePnlSubscriptionsAsync(IReadOnlyCollection<long> conids, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        // Zero and negative ids are dropped, and duplicates collapse.
        HashSet<long> wanted = new HashSet<long>(conids.Where(conid => conid > 0));
        await connectLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Iterates a snapshot because records are removed inside the loop.
            foreach (DealRecord record in dealRecords.Values.ToArray())
            {
                if (wanted.Contains(record.Conid))
                {
                    continue;
                }

                // A failed TryRemove means the record is already gone, so nothing is sent for it.
                if (!dealRecords.TryRemove(record.RequestId, out _))
                {
                    continue;
                }

                // When disconnected, the record is still dropped locally but no message is sent.
                if (!session.IsConnected)
                {
                    continue;
                }

                try
                {
                    await session.SendAsync(
                        Resources.Messages.Hs(),
                        new object[] { record.RequestId },
                        cancellationToken,
                        null,
                        false).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // A failed send is only logged, and the loop moves on to the next record.
                    logger?.LogDebug(exception, Resources.Messages.Qy(), record.RequestId);
                }
            }

            if (wanted.Count == 0 || !IsConnected)
            {
                return;
            }

            // Built after the removals. For wanted {5,7} with records for 5 and 9, record 9 is
            // dropped and only 7 is requested.
            HashSet<long> active = dealRecords.Values.Select(record => record.Conid).ToHashSet();
            foreach (long conid in wanted)
            {
                if (active.Contains(conid))
                {
                    continue;
                }

                int requestId = session.NextRequestId();
                dealRecords[requestId] = new DealRecord(requestId, conid);
                try
                {
                    await session.SendAsync(
                        Resources.Messages.Kj(),
                        new object[] { requestId, AccountCode, Resources.Messages.cl(), checked((int)conid) },
                        cancellationToken,
                        null,
                        false).ConfigureAwait(false);
                }
                catch
                {
                    dealRecords.TryRemove(requestId, out _);
                    throw;
                }
            }
        }
        finally
        {
            connectLock.Release();
        }
    }
}
