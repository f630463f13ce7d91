/*
 * Drains the depth, market-by-order and trade-print updates buffered on a connection state and
 * broadcasts them to the stream's live broker target. The three buffers are swapped for empty ones
 * under a lock on the state, and the captured ones are then sent outside the lock in a fixed
 * order: depth, then market-by-order, then trade prints. A failed broadcast ends the flush,
 * exceptions are logged at debug level, and a finally block clears the state's Sending flag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private sealed partial class LiveBrokerStreamRelay
    {
        private async Task FlushPendingAsync(
            string streamKey,
            LiveBrokerConnectionState state)
        {
            Dictionary<long, (DepthSnapshot snapshot, ReferenceCounter counter)> depth;
            Dictionary<long, (MarketByOrderSnapshot snapshot, ReferenceCounter counter)> marketByOrder;
            Dictionary<long, List<TradePrint>> tradePrints;

            try
            {
                try
                {
                    // The buffers are taken and replaced in one locked step. Updates that arrive
                    // during the broadcast land in the new dictionaries and wait for a later
                    // flush.
                    lock (state)
                    {
                        depth = state.Depth;
                        marketByOrder = state.MarketByOrder;
                        tradePrints = state.TradePrints;
                        state.Depth = new();
                        state.MarketByOrder = new();
                        state.TradePrints = new();
                    }

                    // When no target is registered for the stream, the method returns here. The
                    // captured updates are dropped, because the state already holds the empty
                    // replacements.
                    if (!_service._liveBrokerTargets.TryGetValue(
                        streamKey,
                        out LiveBrokerTarget? target))
                        return;

                    foreach ((long symbolId, (DepthSnapshot snapshot, ReferenceCounter counter)) in depth)
                    {
                        LiveBrokerDepthEvent evt =
                            LiveBrokerDepthEvent.From(
                                snapshot,
                                counter.Levels);

                        // A false result aborts the whole flush. Any captured entries not yet
                        // sent, including later market-by-order and trade batches, are lost.
                        if (!await BroadcastMonitorMessageAsync(
                            target,
                            streamKey,
                            LiveBrokerBridgeMessage.DepthMessageType,
                            evt,
                            state).ConfigureAwait(false))
                            return;
                    }

                    foreach ((long symbolId, (MarketByOrderSnapshot snapshot, ReferenceCounter counter)) in marketByOrder)
                    {
                        LiveBrokerMarketByOrderEvent? evt =
                            BuildMarketByOrderEvent(
                                snapshot,
                                counter);

                        // A snapshot that yields no event is logged and skipped. The remaining
                        // symbols are still sent.
                        if (evt is null)
                        {
                            _service._logger.LogWarning(
                                RelayLogMessages.LIVE_BROKER_MARKET_BY_ORDER_SKIPPED,
                                snapshot.SymbolId,
                                _broker.Key);
                            continue;
                        }

                        if (!await BroadcastMonitorMessageAsync(
                            target,
                            streamKey,
                            LiveBrokerBridgeMessage.MarketByOrderMessageType,
                            evt,
                            state).ConfigureAwait(false))
                            return;
                    }

                    foreach ((long symbolId, List<TradePrint> trades) in tradePrints)
                    {
                        const int maximumTradePrintBatchSize =
                            200;

                        // The size cap is 1,048,576 − 4,096 = 1,044,480 bytes per trade-print
                        // message.
                        const int maximumTradePrintMessageBytes =
                            1024 * 1024 - 4 * 1024;

                        // This is reset to 200 for each symbol. Because it is declared outside the
                        // inner loop, a size that was halved stays in effect for the rest of that
                        // symbol's trades.
                        int batchSize =
                            maximumTradePrintBatchSize;

                        for (int index = 0; index < trades.Count;)
                        {
                            // This clamps the batch to the trades that remain. For example, 450
                            // trades are sent as 200, 200 and then 50.
                            batchSize =
                                Math.Min(
                                    batchSize,
                                    trades.Count - index);

                            LiveBrokerTradePrintsEvent evt =
                                LiveBrokerTradePrintsEvent.From(
                                    symbolId,
                                    trades.GetRange(
                                        index,
                                        batchSize));

                            // An oversized batch is halved and rebuilt, for example 200, then 100,
                            // then 50, until it fits. The loop stops at a single trade, which is
                            // sent even if it still exceeds the cap.
                            while (
                                batchSize > 1 &&
                                GetWireSize(evt) >
                                    maximumTradePrintMessageBytes)
                            {
                                batchSize /= 2;

                                evt =
                                    LiveBrokerTradePrintsEvent.From(
                                        symbolId,
                                        trades.GetRange(
                                            index,
                                            batchSize));
                            }

                            if (!await BroadcastMonitorMessageAsync(
                                target,
                                streamKey,
                                LiveBrokerBridgeMessage.TradePrintsMessageType,
                                evt,
                                state).ConfigureAwait(false))
                                return;

                            // The index advances by the batch size actually sent, so halved
                            // batches leave no gaps and no repeats.
                            index += batchSize;
                        }
                    }
                }
                catch (Exception exception)
                {
                    _service._logger.LogDebug(
                        exception,
                        RelayLogMessages.LIVE_BROKER_FLUSH_FAILED,
                        streamKey);
                }
            }
            finally
            {
                // This runs after a normal finish, an early return or a logged exception, so
                // Sending is always reset once this method ends.
                lock (state)
                {
                    state.Sending = false;
                }
            }
        }
    }
}
