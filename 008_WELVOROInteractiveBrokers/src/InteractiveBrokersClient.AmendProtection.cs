/*
 * Places protective exit orders for an open position and records the order ids the broker returns.
 * Each replacement order becomes a payload on the side opposite the position, and all payloads go
 * out in one request. Each returned order link is matched back to its payload, then written to the
 * link store, label map and order cache, and subscribed. If ids are missing, open orders are
 * refetched, and each returned order is then fetched by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IInteractiveBrokersClient,
    IDisposable,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerPositionUnrealizedPnlSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate
{
    private async Task AmendProtectionAsync(PositionSnapshot instrument, long accountId, ProtoOATradeSide side, string label, string reference, IReadOnlyList<ReplacementOrder> orders, CancellationToken cancellationToken)
    {
        // An empty list sends nothing and leaves every store untouched.
        if (orders.Count == 0)
        {
            return;
        }

        // Protection closes the position, so a buy side gets sell-side orders and the reverse.
        ProtoOATradeSide closingSide = OppositeTradeSide(side);
        var payloads = new List<Dictionary<string, object>>(orders.Count);
        var entries = new List<(string Role, string ClientOrderId, long Volume, double Price)>(orders.Count);
        // With two or more orders, each payload carries an extra flag set to true, and a single
        // order goes out without it.
        bool isGroup = orders.Count > 1;

        foreach (ReplacementOrder order in orders)
        {
            // Each order gets its own client id so that response links can be matched back to the
            // entry built here.
            string clientOrderId = CreateClientOrderId(label);
            long volume = ValidateVolume(order.Volume, instrument);
            // The same role comparison marks an order as a stop further down, and every other role
            // gets the second order type.
            string orderType = order.Role == Resources.Messages.CU() ? Resources.Messages.Cu() : Resources.Messages.Cv();
            ValidateOrderType(volume, instrument, orderType);

            var payload = new Dictionary<string, object>
            {
                [Resources.Messages.dF()] = AccountCode,
                [Resources.Messages.DG()] = instrument.Conid,
                [Resources.Messages.fK()] = orderType,
                [Resources.Messages.dG()] = TradeSideToCode(closingSide),
                [Resources.Messages.dl()] = FromProviderPrice(volume, instrument),
                [Resources.Messages.Dl()] = order.Price,
                [Resources.Messages.MN()] = Resources.Messages.Oc(),
                [Resources.Messages.Fi()] = clientOrderId
            };
            if (isGroup)
            {
                payload[Resources.Messages.OD()] = true;
            }

            payloads.Add(payload);
            // Entries keep the validated volume, in payload order, for filling the order cache
            // below.
            entries.Add((order.Role, clientOrderId, volume, order.Price));
        }

        using JsonDocument document = await SendRequestAsync(
            string.Concat(Resources.Messages.MO(), Uri.EscapeDataString(AccountCode), Resources.Messages.Od()),
            new Dictionary<string, object> { [Resources.Messages.fj()] = payloads.ToArray() },
            cancellationToken,
            null).ConfigureAwait(false);

        var links = ParseOrderLinks(document.RootElement);
        // When no links are parsed, the response goes to the execution-event handler, and both
        // loops below do nothing.
        if (links.Count == 0)
        {
            await HandleExecutionEventAsync(document.RootElement, cancellationToken).ConfigureAwait(false);
        }

        for (int i = 0; i < links.Count; i++)
        {
            var link = links[i];
            // An order is matched by client id first. If none matches, the default tuple has a
            // null role, so the entry at the same index is used instead; for example, link 1 of 2
            // takes entries[1].
            var entry = entries.FirstOrDefault(candidate => candidate.ClientOrderId == link.Item3);
            if (string.IsNullOrEmpty(entry.Role) && i < entries.Count)
            {
                entry = entries[i];
            }

            orderLinkStore.AddProtectionOrderId(accountId, instrument.Conid, (int)side, link.Item1, label, reference);
            if (!string.IsNullOrEmpty(entry.ClientOrderId))
            {
                RegisterClientOrderId(link.Item1, entry.ClientOrderId);
            }

            orderLabelsById[link.Item1] = Resources.Messages.Oc();
            bool isStop = entry.Role == Resources.Messages.CU();
            orderCache[link.Item1] = new CachedOrderRequest(
                instrument.Conid,
                closingSide,
                entry.Volume <= 0L ? orders[0].Volume : entry.Volume,
                isStop ? ProtoOAOrderType.Stop : ProtoOAOrderType.Limit,
                label,
                reference,
                instrument.Conid,
                true,
                true,
                isStop ? ProtectiveKind.StopLoss : ProtectiveKind.TakeProfit);
            EnsureSubscription(link.Item1);
        }

        // When fewer links come back than orders were sent, all open orders are refreshed.
        if (links.Count < orders.Count)
        {
            await GetOpenOrdersAsync(cancellationToken).ConfigureAwait(false);
        }

        foreach (var link in links)
        {
            await GetOrderAsync(link.Item1, cancellationToken).ConfigureAwait(false);
        }
    }
}
