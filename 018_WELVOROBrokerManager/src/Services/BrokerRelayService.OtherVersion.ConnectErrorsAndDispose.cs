/*
 * Sorts cTrader connect failures by walking exception chains, shuts the relay down, and turns an
 * upstream client's optional interfaces into capability names.
 * LooksLikeSessionUnavailableConnectError builds on FindConnectExceptionInChain and
 * LooksLikeTransportDisconnect, and both of the chain walks that look for
 * CTraderSignInRequiredException stop at it. Dispose blocks on the per-key and per-broker cleanup
 * calls, then clears the service's collections. BuildCapabilities emits the same names that
 * RequiredCapabilityFor returns, and RequireCapability raises NotSupportedException naming the
 * provider when a capability is absent.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using WELVORO.Alpaca;
using WELVORO.CTrader;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Api.Connect;
using WELVORO.CTrader.Contracts;
using WELVORO.CTrader.Symbols;
using WELVORO.Core.Brokerage;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Persistence;
using WELVORO.InteractiveBrokers;
using WELVORO.Core.DataSource;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    /// <summary>
    /// Returns true only when a CTraderTransportDisconnectedException whose ReconnectFailed is true
    /// sits somewhere in the chain. One with ReconnectFailed false does not end the walk, so a
    /// deeper matching one still counts.
    /// </summary>
    internal static bool LooksLikeTransportDisconnect(Exception ex)
    {
        // Only a top-level AggregateException is fanned out to all its inners. One nested deeper
        // is followed through InnerException, which is its first inner only. For example,
        // Aggregate[InvalidOperationException, InvalidOperationException wrapping a transport
        // disconnect with ReconnectFailed] gives true through the second branch.
        if (ex is AggregateException aggregateException)
            return aggregateException.InnerExceptions.Any(LooksLikeTransportDisconnect);

        Exception? current = ex;

        while (current is not null)
        {
            if (current is CTraderTransportDisconnectedException transportException && transportException.ReconnectFailed)
                return true;

            current = current.InnerException;
        }

        return false;
    }

    /// <summary>
    /// Order matters: a connect error code decides first. A sign-in-required exception then vetoes.
    /// Only after that do transport disconnects, sockets and timeouts count.
    /// </summary>
    private static bool LooksLikeSessionUnavailableConnectError(Exception ex)
    {
        CTraderConnectException? connectException = FindConnectExceptionInChain(ex);

        // The result here rests on the code alone, even if a socket or timeout error also sits in
        // the chain. A null code or any code outside these four gives false.
        if (connectException is not null)
        {
            string? code = connectException.Code;

            return code == CTraderProtoErrorCodes.OA_AUTH_TOKEN_EXPIRED ||
                   code == CTraderProtoErrorCodes.CH_CLIENT_ALREADY_LOGGED_IN ||
                   code == CTraderProtoErrorCodes.REQUEST_FREQUENCY_EXCEEDED ||
                   code == CTraderProtoErrorCodes.SERVER_ERROR;
        }

        // This walk must come before the socket and timeout checks. Otherwise a sign-in failure
        // wrapping a SocketException would be treated as a session outage.
        Exception? current = ex;

        while (current is not null)
        {
            if (current is CTraderSignInRequiredException)
                return false;

            current = current.InnerException;
        }

        if (LooksLikeTransportDisconnect(ex))
            return true;

        current = ex;

        // An IOException wrapping a SocketException gives true. A TimeoutException at any depth
        // counts too.
        while (current is not null)
        {
            if (current is SocketException or TimeoutException)
                return true;

            current = current.InnerException;
        }

        return false;
    }

    /// <summary>
    /// Returns the first CTraderConnectException, reading from the outermost exception inward. It
    /// returns null if a sign-in-required exception comes first, so a connect error nested under a
    /// sign-in error is ignored.
    /// </summary>
    private static CTraderConnectException? FindConnectExceptionInChain(Exception ex)
    {
        Exception? current = ex;

        while (current is not null)
        {
            if (current is CTraderSignInRequiredException)
                return null;

            if (current is CTraderConnectException connectException)
                return connectException;

            current = current.InnerException;
        }

        return null;
    }

    public void Dispose()
    {
        // The flag is checked and set before any cleanup, so a second call returns at once.
        if (vt)
            return;

        vt = true;
        vj.Dispose();

        // The keys are copied first, so removals during the loop do not change which keys are
        // visited.
        foreach (string key in vb.Keys.ToList())
        {
            try
            {
                A(key, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch
            {
                // Relay shutdown must not observe individual adapter cleanup failures.
            }
        }

        foreach (hu broker in va.Values)
            g(broker).GetAwaiter().GetResult();

        va.Clear();
        vb.Clear();

        // Both are reset under one lock, so code taking the same lock sees the clear and the zero
        // together.
        lock (vh)
        {
            vi.Clear();
            vl = 0;
        }

        vc.Clear();
        ve.Clear();

        // The semaphores are disposed before the dictionary is cleared, because clearing drops the
        // only references this code iterates.
        foreach (SemaphoreSlim gate in vg.Values)
            gate.Dispose();

        vg.Clear();
    }

    /// <summary>
    /// Returns null rather than an empty list when the client offers nothing. Names are appended in
    /// this fixed order.
    /// </summary>
    private static List<string>? BuildCapabilities(IRelayUpstreamClient client)
    {
        List<string> capabilities = new(4);

        if (LiveBrokerCapabilities.Supports<ILiveBrokerDepthStream>(client))
            capabilities.Add("supports_depth_stream");

        if (LiveBrokerCapabilities.Supports<ILiveBrokerMarketByOrderStream>(client))
            capabilities.Add("supports_market_by_order_stream");

        if (LiveBrokerCapabilities.Supports<ILiveBrokerTradePrintStream>(client))
            capabilities.Add("supports_trade_print_stream");

        if (LiveBrokerCapabilities.Supports<ILiveBrokerTradeTickHistory>(client))
            capabilities.Add("supports_trade_tick_history");

        // Having the interface is not enough: the name is added only when SupportsLatestQuote is
        // also true.
        if (LiveBrokerCapabilities.TryGet<ILiveBrokerLatestQuoteSource>(client, out ILiveBrokerLatestQuoteSource? latestQuoteSource) &&
            latestQuoteSource.SupportsLatestQuote)
        {
            capabilities.Add("supports_latest_quote");
        }

        if (client is AlpacaRelayUpstreamClient alpacaClient)
        {
            if (alpacaClient.SupportsMarketDataConfirmation)
                capabilities.Add("supports_market_data_confirmation");
        }

        if (client is ILiveBrokerFuturesContractSource)
            capabilities.Add("supports_futures_contracts");

        // The general flag is added only when at least one time-in-force value is listed. One name
        // per distinct mapped value then follows it, with duplicates among those mapped names
        // dropped by ordinal comparison.
        if (client is ILiveBrokerTimeInForceOrders timeInForceOrders &&
            ((ILiveBrokerTimeInForceCapability)timeInForceOrders).SupportedTimeInForce.Count > 0)
        {
            capabilities.Add("supports_time_in_force");
            capabilities.AddRange(
                ((ILiveBrokerTimeInForceCapability)timeInForceOrders).SupportedTimeInForce
                .Select(LiveBrokerCapabilityNames.ForTimeInForce)
                .Distinct(StringComparer.Ordinal));
        }

        if (client is ILiveBrokerExecutionInventoryAdjustmentSource)
            capabilities.Add("supports_execution_inventory_adjustment");

        if (LiveBrokerCapabilities.Supports<ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>>(client))
            capabilities.Add("supports_reduce_position");

        if (LiveBrokerCapabilities.Supports<ILiveBrokerProtectionOrderSource>(client))
            capabilities.Add("supports_protection_orders");

        if (LiveBrokerCapabilities.Supports<ILiveBrokerNativeProtectionExecutionSource>(client))
            capabilities.Add("supports_native_protection_execution");

        if (LiveBrokerCapabilities.TryGet<ILiveBrokerPositionProtectionCapabilities>(client, out ILiveBrokerPositionProtectionCapabilities? protectionCapabilities) &&
            protectionCapabilities.SupportsAmendPositionProtection)
        {
            capabilities.Add("supports_amend_position_protection");
        }

        if (LiveBrokerCapabilities.Supports<ILiveBrokerProtectionResizePolicy>(client))
            capabilities.Add("supports_protection_resize_policy");

        if (client is ILiveBrokerExpiredContractHistorySource)
            capabilities.Add("supports_expired_contract_history");

        if (client is ILiveBrokerAccountValuesSource)
            capabilities.Add("supports_account_values");

        if (client is ILiveBrokerEquityHistorySource)
            capabilities.Add("supports_equity_history");

        if (client is ILiveBrokerMarketDataRouteSource)
            capabilities.Add("supports_market_data_routes");

        if (client is ILiveBrokerSymbolSearchSource)
            capabilities.Add("supports_symbol_search");

        if (LiveBrokerCapabilities.Supports<ILiveBrokerExecutionFeeSource>(client))
            capabilities.Add("supports_execution_fee_source");

        if (client is ILiveBrokerReadableDealHistorySource<ProtoOADeal>)
            capabilities.Add("supports_deal_history");

        return capabilities.Count == 0 ? null : capabilities;
    }

    private static TCapability RequireCapability<TCapability>(hu broker, string capabilityName) where TCapability : class
    {
        // The missing-capability exception is thrown here rather than returning null, so callers
        // get a usable capability or a NotSupportedException.
        if (!LiveBrokerCapabilities.TryGet<TCapability>(broker.BrokerClient, out TCapability capability))
            throw CreateMissingCapabilityException(broker, capabilityName);

        return capability;
    }

    private static NotSupportedException CreateMissingCapabilityException(hu broker, string capabilityName)
    {
        // The normalized provider ID is used when TryNormalize succeeds. Otherwise the raw
        // ConnectRequest value appears in the message as it was given.
        string providerId = TradingVenueIds.TryNormalize(broker.ConnectRequest.ProviderId, out string? normalizedProviderId)
            ? normalizedProviderId
            : broker.ConnectRequest.ProviderId;

        return new NotSupportedException($"Live broker '{providerId}' does not implement {capabilityName}.");
    }

    private static string RequiredCapabilityFor(RelayMarketDataKind kind)
    {
        if (kind == RelayMarketDataKind.Depth)
            return "supports_depth_stream";

        // Every kind other than Depth and MarketByOrder, including undefined enum values, maps to
        // the trade print stream. These strings must match the ones BuildCapabilities adds.
        return kind == RelayMarketDataKind.MarketByOrder
            ? "supports_market_by_order_stream"
            : "supports_trade_print_stream";
    }
}
