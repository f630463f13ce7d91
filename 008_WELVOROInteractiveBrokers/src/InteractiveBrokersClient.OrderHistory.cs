/*
 * Builds contract and order data for the client. Contract snapshots are normalized against their
 * market-data route. Order history is drawn from the open-order list after connecting, then
 * filtered and ranked. Single orders are fetched by id and checked against that id.
 * ThrowIfDisposed and ConnectAsync run before any data is read on the history path.
 */
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, IDisposable
{
    private async Task<PositionSnapshot> NormalizeContractAsync(PositionSnapshot contract, CancellationToken cancellationToken)
    {
        InteractiveBrokersMarketDataRoute route = contract.MarketDataRoute;
        // A route already on the snapshot is reused; otherwise it is resolved from the contract's
        // conid.
        if (route == null)
            route = await ResolveMarketDataRouteAsync(contract.Conid, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

        // When the route uses the underlying, the underlying contract replaces the snapshot.
        // Digits keeps the larger precision of the two, so 2 and 4 give 4.
        if (route.UsesUnderlying)
        {
            PositionSnapshot underlying = await GetContractAsync(route.DataConid, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            return underlying with
            {
                Digits = Math.Max(underlying.Digits, contract.Digits),
                HistorySource = route.Source
            };
        }

        return contract with { HistorySource = route.Source };
    }

    public async Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(long fromTimestamp, long toTimestamp, int count, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ValidateTrendbarRange(fromTimestamp, toTimestamp, count);
        await ConnectAsync(cancellationToken);
        IReadOnlyList<ProtoOAOrder> orders = await GetOpenOrdersAsync(cancellationToken);
        // Both timestamp bounds are inclusive. The newest update comes first, and ties go to the
        // higher OrderId. At most count orders are kept.
        return orders
            .Where(order => order.UtcLastUpdateTimestamp >= fromTimestamp && order.UtcLastUpdateTimestamp <= toTimestamp)
            .OrderByDescending(order => order.UtcLastUpdateTimestamp)
            .ThenByDescending(order => order.OrderId)
            .Take(count)
            .ToList();
    }

    private async Task<ProtoOAOrder> GetOrderAsync(long orderId, CancellationToken cancellationToken)
    {
        using JsonDocument document = await SendDocumentRequestAsync(HttpMethod.Get, $"{Resources.Messages.Nw()}{orderId}", null, cancellationToken);
        ProtoOAOrder order = await MapOrderAsync(document.RootElement, cancellationToken, false);
        // A null mapping is returned unchanged. A mapped order whose id differs from the requested
        // one raises InvalidDataException instead of being returned.
        if (order != null && order.OrderId != orderId)
            throw new InvalidDataException($"{Resources.Messages.NX()}{order.OrderId}{Resources.Messages.Nx()}{orderId}{Resources.Messages.aE()}");
        return order;
    }
}
