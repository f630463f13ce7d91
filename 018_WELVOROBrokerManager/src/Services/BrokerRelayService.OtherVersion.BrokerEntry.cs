/*
 * Stages incoming market-by-order snapshots and trade-print batches under the shared lock zq,
 * removes symbol state or single subscriptions, and starts or stops one background task. Update
 * calls write into dictionaries keyed by SymbolId and then call EnsureRunning, which starts the
 * worker A once with a fresh cancellation source. Dispose sets zx so later updates are ignored,
 * clears all staged data and symbol states, and cancels the worker's source. Wherever both locks
 * are taken, zq is acquired before the SymbolState's own monitor.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.MarketData;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private sealed partial class BrokerEntry
    {
        public void UpdateMarketByOrder(MarketByOrderSnapshot ba)
        {
            // Null snapshots, non-positive symbol ids, and any call after Dispose has set zx are
            // dropped silently, without starting the worker.
            if (ba is null || ba.SymbolId <= 0 || Volatile.Read(in zx) != 0)
            {
                return;
            }

            object bb = zq;
            bool bc = false;
            try
            {
                Monitor.Enter(bb, ref bc);
                // Only the newest snapshot per symbol is kept: a second snapshot for SymbolId 7
                // overwrites the first rather than queuing behind it.
                zt[ba.SymbolId] = ba;
            }
            finally
            {
                if (bc)
                {
                    Monitor.Exit(bb);
                }
            }

            EnsureRunning();
        }

        public void UpdateTradePrints(TradePrintBatch ba)
        {
            // Empty batches are also rejected, so a symbol's list is never created just to hold
            // nothing.
            if (ba is null || ba.SymbolId <= 0 || ba.Prints.Count == 0 || Volatile.Read(in zx) != 0)
            {
                return;
            }

            object bb = zq;
            bool bc = false;
            try
            {
                Monitor.Enter(bb, ref bc);
                // Unlike snapshots, prints accumulate: the list for a symbol is created on its
                // first batch and reused for later ones.
                if (!zu.TryGetValue(ba.SymbolId, out List<TradePrint>? bd))
                {
                    bd = new();
                    zu[ba.SymbolId] = bd;
                }

                A(bd, ba.Prints);
            }
            finally
            {
                if (bc)
                {
                    Monitor.Exit(bb);
                }
            }

            EnsureRunning();
        }

        public void RemoveSymbol(string ba)
        {
            object bb = zq;
            bool bc = false;
            try
            {
                Monitor.Enter(bb, ref bc);
                // Unknown names are a no-op. The symbol's own monitor is held while A runs on it,
                // and the entry leaves zr only after A returns.
                if (zr.TryGetValue(ba, out SymbolState? bd))
                {
                    SymbolState be = bd;
                    bool bf = false;
                    try
                    {
                        Monitor.Enter(be, ref bf);
                        bd.A();
                    }
                    finally
                    {
                        if (bf)
                        {
                            Monitor.Exit(be);
                        }
                    }

                    zr.Remove(ba);
                }
            }
            finally
            {
                if (bc)
                {
                    Monitor.Exit(bb);
                }
            }
        }

        public void RemoveSubscription(string ba, RelayMarketDataKind bb, long bc)
        {
            object bd = zq;
            bool be = false;
            try
            {
                Monitor.Enter(bd, ref be);
                if (!zr.TryGetValue(ba, out SymbolState? bf))
                {
                    return;
                }

                SymbolState le = bf;
                bool bh = false;
                try
                {
                    Monitor.Enter(le, ref bh);
                    // Depth and MarketByOrder each map to their own collection; any other kind
                    // falls through to TradePrints. Entries are removed by the long id bc.
                    if (bb == RelayMarketDataKind.Depth)
                    {
                        bf.Depth.Remove(bc);
                    }
                    else
                    {
                        if (bb == RelayMarketDataKind.MarketByOrder)
                        {
                            bf.MarketByOrder.Remove(bc);
                            // Returning here still runs both finally blocks, so both monitors are
                            // released.
                            return;
                        }

                        bf.TradePrints.Remove(bc);
                    }
                }
                finally
                {
                    if (bh)
                    {
                        Monitor.Exit(le);
                    }
                }
            }
            finally
            {
                if (be)
                {
                    Monitor.Exit(bd);
                }
            }
        }

        public void Dispose()
        {
            // Exchange lets the body run once; repeated or concurrent calls return at once.
            // Setting zx before taking zq is what EnsureRunning's later check depends on.
            if (Interlocked.Exchange(ref zx, 1) != 0)
            {
                return;
            }

            object bb = zq;
            CancellationTokenSource? ba = null;
            bool bc = false;
            try
            {
                Monitor.Enter(bb, ref bc);
                // The source is captured under the lock but cancelled only after zq is released,
                // so cancellation callbacks do not run while zq is held.
                ba = zv;
                zs.Clear();
                zt.Clear();
                zu.Clear();
                Dictionary<string, SymbolState>.ValueCollection.Enumerator bd = zr.Values.GetEnumerator();
                try
                {
                    while (bd.MoveNext())
                    {
                        SymbolState be = bd.Current;
                        SymbolState bf = be;
                        bool bg = false;
                        try
                        {
                            Monitor.Enter(bf, ref bg);
                            // Each SymbolState is locked on its own while A runs on it, as in
                            // RemoveSymbol, before zr is cleared.
                            be.A();
                        }
                        finally
                        {
                            if (bg)
                            {
                                Monitor.Exit(bf);
                            }
                        }
                    }
                }
                finally
                {
                    bd.Dispose();
                }

                zr.Clear();
            }
            finally
            {
                if (bc)
                {
                    Monitor.Exit(bb);
                }
            }

            // An ObjectDisposedException from Cancel is swallowed, so Dispose does not throw if
            // the source was already disposed.
            try
            {
                if (ba is not null)
                {
                    ba.Cancel();
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void EnsureRunning()
        {
            // The plain read skips the interlocked step once the worker has started; the
            // CompareExchange then lets exactly one caller move zw from 0 to 1.
            if (Volatile.Read(in zw) != 0)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref zw, 1, 0) != 0)
            {
                return;
            }

            CancellationTokenSource bb = new CancellationTokenSource();
            object bc = zq;
            bool bd = false;
            try
            {
                Monitor.Enter(bc, ref bd);
                zv = bb;
            }
            finally
            {
                if (bd)
                {
                    Monitor.Exit(bc);
                }
            }

            // This re-check closes the race with Dispose: if Dispose read zv before the store
            // above, it had already set zx, so this read sees 1 and the new source is cancelled
            // here; otherwise Dispose sees zv and cancels it.
            if (Volatile.Read(in zx) != 0)
            {
                bb.Cancel();
                return;
            }

            // Passing CancellationToken.None means the task is scheduled even if bb is cancelled
            // meanwhile, leaving A to observe the token.
            Task.Run(() => A(bb.Token), CancellationToken.None);
        }
    }
}
