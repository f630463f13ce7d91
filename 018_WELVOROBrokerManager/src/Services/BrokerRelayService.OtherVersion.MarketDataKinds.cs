/*
 * Handles relay requests for three market-data kinds (Level 2 depth, Level 3 market-by-order and
 * trade prints) and for working protection orders. Each subscribe handler resolves the session and
 * upstream, checks the upstream's capability, deserializes and range-checks the payload, then
 * passes the kind and DepthRequestLimits to AcquireMarketDataSubscriptionAsync. Static switch
 * helpers map a kind to its capability test, its SubscriptionGroup and the matching upstream
 * subscribe or unsubscribe call. ReleaseSymbolSubscription keeps each group's per-lease symbol
 * maps and per-symbol lease counts in step. The protection-order paths record the symbol in
 * TrackedProtectionOrderSymbolIds before asking the upstream source for orders.
 */
namespace WELVORO.BrokerManager.Services;

using WELVORO.BrokerManager.Messages;
using System.Text.Json.Nodes;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

public sealed partial class BrokerRelayService : IDisposable
  {
    /// <summary>
    /// Any kind that is neither Depth nor MarketByOrder, including a new enum member without its
    /// own arm, resolves to the trade-print capability; the other switches below follow the same
    /// fallback.
    /// </summary>
    private static bool SupportsMarketDataStream(IRelayUpstreamClient upstreamClient, RelayMarketDataKind kind)
      => kind switch
        {
          RelayMarketDataKind.Depth => LiveBrokerCapabilities.Supports<ILiveBrokerDepthStream>(upstreamClient),
          RelayMarketDataKind.MarketByOrder => LiveBrokerCapabilities.Supports<ILiveBrokerMarketByOrderStream>(upstreamClient),
          _ => LiveBrokerCapabilities.Supports<ILiveBrokerTradePrintStream>(upstreamClient)
        };

    private static SubscriptionGroup GetSubscriptionGroup(RelayUpstreamState upstream, RelayMarketDataKind kind)
      => kind switch
        {
          RelayMarketDataKind.Depth => upstream.DepthSubscriptions,
          RelayMarketDataKind.MarketByOrder => upstream.MarketByOrderSubscriptions,
          _ => upstream.TradePrintSubscriptions
        };

    /// <summary>
    /// The casts rely on the capability having been checked first, because a client lacking the
    /// interface raises InvalidCastException. Depth uses only Levels, market-by-order uses Levels
    /// and OrdersPerLevel, and trade prints use neither, which is why their callers pass zeros.
    /// </summary>
    private static Task SubscribeMarketDataAsync(IRelayUpstreamClient upstreamClient, RelayMarketDataKind kind, long symbolId,
                                                 DepthRequestLimits depthLimits, CancellationToken ct)
      => kind switch
        {
          RelayMarketDataKind.Depth => ((ILiveBrokerDepthStream)upstreamClient).SubscribeDepthAsync(symbolId, depthLimits.Levels, ct),
          RelayMarketDataKind.MarketByOrder => ((ILiveBrokerMarketByOrderStream)upstreamClient).SubscribeMarketByOrderAsync(symbolId, depthLimits.Levels,
                                                                                                                             depthLimits.OrdersPerLevel, ct),
          _ => ((ILiveBrokerTradePrintStream)upstreamClient).SubscribeTradePrintsAsync(symbolId, ct)
        };

    private static Task UnsubscribeMarketDataAsync(IRelayUpstreamClient upstreamClient, RelayMarketDataKind kind, long symbolId, CancellationToken ct)
      => kind switch
        {
          RelayMarketDataKind.Depth => ((ILiveBrokerDepthStream)upstreamClient).UnsubscribeDepthAsync(symbolId, ct),
          RelayMarketDataKind.MarketByOrder => ((ILiveBrokerMarketByOrderStream)upstreamClient).UnsubscribeMarketByOrderAsync(symbolId, ct),
          _ => ((ILiveBrokerTradePrintStream)upstreamClient).UnsubscribeTradePrintsAsync(symbolId, ct)
        };

    /// <summary>
    /// Subscribes one remote-client lease for Level 2 depth.
    /// </summary>
    private Task<JsonNode> SubscribeMarketDataAsync(BrokerRelayClientSession session, string leaseId, JsonNode? payload, CancellationToken ct)
    {
      (RelaySessionState state, RelayUpstreamState upstream) = GetSessionAndUpstream(session, leaseId);
      // The returned stream is discarded; the call serves as the capability check and runs before
      // the payload is parsed.
      GetRequiredCapability<ILiveBrokerDepthStream>(upstream, MessageSchemas.RelayDepthUnsupported);
      LiveBrokerSubscribeDepthRequest depthRequest = DeserializeRequest<LiveBrokerSubscribeDepthRequest>(payload, MessageSchemas.RelaySubscribeDepth);
      ValidatePositiveSymbolId(depthRequest.SymbolId, MessageSchemas.RelaySubscribeDepth);
      // MaxLevels must lie in 1..100 inclusive, so 0 and 101 are rejected; OrdersPerLevel is set
      // to 0 because depth never reads it.
      ValidateBounded(depthRequest.MaxLevels, 1, 100, MessageSchemas.RelaySubscribeDepthMaxLevels, MessageSchemas.RelaySubscribeDepth);
      return AcquireMarketDataSubscriptionAsync(session, state, upstream, RelayMarketDataKind.Depth, depthRequest.SymbolId,
                                                new DepthRequestLimits(depthRequest.MaxLevels, 0), ct);
    }

    /// <summary>
    /// Subscribes one remote-client lease for Level 3 market-by-order depth.
    /// </summary>
    private Task<JsonNode> SubscribeMarketByOrderAsync(BrokerRelayClientSession session, string leaseId, JsonNode? payload, CancellationToken ct)
    {
      (RelaySessionState state, RelayUpstreamState upstream) = GetSessionAndUpstream(session, leaseId);
      GetRequiredCapability<ILiveBrokerMarketByOrderStream>(upstream, MessageSchemas.RelayMarketByOrderUnsupported);
      LiveBrokerSubscribeMarketByOrderRequest marketByOrderRequest = DeserializeRequest<LiveBrokerSubscribeMarketByOrderRequest>(payload, MessageSchemas.RelaySubscribeMarketByOrder);
      ValidatePositiveSymbolId(marketByOrderRequest.SymbolId, MessageSchemas.RelaySubscribeMarketByOrder);
      // The levels range matches depth, and the error text reuses the depth max-levels field name.
      ValidateBounded(marketByOrderRequest.MaxLevels, 1, 100, MessageSchemas.RelaySubscribeDepthMaxLevels, MessageSchemas.RelaySubscribeMarketByOrder);
      // Orders per level are bounded to 1..1000 inclusive, and both limits travel together in
      // DepthRequestLimits.
      ValidateBounded(marketByOrderRequest.MaxOrdersPerLevel, 1, 1000, MessageSchemas.RelaySubscribeMarketByOrderMaxOrders,
                      MessageSchemas.RelaySubscribeMarketByOrder);
      return AcquireMarketDataSubscriptionAsync(session, state, upstream, RelayMarketDataKind.MarketByOrder, marketByOrderRequest.SymbolId,
                                                new DepthRequestLimits(marketByOrderRequest.MaxLevels, marketByOrderRequest.MaxOrdersPerLevel), ct);
    }

    /// <summary>
    /// Subscribes one remote-client lease for trade prints.
    /// </summary>
    private Task<JsonNode> SubscribeTradePrintsAsync(BrokerRelayClientSession session, string leaseId, JsonNode? payload, CancellationToken ct)
    {
      (RelaySessionState state, RelayUpstreamState upstream) = GetSessionAndUpstream(session, leaseId);
      GetRequiredCapability<ILiveBrokerTradePrintStream>(upstream, MessageSchemas.RelayTradePrintsUnsupported);
      LiveBrokerSymbolRequest request = DeserializeRequest<LiveBrokerSymbolRequest>(payload, MessageSchemas.RelaySubscribeTradePrints);
      ValidatePositiveSymbolId(request.SymbolId, MessageSchemas.RelaySubscribeTradePrints);
      return AcquireMarketDataSubscriptionAsync(session, state, upstream, RelayMarketDataKind.TradePrints, request.SymbolId,
                                                new DepthRequestLimits(0, 0), ct);
    }

    /// <summary>
    /// Unsubscribes a shared market-data symbol stream from this lease.
    /// </summary>
    private Task<JsonNode> UnsubscribeMarketDataCoreAsync(BrokerRelayClientSession session, string leaseId, JsonNode? payload,
                                                          RelayMarketDataKind kind, string symbolWaitContext, CancellationToken ct)
    {
      (RelaySessionState state, RelayUpstreamState upstream) = GetSessionAndUpstream(session, leaseId);
      // The unsubscribe path uses SupportsMarketDataStream rather than a typed capability lookup,
      // so one method serves all three kinds.
      if(!SupportsMarketDataStream(upstream.BrokerClient, kind))
        throw CreateUnsupportedMarketDataException(upstream, GetMarketDataKindName(kind));

      // symbolWaitContext labels deserialization and symbol-id errors, letting each kind report
      // its own context.
      LiveBrokerSymbolRequest request = DeserializeRequest<LiveBrokerSymbolRequest>(payload, symbolWaitContext);
      ValidatePositiveSymbolId(request.SymbolId, symbolWaitContext);

      return ReleaseMarketDataSubscriptionAsync(session, state, upstream, kind, request.SymbolId, ct);
    }

    /// <summary>
    /// Drops one lease's claim on a symbol and only updates these dictionaries. Example: two leases
    /// on symbol 42 give LeaseCount 2; the first release leaves 1 and keeps the entry, and the
    /// second reaches 0 and removes it.
    /// </summary>
    private static void ReleaseSymbolSubscription(SubscriptionGroup subscriptions, string leaseId, long symbolId)
    {
      if(!subscriptions.ByLease.TryGetValue(leaseId, out Dictionary<long, DepthRequestLimits>? leaseSymbols))
        return;

      // If the lease did not hold the symbol, the method returns before touching the count, so a
      // repeated release cannot decrement twice.
      if(!leaseSymbols.Remove(symbolId))
        return;

      // Empty per-lease maps are removed, so ByLease only keeps leases that still hold at least
      // one symbol.
      if(leaseSymbols.Count == 0)
        _ = subscriptions.ByLease.Remove(leaseId);

      // A lease map entry without a matching symbol entry ends the release quietly.
      if(!subscriptions.Symbols.TryGetValue(symbolId, out SymbolStreamLease? symbol))
        return;

      symbol.LeaseCount--;
      // Using <= rather than == also removes an entry whose count has somehow gone below zero.
      if(symbol.LeaseCount <= 0)
        _ = subscriptions.Symbols.Remove(symbolId);
    }

    private static void ValidatePositiveSymbolId(long symbolId, string context)
    {
      // Zero and negative ids are both rejected, and the message is built from the prefix, the
      // caller's context and a fixed suffix.
      if(symbolId <= 0)
        throw new InvalidOperationException(MessageSchemas.RelayInvalidPayloadPrefix + context + MessageSchemas.RelayPayloadSymbolIdMustBePositive);
    }

    private static void ValidateBounded(int value, int minimumInclusive, int maximumInclusive, string fieldName, string context)
    {
      // Both bounds are inclusive; with 1 and 100, a value of 100 passes and 101 throws, with both
      // limits named in the message.
      if(value < minimumInclusive || value > maximumInclusive)
        throw new InvalidOperationException(
          $"{MessageSchemas.RelayInvalidPayloadPrefix}{context}{MessageSchemas.RelayRangeField}{fieldName}{MessageSchemas.RelayRangeMustBeBetween}{minimumInclusive}{MessageSchemas.RelayRangeAnd}{maximumInclusive}{MessageSchemas.RelayRangeEnd}");
    }

    /// <summary>
    /// Retrieves mandatory native working protection orders from the centralized Core protection-state owner.
    /// </summary>
    private JsonNode? GetWorkingProtectionOrders(BrokerRelayClientSession session, string leaseId, JsonNode? payload)
    {
      (_, RelayUpstreamState upstream) = GetSessionAndUpstream(session, leaseId);
      // Unlike the market-data handlers, this path keeps the returned source and queries it
      // directly.
      ILiveBrokerProtectionOrderSource source = GetRequiredCapability<ILiveBrokerProtectionOrderSource>(upstream, MessageSchemas.RelayProtectionOrdersUnsupported);
      LiveBrokerSymbolRequest request = DeserializeRequest<LiveBrokerSymbolRequest>(payload, MessageSchemas.RelaySymbol);
      // The symbol check is done inline with a protection-specific message instead of through
      // ValidatePositiveSymbolId.
      if(request.SymbolId <= 0)
        throw new InvalidOperationException(MessageSchemas.RelayProtectionOrdersSymbolIdMustBePositive);
      // The dictionary is used as a set with a dummy byte value; TryAdd leaves an already tracked
      // symbol unchanged.
      _ = upstream.TrackedProtectionOrderSymbolIds.TryAdd(request.SymbolId, (byte) 0);
      // Arguments are evaluated left to right, so wj is incremented atomically before the source
      // is queried, and each payload gets its own incremented value.
      return LiveBrokerJson.SerializeToNode(LiveBrokerProtectionOrdersPayload.From(request.SymbolId, Interlocked.Increment(ref wj),
        source.GetWorkingProtectionOrders(request.SymbolId)));
    }

    /// <summary>
    /// Returns null instead of throwing when the symbol id is not positive, the upstream lacks a
    /// protection-order source, or the source fails, so the snapshot is optional for callers.
    /// </summary>
    private LiveBrokerProtectionOrdersPayload? TryGetInitialProtectionSnapshot(RelayUpstreamState upstreamState, long symbolId)
    {
      if(symbolId <= 0)
        return null;

      if(!LiveBrokerCapabilities.TryGet<ILiveBrokerProtectionOrderSource>(upstreamState.BrokerClient, out ILiveBrokerProtectionOrderSource? source))
        return null;

      // Tracking happens before the fetch, so the symbol stays tracked even when the fetch throws.
      _ = upstreamState.TrackedProtectionOrderSymbolIds.TryAdd(symbolId, (byte) 0);
      try
      {
        return LiveBrokerProtectionOrdersPayload.From(symbolId, Interlocked.Increment(ref wj), source.GetWorkingProtectionOrders(symbolId));
      }
      catch(Exception ex)
      {
        // The failure is logged as a warning with the symbol id and upstream key, and the snapshot
        // is skipped rather than propagating the exception.
        uz.LogWarning(ex, MessageSchemas.RelayInitialProtectionFailed, symbolId, upstreamState.Key);
        return null;
      }
    }
  }
