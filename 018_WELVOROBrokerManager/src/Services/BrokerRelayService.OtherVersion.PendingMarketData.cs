/*
 * Moves buffered market data from three shared pending dictionaries into per-key ic states, then
 * starts a background send for each key that has data. Under the zq lock, each non-empty pending
 * map is swapped for a fresh one, so producers keep filling new maps while the taken batch is
 * fanned out without that lock. BrokerRelayService.A picks the key and options pairs that get each
 * instrument. Depth and market-by-order keep only the newest snapshot per instrument and key.
 * Trade prints accumulate, capped at the newest 20000. A key's Sending flag is set under that
 * state's own lock, so a flush never starts a second send for a state still marked Sending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private sealed partial class ib
    {
        private void FlushPendingMarketData()
        {
            // This check runs before the swap, so when zx is non-zero the pending data stays
            // buffered for a later flush.
            if (Volatile.Read(in zx) != 0)
            {
                return;
            }

            Dictionary<long, DepthSnapshot> depth;
            Dictionary<long, MarketByOrderSnapshot> marketByOrder;
            Dictionary<long, List<TradePrint>> tradePrints;
            // An empty map is not replaced, so the same instance stays shared and no allocation
            // happens when nothing arrived.
            lock (zq)
            {
                depth = zs;
                marketByOrder = zt;
                tradePrints = zu;
                if (depth.Count > 0)
                {
                    zs = new Dictionary<long, DepthSnapshot>();
                }
                if (marketByOrder.Count > 0)
                {
                    zt = new Dictionary<long, MarketByOrderSnapshot>();
                }
                if (tradePrints.Count > 0)
                {
                    zu = new Dictionary<long, List<TradePrint>>();
                }
            }

            // This check runs after the swap, so the batch just taken out is dropped rather than
            // put back.
            if (Volatile.Read(in zp.c) != 0 || Volatile.Read(in zp.C) != 0 || Volatile.Read(in zp.yk) != 0)
            {
                return;
            }

            foreach (var (instrumentId, snapshot) in depth)
            {
                // A later flush writes over the entry for the same instrument, so only the newest
                // snapshot and its options wait per key.
                foreach (var (key, options) in BrokerRelayService.A(zp, BrokerRelayService.RelayMarketDataKind.Depth, instrumentId))
                {
                    ic state = GetOrCreateConnectionState(key);
                    lock (state)
                    {
                        state.Depth[instrumentId] = (snapshot, options);
                    }
                }
            }

            foreach (var (instrumentId, snapshot) in marketByOrder)
            {
                foreach (var (key, options) in BrokerRelayService.A(zp, BrokerRelayService.RelayMarketDataKind.MarketByOrder, instrumentId))
                {
                    ic state = GetOrCreateConnectionState(key);
                    lock (state)
                    {
                        state.MarketByOrder[instrumentId] = (snapshot, options);
                    }
                }
            }

            foreach (var (instrumentId, prints) in tradePrints)
            {
                // The options are ignored here because prints are appended whole, not trimmed per
                // request.
                foreach (var (key, _) in BrokerRelayService.A(zp, BrokerRelayService.RelayMarketDataKind.TradePrints, instrumentId))
                {
                    ic state = GetOrCreateConnectionState(key);
                    lock (state)
                    {
                        if (!state.TradePrints.TryGetValue(instrumentId, out List<TradePrint> stored))
                        {
                            stored = new List<TradePrint>();
                            state.TradePrints[instrumentId] = stored;
                        }
                        AppendTradePrints(stored, prints);
                    }
                }
            }

            // Ready states are gathered under the lock, and their tasks are started only after it
            // is released.
            var ready = new List<(string Key, ic State)>();
            lock (zq)
            {
                // ToList takes a copy because entries may be removed from zr inside this loop.
                foreach (var (key, state) in zr.ToList())
                {
                    lock (state)
                    {
                        if (state.Sending)
                        {
                            continue;
                        }
                        // A key missing from zo.vb is dropped only once it holds no data;
                        // otherwise its data stays and it is skipped.
                        if (!zo.vb.ContainsKey(key))
                        {
                            if (!state.HasData)
                            {
                                zr.Remove(key);
                            }
                            continue;
                        }
                        if (!state.HasData)
                        {
                            continue;
                        }
                        // Because Sending is set here, later flushes skip this state while it
                        // stays true.
                        state.Sending = true;
                    }
                    ready.Add((key, state));
                }
            }

            foreach (var (key, state) in ready)
            {
                // The returned task is not awaited, so this flush does not wait for any send.
                Task.Run(() => A(key, state), CancellationToken.None);
            }
        }

        /// <summary>
        /// Only zq is held here, so callers lock the returned state separately after this returns.
        /// </summary>
        private ic GetOrCreateConnectionState(string key)
        {
            lock (zq)
            {
                if (!zr.TryGetValue(key, out ic state))
                {
                    state = new ic();
                    zr[key] = state;
                }
                return state;
            }
        }

        /// <summary>
        /// Options.Levels and options.OrdersPerLevel are only the starting sizes. Orders per level
        /// are halved down to zero first, then levels. For example, 10 levels with 8 orders go 8,
        /// 4, 2, 1, 0, then 10, 5, 2, 1, and the result is null if even one level is over 1044480
        /// bytes.
        /// </summary>
        private static LiveBrokerMarketByOrderEvent BuildMarketByOrderEvent(MarketByOrderSnapshot snapshot, hy options)
        {
            int levels = options.Levels;
            int ordersPerLevel = options.OrdersPerLevel;
            while (true)
            {
                LiveBrokerMarketByOrderEvent payload = LiveBrokerMarketByOrderEvent.From(snapshot, levels, ordersPerLevel);
                if (GetSerializedByteCount(payload) <= 1044480)
                {
                    return payload;
                }
                if (ordersPerLevel > 0)
                {
                    ordersPerLevel /= 2;
                }
                else if (levels <= 1)
                {
                    return null;
                }
                else
                {
                    levels /= 2;
                }
            }
        }

        /// <summary>
        /// The payload is serialized in full just to count its UTF-8 bytes, so each retry in
        /// BuildMarketByOrderEvent pays a full serialization.
        /// </summary>
        private static int GetSerializedByteCount<TPayload>(TPayload payload)
        {
            return Encoding.UTF8.GetByteCount(LiveBrokerJson.Serialize<TPayload>(payload));
        }

        /// <summary>
        /// The oldest entries are dropped first. For example, 19990 stored plus 25 new gives 20015,
        /// so the first 15 are removed.
        /// </summary>
        private static void AppendTradePrints(List<TradePrint> target, IEnumerable<TradePrint> prints)
        {
            target.AddRange(prints);
            int excess = target.Count - 20000;
            if (excess > 0)
            {
                target.RemoveRange(0, excess);
            }
        }

        private sealed partial class ic
        {
            /// <summary>
            /// Each instrument keeps the snapshot together with the options it was routed with.
            /// </summary>
            public Dictionary<long, (DepthSnapshot, hy)> Depth
            {
                get => zy;
                set => zy = value;
            }

            public Dictionary<long, (MarketByOrderSnapshot, hy)> MarketByOrder
            {
                get => zz;
                set => zz = value;
            }

            public Dictionary<long, List<TradePrint>> TradePrints
            {
                get => aaa;
                set => aaa = value;
            }

            public bool Sending { get; set; }

            /// <summary>
            /// FlushPendingMarketData uses this to decide whether to send a state or remove an idle
            /// one.
            /// </summary>
            public bool HasData => Depth.Count > 0 || MarketByOrder.Count > 0 || TradePrints.Count > 0;

            /// <summary>
            /// Sending is not reset here.
            /// </summary>
            public void Clear()
            {
                Depth.Clear();
                MarketByOrder.Clear();
                TradePrints.Clear();
            }
        }
    }
}
