/*
 * Holds one side's order levels keyed by level number, which OrderManager fills with PriceTicks,
 * plus a count of pending cancel and replace requests. Wrappers raise and lower the count through
 * UpdatePendingCxlOrReplace, OrderManager reads HasPendingCxlOrReplaceOrders before purging filled
 * ids, and RebuildLevelCnts recomputes every level and the count from the linked orders.
 */
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.managers;
using System;
using System.Collections.Generic;

namespace welvoro.core.com.financial.orders.managers
{
    [Serializable]
    public class OrdersAtLevelMap : IOrdersAtLevelMap
    {
        private IOrderManager _owner;
        private long _pendingCxlOrReplace; 
        private IDictionary<long, IOrdersAtLevel> _map = new Dictionary<long, IOrdersAtLevel>();

        public OrdersAtLevelMap(IOrderManager owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Null when no level exists for that number.
        /// </summary>
        public IOrdersAtLevel GetLevel(long level)
        {
            _map.TryGetValue(level, out IOrdersAtLevel oal);
            return oal;
        }

        public IOrdersAtLevel PutLevel(long level, IOrdersAtLevel oal)
        {
            return _map[level] = oal;
        }

        public IOrdersAtLevel Remove(long level)
        {
            if (_map.TryGetValue(level, out IOrdersAtLevel oal))
            {
                _map.Remove(level);
            }
            return oal;
        }

        public void UpdatePendingNewOrders(long chg)
        {
            // default implementation does nothing
        }
        /// <summary>
        /// Not clamped; a count below zero reads as no pending requests.
        /// </summary>
        public void UpdatePendingCxlOrReplace(long chg)
        {
            _pendingCxlOrReplace += chg;
        }

        // this resulting function is intended ONLY for purging the order data structures (idOrder and purgable pendingQtyChgs)... and doesn't account
        // for leaves qty data [it's up to the client here to update the data structures with this regard]
        public bool HasPendingCxlOrReplaceOrders()
        {
            return _pendingCxlOrReplace > 0;
        }

        // our source of truth....
        public void RebuildLevelCnts()
        {
            // The rebuild counts only orders with a negative pending change, so a cancel or a
            // downsizing replace counts but a replace to a larger quantity does not.
            _pendingCxlOrReplace = 0;
            foreach( OrdersAtLevel oal in _map.Values)
            {
                oal.RebuildLevelCnts();
                foreach( IOrderWrapper ow in oal)
                {
                    if (((OrderWrapper)ow).PendingQtyChg < 0)
                    {
                        UpdatePendingCxlOrReplace(1);
                    }
                }
            }
        }

        public IDictionary<long, IOrdersAtLevel> Map { get => _map; }

        /// <summary>
        /// A new dictionary that shares the same level objects.
        /// </summary>
        public IDictionary<long, IOrdersAtLevel> Clone()
        {
            return new Dictionary<long, IOrdersAtLevel>(_map);
        }

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        public bool IsAddOrdersFrozenAtLevel(long level, long timestampNowMs)
        {
            throw new NotSupportedException();
        }
    }
}
