/*
 * Fetches order, deal and cash-flow history from a broker and packs the results into JSON response
 * nodes. Each helper awaits a single fetch with the request's time range and cancellation token.
 * It then turns every returned record into a string with ToPayloadBase64, collects those strings
 * into the matching response object's list, and serializes that object with
 * LiveBrokerJson.SerializeToNode. Order and deal history are read through the session's
 * BrokerClient, while cash flows and paged deals come from source objects passed in by the caller.
 */
using System.Text.Json.Nodes;

using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Api;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService
{
    private static async Task<JsonNode?> GetOrderHistoryNodeAsync(
        RelayBrokerSession session,
        LiveBrokerHistoryRequest request,
        CancellationToken operationCancellationToken)
    {
        var orders = await session.BrokerClient.GetOrderHistoryAsync(
            request.FromTimestamp,
            request.ToTimestamp,
            request.Limit,
            operationCancellationToken);
        return LiveBrokerJson.SerializeToNode(new LiveBrokerOrderHistoryResponse
        {
            OrdersBase64 = orders.Select(ToPayloadBase64<ProtoOAOrder>).ToList()
        });
    }

    /// <summary>
    /// Takes the same request shape as order history but calls GetRecentDealHistoryAsync, passing
    /// the request's Limit through unchanged.
    /// </summary>
    private static async Task<JsonNode?> GetDealHistoryNodeAsync(
        RelayBrokerSession session,
        LiveBrokerHistoryRequest request,
        CancellationToken operationCancellationToken)
    {
        var deals = await session.BrokerClient.GetRecentDealHistoryAsync(
            request.FromTimestamp,
            request.ToTimestamp,
            request.Limit,
            operationCancellationToken);
        return LiveBrokerJson.SerializeToNode(new LiveBrokerDealHistoryResponse
        {
            DealsBase64 = deals.Select(ToPayloadBase64<ProtoOADeal>).ToList()
        });
    }

    /// <summary>
    /// Unlike the order and deal helpers, this one forwards only the time range, so the request
    /// carries no limit.
    /// </summary>
    private static async Task<JsonNode?> GetCashFlowHistoryNodeAsync(
        IRelayCashFlowHistorySource source,
        LiveBrokerCashFlowHistoryRequest request,
        CancellationToken operationCancellationToken)
    {
        var cashFlows = await source.GetCashFlowHistoryAsync(
            request.FromTimestamp,
            request.ToTimestamp,
            operationCancellationToken);
        return LiveBrokerJson.SerializeToNode(new LiveBrokerCashFlowHistoryResponse
        {
            CashFlowsBase64 = cashFlows.Select(ToPayloadBase64<ProtoOADepositWithdraw>).ToList()
        });
    }

    /// <summary>
    /// Uses PageSize instead of Limit and copies the page's HasMore flag into the response, so the
    /// caller can tell whether more deals remain after this page.
    /// </summary>
    private static async Task<JsonNode?> GetDealHistoryPageNodeAsync(
        IRelayDealHistoryPageSource source,
        LiveBrokerDealHistoryPageRequest request,
        CancellationToken operationCancellationToken)
    {
        CTraderDealHistoryPage page = await source.GetDealHistoryPageAsync(
            request.FromTimestamp,
            request.ToTimestamp,
            request.PageSize,
            operationCancellationToken);
        return LiveBrokerJson.SerializeToNode(new LiveBrokerDealHistoryPageResponse
        {
            DealsBase64 = page.Deals.Select(ToPayloadBase64<ProtoOADeal>).ToList(),
            HasMore = page.HasMore
        });
    }
}
