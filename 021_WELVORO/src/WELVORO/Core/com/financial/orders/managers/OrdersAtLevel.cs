using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.managers;
using System;
using System.Collections;
using System.Collections.Generic;

namespace welvoro.core.com.financial.orders.managers
{
    [Serializable]
    public class OrdersAtLevel : IOrdersAtLevel
    {
        /// <summary>
        /// Running totals that must always equal RebuildLevelCnts' result. ActiveQty is the sum of
        /// LeavesQty, and PendingQty is the sum of the pending changes of orders that are not dead.
        /// </summary>
        private long _activeQty;
        private long _pendingQty;
        private IOrdersAtLevelMap _map;
        private long _levelNum;
        private IOrderWrapper _lastOrder;

        public OrdersAtLevel(long levelNum, IOrdersAtLevelMap map)
        {
            _levelNum = levelNum;
            _map = map;
        }
        public void AddPendingQty(long qty)
        {
            _pendingQty += qty;
        }

        public void AddActiveQty(long qty)
        {
            _activeQty += qty;
        }

        // adds to the front of the linked list
        public void AddOrder(IOrderWrapper order)
        {
            // Appends the order at the tail (_lastOrder). Iteration walks backward from the tail,
            // so the newest order is seen first.
            if (_lastOrder != null)
            {
                _lastOrder.DLL_next = order;
            }
            order.DLL_prev = _lastOrder;
            _lastOrder = order;
        }

        public void RemoveOrder(IOrderWrapper order)
        {
            // Removing the tail moves it back to the previous order; an order that is not linked
            // here changes nothing.
            if (order == _lastOrder)
            {
                // this is the / a last order (indicated by price/level 0)
                _lastOrder = order.DLL_prev;
            }
            else if (order.DLL_next != null)
            {
                order.DLL_next.DLL_prev = order.DLL_prev;
            }
            if (order.DLL_prev != null)
            {
                order.DLL_prev.DLL_next = order.DLL_next;
            }
            // remove from situ
            order.DLL_next = null;
            order.DLL_prev = null;

            // When the last order goes, the level removes itself from its map if it is still the
            // map's level there, and a later add creates a new level object.
            if (_lastOrder == null && Map.GetLevel(LevelNum) == this)
            {
                // NULLIFY LEVEL - no more orders at current level
                Map.Remove(LevelNum);
            }
        }

        public IEnumerator<IOrderWrapper> GetEnumerator()
        {
            return new Itr(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // moveNextPendingNewToActiveQty and UpdatePendingNewFilledOrCancelledOrReplaced - the two most important functions!!!!!!
        public void PendingToActive(long qty)
        {
            // Moving qty from pending to active keeps their sum unchanged. For example, Pending 10
            // and Active 0 with qty 10 gives Pending 0 and Active 10.
            AddActiveQty(qty);
            AddPendingQty(-qty);
        }

        // our source of truth....
        public void RebuildLevelCnts()
        {
            // Counts are recomputed from the linked orders. DEAD orders contribute nothing, and a
            // new order awaiting its first ack counts only as pending, as AddOrder left it.
            _pendingQty = 0;
            _activeQty = 0;
            // This casts each order to OrderWrapper, so any other IOrderWrapper in the list makes
            // the cast throw.
            foreach (OrderWrapper ow in this)
            {
                if (ow.OrderState != OrderStateEnum.DEAD)
                {
                    _activeQty += ow.ExecutionReport?.LeavesQty ?? 0;

                    // whatever the pendingQtyChg here - it's a replace or (new with no active qty)
                    _pendingQty += ow.PendingQtyChg;
                }
            }
        }

        private class Itr : IEnumerator<IOrderWrapper>
        {
            private IOrderWrapper cursor;
            private IOrdersAtLevel oal;
            public IOrderWrapper Current { get; private set; }

            public Itr(OrdersAtLevel oal)
            {
                this.oal = oal;
                cursor = oal._lastOrder;
            }

            public void Dispose()
            {
            }

            // Returning false indicates we are the "end" when iterating....
            public bool MoveNext()
            {
                if (cursor == null)
                {
                    return false;
                }
                Current = cursor;
                cursor = cursor.DLL_prev;
                return true;
            }

            public void Reset()
            {
                Current = null;
                cursor = oal.LastOrder;
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }
        }

        public long ActiveQty { get => _activeQty; }
        public long PendingQty { get => _pendingQty; }
        public IOrdersAtLevelMap Map { get => _map; }
        public long LevelNum { get => _levelNum; }
        public IOrderWrapper LastOrder { get => _lastOrder; }
    }
}
