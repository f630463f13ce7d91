/*
 * Wires an upstream broker client's optional depth, market-by-order and trade-print streams into a
 * per-session fanout, and undoes that wiring when the session is torn down. AttachMarketDataFanout
 * stores each handler on the session so that DetachMarketDataFanout can remove the same delegate
 * before stopping the fanout. CopyMarketDataSubscriptions carries per-lease and per-symbol
 * subscription state from one session to another. BuildProtectionOrdersPayloads gathers every
 * symbol relevant to a reconcile response and builds a protection-order payload for each one.
 */
using WELVORO.Core.Execution;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.Persistence;
using WELVORO.CTrader.Relay;
using Google.Protobuf.Collections;

namespace WELVORO.BrokerManager.Services;

/// <summary>Owns one upstream provider session and multiplexes it to WELVORO traders.</summary>
public sealed partial class BrokerRelayService : IDisposable
{
    /// <summary>
    /// The order's trade data wins over the position's, and 0 is returned when neither has a
    /// positive symbol id, so callers can treat 0 as unknown.
    /// </summary>
    private static long GetSymbolId(ProtoOAExecutionEvent executionEvent)
    {
        var orderTradeData = executionEvent.Order?.TradeData;
        if (orderTradeData?.SymbolId > 0) return orderTradeData.SymbolId;
        var positionTradeData = executionEvent.Position?.TradeData;
        return positionTradeData?.SymbolId > 0 ? positionTradeData.SymbolId : 0;
    }

    /// <summary>
    /// Null, empty or whitespace values throw with the broker and setting named in the message;
    /// otherwise the trimmed value is returned, so " key " becomes "key".
    /// </summary>
    private static string RequireSetting(string value, string brokerName, string settingName)
    {
        return string.IsNullOrWhiteSpace(value)
            ? throw new InvalidOperationException(
                $"Broker {brokerName} {settingName} is required.")
            : value.Trim();
    }

    /// <summary>
    /// Whitespace-only input becomes null rather than an empty string.
    /// </summary>
    private static string? TrimToNull(string value)
    {
        return !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
    }

    private void AttachMarketDataFanout(UpstreamSession session)
    {
        // A client exposing none of the three streams gets no fanout, so session.MarketDataFanout
        // stays unset.
        if (session.BrokerClient is not ILiveBrokerDepthStream
            && session.BrokerClient is not ILiveBrokerMarketByOrderStream
            && session.BrokerClient is not ILiveBrokerTradePrintStream) return;

        var fanout = new RelayMarketDataFanout(this, session);
        session.MarketDataFanout = fanout;
        if (session.BrokerClient is ILiveBrokerDepthStream depthStream)
        {
            // The handler is kept on the session because removing an event subscription needs the
            // same delegate instance.
            session.DepthHandler = (_, snapshot) => fanout.PublishDepth(snapshot);
            depthStream.DepthUpdated += session.DepthHandler;
        }
        if (session.BrokerClient is ILiveBrokerMarketByOrderStream marketByOrderStream)
        {
            session.MarketByOrderHandler = (_, snapshot) => fanout.PublishMarketByOrder(snapshot);
            marketByOrderStream.MarketByOrderUpdated += session.MarketByOrderHandler;
        }
        if (session.BrokerClient is ILiveBrokerTradePrintStream tradePrintStream)
        {
            session.TradePrintHandler = (_, batch) => fanout.PublishTradePrints(batch);
            tradePrintStream.TradePrintsReceived += session.TradePrintHandler;
        }
    }

    private static void DetachMarketDataFanout(UpstreamSession session)
    {
        if (session.BrokerClient is ILiveBrokerDepthStream depthStream
            && session.DepthHandler is not null)
            depthStream.DepthUpdated -= session.DepthHandler;
        if (session.BrokerClient is ILiveBrokerMarketByOrderStream marketByOrderStream
            && session.MarketByOrderHandler is not null)
            marketByOrderStream.MarketByOrderUpdated -= session.MarketByOrderHandler;
        if (session.BrokerClient is ILiveBrokerTradePrintStream tradePrintStream
            && session.TradePrintHandler is not null)
            tradePrintStream.TradePrintsReceived -= session.TradePrintHandler;
        // Stop runs after every handler is removed, so events the streams raise from then on no
        // longer reach the fanout.
        session.MarketDataFanout?.Stop();
    }

    private static void CopyMarketDataSubscriptions(UpstreamSession source, UpstreamSession target)
    {
        foreach (var kind in Enum.GetValues<RelayMarketDataKind>())
        {
            var sourceState = GetMarketDataState(source, kind);
            var targetState = GetMarketDataState(target, kind);
            foreach (var (leaseId, symbols) in sourceState.ByLease)
            {
                // Each lease gets a new collection built from the source symbols, and symbol
                // states go through Clone instead of sharing the source objects; entries already
                // in the target under the same key are overwritten.
                targetState.ByLease[leaseId] = new(symbols);
            }
            foreach (var (symbolId, state) in sourceState.Symbols)
            {
                targetState.Symbols[symbolId] = state.Clone();
            }
        }
    }

    private List<LiveBrokerProtectionOrdersPayload>? BuildProtectionOrdersPayloads(
        UpstreamSession session,
        ProtoOAReconcileRes response)
    {
        // A broker without a protection-order source yields null rather than an empty list.
        if (!LiveBrokerCapabilities.TryGet<ILiveBrokerProtectionOrderSource>(
            session.BrokerClient, out _)) return null;

        var symbolIds = new HashSet<long>(session.TrackedProtectionOrderSymbolIds.Keys);
        // SymbolSubscriberCounts is enumerated only while holding SyncRoot, while tracked
        // protection-order symbols are copied before the lock is taken.
        lock (session.SyncRoot)
        {
            foreach (var symbolId in session.SymbolSubscriberCounts.Keys)
            {
                if (symbolId > 0) symbolIds.Add(symbolId);
            }
        }
        // Symbols from positions and orders in the reconcile response are added too; missing trade
        // data and non-positive ids are skipped, and the HashSet drops duplicates.
        foreach (var position in response.Position)
        {
            var symbolId = position.TradeData?.SymbolId ?? 0;
            if (symbolId > 0) symbolIds.Add(symbolId);
        }
        foreach (var order in response.Order)
        {
            var symbolId = order.TradeData?.SymbolId ?? 0;
            if (symbolId > 0) symbolIds.Add(symbolId);
        }
        if (symbolIds.Count == 0) return null;

        var payloads = new List<LiveBrokerProtectionOrdersPayload>(symbolIds.Count);
        foreach (var symbolId in symbolIds)
        {
            var payload = this.BuildProtectionOrdersPayload(session, symbolId);
            if (payload is not null) payloads.Add(payload);
        }
        // Null is returned both when no symbol was found and when every per-symbol build returned
        // null, so callers never receive an empty list.
        return payloads.Count > 0 ? payloads : null;
    }
}
