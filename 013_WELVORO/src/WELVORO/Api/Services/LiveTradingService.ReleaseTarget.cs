/*
 * Computes shared live account figures for a position key. ResolveRepresentative picks, from the
 * session entries that carry a symbol, the one with the newest accepted quote and works out its
 * market price. PublishSnapshot gathers the symbol ids of open positions and pending orders and
 * builds a key from them and from the current state. It then starts a background refresh unless
 * the same key is cached with no retry time or a future one, or a refresh for that target is
 * already running. ReleaseTarget and MatchesConnection read the key's state under its stateLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Configuration;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
    {
        /// <summary>
        /// Returns the entry to use for spotSymbolId, its quote price and the UTC time that quote
        /// was accepted. Entries that neither list the symbol in SymbolDigitsById nor trade it as
        /// BrokerSymbolId are skipped.
        /// </summary>
        private (
            LiveSessionEntry Tracking,
            decimal? Market,
            DateTime? AcceptedAtUtc) ResolveRepresentative(
            IReadOnlyList<LiveSessionEntry> trackings,
            PositionKey identity,
            long spotSymbolId,
            string spotKey)
        {
            LiveSessionEntry fallbackTracking = null;
            LiveSessionEntry bestTracking = null;
            decimal? bestMarket = null;
            DateTime? bestAcceptedAtUtc = null;
            foreach (var candidate in trackings)
            {
                if (!candidate.SymbolDigitsById.ContainsKey(spotSymbolId)
                    && candidate.BrokerSymbolId != spotSymbolId)
                    continue;
                // The first matching entry is kept so the caller still gets one, with null market
                // and time, when no candidate yields a timestamped price.
                fallbackTracking ??= candidate;
                if (identity.LatestPositionSpotsBySymbol.TryGetValue(spotSymbolId, out var spot)
                    && spot.HasTimestamp)
                {
                    var acceptedAtUtc = ConvertSpotTimestamp(
                        spot.Timestamp);
                    // The position-level spot is the same for every candidate. For a spot at
                    // 10:00:05, the first candidate that can convert it takes the best slot. Later
                    // candidates see the same time, which is not strictly greater, so they never
                    // replace it through this branch.
                    if (acceptedAtUtc.HasValue
                        && (!bestAcceptedAtUtc.HasValue
                            || acceptedAtUtc.Value > bestAcceptedAtUtc.Value)
                        && TryConvertSpotPrices(candidate, spot, out var bid, out var ask))
                    {
                        bestTracking = candidate;
                        bestMarket = ResolveQuotePrice(spotKey, bid, ask);
                        bestAcceptedAtUtc = acceptedAtUtc.Value;
                    }
                }
                // The chart-session path applies only to entries whose own broker symbol is the
                // spot symbol and whose last accepted quote is strictly newer than the best so
                // far.
                if (candidate.BrokerSymbolId != spotSymbolId)
                    continue;
                var localAcceptedAtUtc =
                    candidate.LastAcceptedSpotTimestampUtc;
                if (!localAcceptedAtUtc.HasValue)
                    continue;
                if (bestAcceptedAtUtc.HasValue
                    && localAcceptedAtUtc.Value
                    <= bestAcceptedAtUtc.Value)
                    continue;
                // Entries are skipped when their chart venue and trading venue give different
                // connection keys, or when the session and trading tickers differ.
                if (!string.Equals(
                        BuildConnectionKey(GetChartVenueOptions(candidate)),
                        BuildConnectionKey(GetTradingVenueOptions(candidate)),
                        StringComparison.Ordinal))
                    continue;
                if (!string.Equals(
                        GetSessionSymbol(candidate).Ticker,
                        GetTradingSymbol(candidate).Ticker,
                        StringComparison.Ordinal))
                    continue;
                if (candidate.QuantityContract == null)
                    continue;
                decimal? market;
                // Bid and ask are read together under BarLock. A pair with both values positive
                // goes through ResolveQuotePrice. Otherwise LastPrice is used, and a null
                // LastPrice skips the entry.
                lock (candidate.ChartSession.BarLock)
                {
                    var lastBid = candidate.ChartSession.LastBid;
                    var lastAsk = candidate.ChartSession.LastAsk;
                    market = lastBid.HasValue && lastBid.Value > 0m
                        && lastAsk.HasValue && lastAsk.Value > 0m
                        ? ResolveQuotePrice(spotKey, lastBid.Value, lastAsk.Value)
                        : candidate.ChartSession.LastPrice;
                }
                if (!market.HasValue)
                    continue;
                bestTracking = candidate;
                bestMarket = market.Value;
                bestAcceptedAtUtc =
                    localAcceptedAtUtc.Value;
            }
            return (
                bestTracking ?? fallbackTracking,
                bestMarket,
                bestAcceptedAtUtc);
        }
        /// <summary>
        /// Returns false without changes when the key is stopping, its polling is cancelled, or
        /// sharedBrokerStates no longer holds this exact instance under its Key. Otherwise it
        /// detaches the request's subscriber and clears RetainedForOpenPositions, all under
        /// stateLock.
        /// </summary>
        private bool ReleaseTarget(PositionKey identity, string requestId)
        {
            lock (identity.stateLock)
            {
                if (identity.isStopping
                    || identity.PollCts.IsCancellationRequested)
                    return false;
                if (!sharedBrokerStates.TryGetValue(identity.Key, out var retained)
                    || !ReferenceEquals(retained, identity))
                    return false;
                DetachSubscriber(identity, requestId);
                identity.RetainedForOpenPositions = false;
                return true;
            }
        }
        private void PublishSnapshot(PositionKey identity, LiveSessionEntry representative, IReadOnlyList<ProtoOAPosition> positions, IReadOnlyList<ProtoOAOrder> pendingOrders, long generation)
        {
            // Missing or non-positive ids are dropped, duplicates removed and the rest sorted, so
            // the key below does not depend on input order. Positions on 5, 3 and 5 give [3, 5].
            long[] positionSymbolIds =
                [.. positions
                    .Select(position => position.TradeData?.SymbolId ?? 0)
                    .Where(id => id > 0)
                    .Distinct()
                    .Order()];
            // Adds the pending-order symbols to the position ids. With orders on 7 and 3, this
            // gives [3, 5, 7].
            long[] spotSymbolIds =
                [.. positionSymbolIds
                    .Concat(pendingOrders
                        .Select(order => order.TradeData?.SymbolId ?? 0)
                        .Where(id => id > 0))
                    .Distinct()
                    .Order()];
            // Falls back to 0 when the client exposes no transport health.
            var transportGeneration = (identity.BrokerClient as ILiveBrokerTransportHealthSource)?.GetTransportHealth().Generation ?? 0L;
            string selected;
            lock (identity.stateLock)
                selected = identity.AccountCurrency;
            // Only the SpotwareLive provider puts the shared lastSequenceNumber into the key;
            // other providers use 0.
            var sequence = identity.ProviderId == CTraderEndpoints.SpotwareLive
                ? Volatile.Read(ref lastSequenceNumber)
                : 0L;
            // A change in generation, transport generation, representative, account currency,
            // sequence or either symbol set produces a new key, so the cached entry no longer
            // matches.
            var key = $"{generation}{Messages.ErrorText.Dx()}{transportGeneration}{Messages.ErrorText.Dx()}{representative?.Id ?? Messages.ErrorText.CYS()}{Messages.ErrorText.Dx()}{selected}{Messages.ErrorText.Dx()}{sequence}{Messages.ErrorText.Dx()}{string.Join(',', positionSymbolIds)}{Messages.ErrorText.pA()}{string.Join(',', spotSymbolIds)}";
            lock (executionLock)
            {
                if (identity.isStopping)
                    return;
                // A cached entry with the same key suppresses the refresh while it has no retry
                // time or that time has not yet passed.
                if (errorByTarget.TryGetValue(identity, out var cached)
                    && cached.Item1 == key)
                {
                    if (!cached.Item2.HasValue)
                        return;
                    var currentTime = DateTime.UtcNow;
                    if (currentTime < cached.Item2.Value)
                        return;
                }
                // Under executionLock, activeTargets marks a refresh in flight, so a second call
                // made while one runs returns here.
                if (!activeTargets.TryAdd(identity, 0))
                    return;
            }
            // The refresh runs in the background. The finally block removes the in-flight marker
            // even if the refresh throws, so a later snapshot can start another refresh.
            _ = Task.Run(async () =>
            {
                try { await RefreshSharedCTraderLiveTotalsAsync(identity, representative, positionSymbolIds, spotSymbolIds, key); }
                finally { activeTargets.TryRemove(identity, out _); }
            });
        }
        /// <summary>
        /// Provider ids are compared ignoring case. An account id mismatch rejects the match only
        /// for SpotwareLive, and only when both ids are positive. Stored position metadata, when
        /// present, must match the provider, demo flag and identifier. With no metadata, these
        /// checks are skipped.
        /// </summary>
        private static bool MatchesConnection(PositionKey identity, string providerId, bool isDemo, string accountIdentifier, LiveVenueConnectionOptions options)
        {
            if (!string.Equals(identity.ProviderId, providerId, StringComparison.OrdinalIgnoreCase))
                return false;
            if (providerId == CTraderEndpoints.SpotwareLive
                && identity.BrokerClient.AccountId > 0
                && options.AccountId > 0
                && identity.BrokerClient.AccountId != options.AccountId)
                return false;
            lock (identity.stateLock)
            {
                var metadata = identity.PositionAccountMetadata;
                if (metadata != null
                    && (!string.Equals(metadata.ProviderId, providerId, StringComparison.OrdinalIgnoreCase)
                        || metadata.IsDemo != isDemo
                        || !string.Equals(metadata.Identifier, accountIdentifier, StringComparison.OrdinalIgnoreCase)))
                    return false;
            }
            return true;
        }
    }
}
