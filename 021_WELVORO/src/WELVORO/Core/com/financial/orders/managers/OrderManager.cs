/*
 * Tracks one instrument's own orders both by client order id and by price level for each side, and
 * keeps each level's active and pending quantities in step with requests and execution reports.
 * AddOrder files an order at its level with its quantity pending, cancel and replace requests mark
 * the wrapper pending, and each Process method finds the wrapper by ClOrdID or OrigClOrdID and
 * hands the report to setERM, which moves quantity between pending and active and sets the state.
 * Ids of filled orders are purged only once no cancel or replace is pending anywhere. Mutating
 * methods hold omLocker, and an unknown id goes to HandleFatalError.
 */
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.financial.securities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace welvoro.core.com.financial.orders.managers
{
    [Serializable]
    public class OrderManager : IOrderManager
    {
        public string owner;

        /// <summary>
        /// Keyed by the order's current ClOrdID; ProcessReplace moves an entry to the new id, and
        /// market orders are registered here too.
        /// </summary>
        private Dictionary<string, IOrderWrapper> _idOrderMap;
        private IMarketOrderManager _marketOrderManager;
        private IOrdersAtLevelMap? _buyLevelOrdersMap;
        private IOrdersAtLevelMap? _sellLevelOrdersMap;
        /// <summary>
        /// Ids of FILLED orders whose map entries are kept so later reports still resolve; newest
        /// first, emptied by cleanIdOrderMap.
        /// </summary>
        private LinkedList<string> _unprocessedFills;
        public IInstrument Instrument { get; }

        /// <summary>
        /// These read the level maps through the lazy properties below, so a side with no orders
        /// yet reports no pending quantity.
        /// </summary>
        public bool HasPendingAsks => SellLevelOrdersMap.Map.Values.Any(b => b.PendingQty != 0);
        public bool HasPendingBids => BuyLevelOrdersMap.Map.Values.Any(b => b.PendingQty != 0);
        public bool HasPendingOrders => HasPendingAsks || HasPendingBids;
        /// <summary>
        /// Guards the id map, both level maps and the fill list across the mutating methods.
        /// </summary>
        private readonly object omLocker = new object();

        //a non-resource constructor - intended to be used only for child class creations when multiple
        // instances manage the same underlying instrument (useful for testing, etc.)
        public OrderManager(IInstrumentInfo owner) : this(owner.Instrument)
        {
        }

        public OrderManager(IInstrument instrument)
        {
            owner = instrument.UniqueId;

            _idOrderMap = new Dictionary<string, IOrderWrapper>();
            _unprocessedFills = new LinkedList<string>();
            _marketOrderManager = new MarketOrderManager(this);
            Instrument = instrument;
        }

        public IMarketOrderManager MarketOrderManager { get => _marketOrderManager; }
        public IOrdersAtLevelMap BuyLevelOrdersMap => _buyLevelOrdersMap ?? (_buyLevelOrdersMap = new OrdersAtLevelMap(this));

        public IOrdersAtLevelMap SellLevelOrdersMap => _sellLevelOrdersMap ?? (_sellLevelOrdersMap = new OrdersAtLevelMap(this));

        public IOrdersAtLevelMap GetLevelOrdersMap(SideEnum side)
            => side == SideEnum.BUY ? ((IOrderManager)this).BuyLevelOrdersMap : ((IOrderManager)this).SellLevelOrdersMap;


        /// <summary>
        /// The wrapper's constructor calls setPending, so a buy of 10 at 1005 ticks adds 10 to
        /// level 1005's pending quantity before the level links it at the tail. A repeated ClOrdID
        /// replaces the earlier map entry.
        /// </summary>
        public void AddOrder(INewOrderSingle nos)
        {
            lock (omLocker)
            {
                IOrdersAtLevelMap ordersMap;
                if (nos.Side == SideEnum.BUY)
                {
                    ordersMap = ((IOrderManager)this).BuyLevelOrdersMap;
                }
                else
                {
                    ordersMap = ((IOrderManager)this).SellLevelOrdersMap;
                }
                var price = nos.PriceTicks;
                var level = ordersMap.GetLevel(price);
                if (level == null)
                {
                    level = new OrdersAtLevel(price, ordersMap);
                    ordersMap.PutLevel(price, level);
                }
                OrderWrapper orderWrapper = new OrderWrapper(nos, level);
                level.AddOrder(orderWrapper);
                _idOrderMap[nos.ClOrdID] = orderWrapper;
            }
        }

        /// <summary>
        /// setPending books the negative of the order's remaining quantity as pending and, for an
        /// order in a level, adds one to that side's cancel/replace count; the id stays mapped
        /// until the ack.
        /// </summary>
        public void CancelOrder(IOrderWrapper ow, IOrderCancel oc)
        {

            lock (omLocker)
            {
                ow.setPending(oc);
                if (ow is IMarketOrderWrapper)
                {
                    _marketOrderManager.UpdatePendingCancels(1);
                }
            }
        }

        /// <summary>
        /// The pending change is the new OrderQty minus the last execution report's OrderQty, so
        /// the order must have been acknowledged: replacing an acked 100 with 60 books -40 pending.
        /// </summary>
        public void ReplaceOrder(IOrderWrapper ow, IOrderReplace or)
        {
            lock (omLocker)
            {
                ow.setPending(or);
            }
        }

        /// <summary>
        /// On the first ack setERM moves the wrapper's pending quantity to active at its level and
        /// sets the order ALIVE; 10 pending becomes 10 active.
        /// </summary>
        public void ProcessNew(IExecutionReport er)
        {
            lock (omLocker)
            {
                if (!_idOrderMap.TryGetValue(er.ClOrdID, out IOrderWrapper ow))
                {
                    // HandleFatalError does not throw, so the report is dropped and the method
                    // returns.
                    HandleFatalError("Order not found for new ack: \n" + er);
                }
                else
                {
                    ow.setERM(er, false);
                }
            }
        }

        /// <summary>
        /// OrigClOrdID is tried first and ClOrdID second; whichever matches is the entry removed.
        /// </summary>
        public void ProcessCancel(IExecutionReport er)
        {
            lock (omLocker)
            {
                if (!_idOrderMap.TryGetValue(er.OrigClOrdID, out IOrderWrapper ow))
                {
                    if (!_idOrderMap.TryGetValue(er.ClOrdID, out ow))
                    {
                        HandleFatalError("Order not found for cancel ack: \n" + er);
                        return;
                    }
                    else
                    {
                        _idOrderMap.Remove(er.ClOrdID);
                    }
                }
                else
                {
                    _idOrderMap.Remove(er.OrigClOrdID);
                }

                // With a cancel pending and no fill quantity, setERM moves the pending change into
                // active and lowers the side's cancel/replace count, then setDead unlinks the
                // order: 30 left with -30 pending ends at 0 and 0.
                ow.setERM(er, true);
                if (ow is IMarketOrderWrapper)
                {
                    _marketOrderManager.UpdatePendingCancels(-1);
                }
            }
        }

        public IExecutionReport? ProcessReplace(IExecutionReport er)
        {
            lock (omLocker)
            {
                if (!_idOrderMap.TryGetValue(er.OrigClOrdID, out IOrderWrapper ow))
                {
                    HandleFatalError("Order not found for replace ack: \n" + er);
                    return null;
                }

                // Remove and update idMap for new clordid
                _idOrderMap.Remove(er.OrigClOrdID);
                // Later lookups by the new ClOrdID then find the same wrapper.
                _idOrderMap[er.ClOrdID] = ow;
                // With the replace pending, setERM moves the pending change into active: the -40
                // from a 100-to-60 replace lowers active by 40 and pending returns to 0.
                return ow.setERM(er, false);
            }
        }

        public void ProcessFill(IExecutionReport er)
        {
            lock (omLocker)
            {
                // Find the original order - it's possible er.ClOrdID corresponds to an existing 
                // cancel/replace request - in that case, just use the OrigClOrdID to find the order being updated.

                string clOrdID = er.ClOrdID;
                if (!_idOrderMap.TryGetValue(clOrdID, out IOrderWrapper ow))
                {
                    clOrdID = er.OrigClOrdID;
                    _idOrderMap.TryGetValue(clOrdID, out ow);
                }
                if (ow == null)
                {
                    HandleFatalError("Order not found for fill: \n" + er);
                    return;
                }

                // Only remove the idMap entry after all pending requests for the order have cleared (see ProcessCancelRequestAccept()).
                // Once the pending requests are cleared (DEAD status) - we don't expect additional messages for the order other 
                // than late Fills that have yet to be received, so save it off in the unprocessed fill tracking list.
                bool isDead = (er.OrdStatus == OrdStatusEnum.FILLED);
                // A fill lowers active quantity by LastShares; with a cancel pending, its negative
                // change shrinks toward zero, so -30 with a fill of 10 becomes -20 and the order
                // stays PENDING unless this fill completes it.
                ow.setERM(er, isDead);      // do this regardless (order manager side status flag)
                if (isDead)
                {
                    // Stores the id that matched, which is OrigClOrdID when ClOrdID was unknown.
                    _unprocessedFills.AddFirst(clOrdID);
                    // Purging waits until both sides and the market order manager show no pending
                    // cancel or replace; ids from earlier fills then go out with this one.
                    if (!BuyLevelOrdersMap.HasPendingCxlOrReplaceOrders() && !SellLevelOrdersMap.HasPendingCxlOrReplaceOrders() && !MarketOrderManager.HasPendingCancels)
                    {
                        cleanIdOrderMap();
                    }
                }
            }
        }
        // Returns the order if it's dead as a result (and we need to remove from the storage
        // book)... or null if not/keep
        public IOrderWrapper? ProcessCancelReject(ICancelReject cr)
        {
            // Returns the wrapper whenever it is found, and null only when neither id matches.
            lock (omLocker)
            {
                if (!_idOrderMap.TryGetValue(cr.OrigClOrdID, out IOrderWrapper ow))
                {
                    _idOrderMap.TryGetValue(cr.ClOrdID, out ow);
                }
                if (ow == null)
                {
                    HandleFatalError("Order not found for cancel reject: \n" + cr);
                    return null;
                }
                if (ow.isPending())
                {
                    // setAlive clears the pending change without reversing it at the level, so the
                    // level's counts are rebuilt from its linked orders below.
                    ow.setAlive();
                }
                IOrdersAtLevel? oa = ow.OrdersAtLevel;
                if (oa != null)
                {
                    oa.RebuildLevelCnts();
                    oa.Map.UpdatePendingCxlOrReplace(-1);
                }
                else if (ow is IMarketOrderWrapper)
                {
                    _marketOrderManager.UpdatePendingCancels(-1);
                }
                return ow;
            }
        }

        /// <summary>
        /// Looks the order up by the ids on its own latest execution report, OrigClOrdID first, so
        /// the order must already have one.
        /// </summary>
        public void ForceRemove(IOrderWrapper order)
        {
            lock (omLocker)
            {
                if (!_idOrderMap.TryGetValue(order.ExecutionReport.OrigClOrdID, out IOrderWrapper ow))
                {
                    if (!_idOrderMap.TryGetValue(order.ExecutionReport.ClOrdID, out ow))
                    {
                        HandleFatalError("Order not found for forced removal: \n" + order);
                        return;
                    }
                    _idOrderMap.Remove(order.ExecutionReport.ClOrdID);
                }
                else
                {
                    _idOrderMap.Remove(order.ExecutionReport.OrigClOrdID);
                }
                // setDead unlinks the wrapper and clears its pending change but adjusts no level
                // totals or cancel/replace count; the level's totals are rebuilt below.
                ow.setDead();
                IOrdersAtLevel? oa = order.OrdersAtLevel;
                if (oa == null)
                {
                    // no active qty to update
                    return;
                }
                oa.RebuildLevelCnts();
            }
        }

        public Dictionary<string, IOrderWrapper>.ValueCollection GetOrders()
        {
            return _idOrderMap.Values;
        }

        public IOrderWrapper? GetOrder(string orderId)
        {
            return _idOrderMap.TryGetValue(orderId, out IOrderWrapper order) ? order : null;
        }

        /// <summary>
        /// Market orders are registered by id only. They join no price level.
        /// </summary>
        public void MarketOrderAdd(string clOrdId, IMarketOrderWrapper aow)
        {
            lock (omLocker)
            {
                _idOrderMap[clOrdId] = aow;
            }
        }

        /// <summary>
        /// Returns null rather than an empty list when nothing is stale. Each returned action gets
        /// TransactTime long.MaxValue, so with cutoff 1000 an action at 900 is returned only once.
        /// </summary>
        public List<IOrderWrapper> GetStalePendingOrders(long stalenessCutoffTimestampMs)
        {
            List<IOrderWrapper> stalePendingOrders = null;
            lock (omLocker)
            {
                foreach (OrderWrapper order in GetOrders())
                {
                    if (order.isPending() && order.PendingOrderAction is IOrderAction)
                    {
                        IOrderAction pendingOrderAction = order.PendingOrderAction;
                        if (pendingOrderAction != null && pendingOrderAction.TransactTime < stalenessCutoffTimestampMs)
                        {
                            if (stalePendingOrders == null)
                            {
                                stalePendingOrders = new List<IOrderWrapper>();
                            }
                            pendingOrderAction.TransactTime = long.MaxValue;
                            stalePendingOrders.Add(order);
                        }
                    }
                }
            }
            return stalePendingOrders;
        }

        /// <summary>
        /// Rebuilds both sides' level and cancel/replace counts, then throws and catches its own
        /// exception only to print the message with a stack trace; callers carry on.
        /// </summary>
        public void HandleFatalError(string msg)
        {
            try
            {
                BuyLevelOrdersMap.RebuildLevelCnts();
                SellLevelOrdersMap.RebuildLevelCnts();
                throw new Exception(msg);
            }
            catch (Exception e)
            {
                Console.WriteLine("Fatal error in OrderManager " + e.Message + "\n" + e.StackTrace);
            }
        }

        public void ProcessNewOrderReject(IExecutionReport er)
        {
            // Rejects whose ExecID equals "WELVORO" are dropped before the lock is taken, and the
            // order stays in the map.
            if (er.ExecID != null && er.ExecID.CompareTo("WELVORO") == 0)
            {
                // whatever - it comes before the IDR (really slows the system down)
                return;
            }

            // A new-order reject finds no earlier report, so setERM takes the wrapper's pending
            // quantity back from the level and setDead unlinks it.
            lock (omLocker)
            {
                if (!_idOrderMap.TryGetValue(er.ClOrdID, out IOrderWrapper ow))
                {
                    HandleFatalError("Order not found for new reject: \n" + er);
                }
                else
                {
                    _idOrderMap.Remove(er.ClOrdID);
                    ow.setERM(er, true);
                }
            }
        }


        #region NOT USED
        public void InjectInstrumentInstance(IInstrument instrument)
        {
        }

        public void ResetPendingStates()
        {
            // not used - should make this a virtual method that's only defined by Rm
        }
        #endregion

        /// <summary>
        /// Adds each level's active quantity and only positive pending quantity: active 50 with -20
        /// pending counts 50, and 0 active with 10 pending counts 10.
        /// </summary>
        public long GetOutstandingSidedTotalOrderQty(SideEnum side)
        {
            var ordersMap = side == SideEnum.BUY ? BuyLevelOrdersMap : SellLevelOrdersMap;
            long totalOrderQty = 0;
            lock (omLocker)
            {
                foreach (var levelData in ordersMap.Map.Values)
                {
                    totalOrderQty += levelData.ActiveQty + (levelData.PendingQty > 0 ? levelData.PendingQty : 0);
                }
            }
            return totalOrderQty;
        }

        private void cleanIdOrderMap()
        {
            foreach (var clOrdID in _unprocessedFills)
            {
                _idOrderMap.Remove(clOrdID);
            }
            _unprocessedFills.Clear();
        }
    }
}
