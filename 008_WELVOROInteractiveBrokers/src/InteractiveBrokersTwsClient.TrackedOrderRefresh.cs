/*
 * Collects the ids of this account's open orders from the broker session and refreshes the
 * tracked-order state that depends on them. GetOpenDealIdsAsync keeps only rows whose order
 * matches AccountCode and keys each by its raw order id or by a computed stable id. It also
 * rebuilds cancelledOrderIds from the returned set. RefreshTrackedOrdersAsync runs the account-row
 * query only when a cached contract or pending order passes the security-type filter.
 */
using WELVORO.Core.LiveBroker;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Channels;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    private async Task<HashSet<long>> GetOpenDealIdsAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<object[]> rows = await session.RequestAsync(
            Resources.Messages.Km(),
            DelegateCache.EmptyRowFactory ??= new Func<int, object[]>(DelegateCache.Instance.CreateRequestIdRow),
            Resources.Messages.cd(),
            Resources.Messages.@if(),
            cancellationToken,
            null,
            true,
            default(int?),
            60,
            null,
            true).ConfigureAwait(false);

        HashSet<long> openIds = new HashSet<long>();
        foreach (object[] row in rows)
        {
            // Rows are read by position: column 0 holds the order id and column 2 holds the order
            // object, whose members are read by name.
            object order = row[2];
            int orderId = ValueReader.ToInt(row[0]);
            // Orders from any other account are skipped, so their ids never enter the set.
            if (ValueReader.ReadText(order, Resources.Messages.Ht()) != AccountCode)
            {
                continue;
            }

            // A missing client id or perm id becomes 0 before conversion.
            int clientId = ValueReader.ToInt(ValueReader.ReadMember(order, Resources.Messages.HU()) ?? 0);
            long permId = ValueReader.ToLong(ValueReader.ReadMember(order, Resources.Messages.hQ()) ?? 0);
            // Orders under this client's TwsClientId keep their raw order id. Others get a stable
            // id computed from a string joining client id, order id and perm id, so the same order
            // id under two clients yields different strings.
            openIds.Add(clientId != configuration.TwsClientId
                ? ComputeStableId($"{Resources.Messages.hr()}{clientId}{Resources.Messages.o()}{orderId}{Resources.Messages.o()}{permId}")
                : orderId);
        }

        // The map is cleared on every call, so it holds only ids that are still reported open and
        // whose tracked status is terminal. The value 0 serves only as a marker.
        cancelledOrderIds.Clear();
        foreach (long id in openIds)
        {
            if (brokerOrdersById.TryGetValue(id, out var trackedOrder) && IsTerminalOrderStatus(trackedOrder.Status))
            {
                cancelledOrderIds[id] = 0;
            }
        }

        return openIds;
    }

    private async Task RefreshTrackedOrdersAsync(CancellationToken cancellationToken)
    {
        // Both delegates test security type. The first is created once and cached in
        // DelegateCache.
        if (!contractsBySymbol.Values.Any(DelegateCache.SecurityTypeFilter ??= new Func<ExecutionRecord, bool>(DelegateCache.Instance.IsSecurityTypeMatch))
            && !pendingOrders.Values.Any(new Func<OrderRecord, bool>(IsSecurityTypeMatch)))
        {
            return;
        }

        await QueryAccountRowsAsync(cancellationToken, false).ConfigureAwait(false);
    }
}
