/*
 * Reads a broker's order history for a Unix-millisecond window and returns it as ProtoOAOrder
 * records, and can look up one order by id. GetOrderHistoryAsync passes through
 * GetOrderSnapshotHistoryAsync, which validates the window and row limit, converts both bounds to
 * UTC DateTime and keeps only the Orders part of the GetDealsAsync result. Each snapshot then goes
 * through RegisterOrderTicker as a filter before being mapped by ToProtoOAOrder.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerProtectionResizePolicy, ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable
{
    public async Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(
        long fromTimestampMs,
        long toTimestampMs,
        int maxRows,
        CancellationToken cancellationToken)
    {
        var orders = await this.GetOrderSnapshotHistoryAsync(fromTimestampMs, toTimestampMs, maxRows, cancellationToken)
            .ConfigureAwait(false);

        // Snapshots for which RegisterOrderTicker returns false are dropped before conversion;
        // ToList runs the predicate once per snapshot.
        return orders.Where(RegisterOrderTicker).Select(ToProtoOAOrder).ToList();
    }

    private async Task<OrderSnapshot?> GetOrderByIdAsync(string orderId, CancellationToken cancellationToken)
    {
        var request = new ApiRequest { EscapedId = orderId };
        // A blank id returns null without sending any request.
        if (string.IsNullOrWhiteSpace(request.EscapedId))
        {
            return null;
        }

        var response = await this.SendWithRetryAsync(request.BuildRequest, cancellationToken).ConfigureAwait(false);
        // A 404 means the order does not exist and yields null; any other failing status throws
        // below.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!response.IsSuccess)
        {
            throw BuildApiException(response.Payload, response.StatusCode);
        }

        // JsonDocument.Parse throws on empty input, so a blank body is replaced by a fallback
        // payload.
        var payload = string.IsNullOrWhiteSpace(response.Payload) ? Resources.Messages.Cb() : response.Payload;
        using var document = JsonDocument.Parse(payload);
        // The snapshot must be built here, because the root element is invalid once the document
        // is disposed.
        return this.ParseOrder(document.RootElement, null, null, false);
    }

    private async Task<IReadOnlyList<OrderSnapshot>> GetOrderSnapshotHistoryAsync(
        long fromTimestampMs,
        long toTimestampMs,
        int maxRows,
        CancellationToken cancellationToken)
    {
        // Both bounds must be positive, and equal bounds pass; for example, from 5000 to 5000 is
        // accepted.
        if (fromTimestampMs <= 0 || toTimestampMs <= 0 || toTimestampMs < fromTimestampMs)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.Ks(), Resources.Messages.kL());
        }

        // The limit is inclusive, so 1 and 2000 pass while 0 or 2001 throw.
        if (maxRows < 1 || maxRows > 2000)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.cC(), maxRows, Resources.Messages.kl());
        }

        var orders = await this.GetDealsAsync(
                Resources.Messages.er(),
                new DateTime?(DateTimeOffset.FromUnixTimeMilliseconds(fromTimestampMs).UtcDateTime),
                new DateTime?(DateTimeOffset.FromUnixTimeMilliseconds(toTimestampMs).UtcDateTime),
                maxRows,
                false,
                cancellationToken,
                true,
                true)
            .ConfigureAwait(false);

        return orders.Orders;
    }
}
