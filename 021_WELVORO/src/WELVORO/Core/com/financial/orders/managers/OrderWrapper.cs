using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.com.financial.orders.managers;
using System;

namespace welvoro.core.com.financial.orders.managers
{
    [Serializable]
    public class OrderWrapper : IOrderWrapper
    {
        // state management
        private INewOrderSingle _nos;
        private IExecutionReport? _erm;     // latest data for order
        private IOrdersAtLevel? _levelInBook;

        // states
        private IOrderAction? _pendingAction;
        /// <summary>
        /// The quantity this order will add to the level once its pending request is accepted. It
        /// is positive for a new order, minus the remaining quantity for a cancel, and the size
        /// difference for a replace.
        /// </summary>
        private long _pendingQtyChg;
        private OrderStateEnum _currentState;

        IOrderWrapper? _dllPrev;
        IOrderWrapper? _dllNext;

        public OrderWrapper(INewOrderSingle initialState, IOrdersAtLevel? level)
        {
            _nos = initialState;
            _levelInBook = level;
            setPending(initialState);
        }

        public INewOrderSingle NewOrderSingle { get => _nos; }
        public IExecutionReport? ExecutionReport { get => _erm; }
        public IOrdersAtLevel? OrdersAtLevel { get => _levelInBook; }
        public IOrderAction PendingOrderAction { get => _pendingAction; }
        public long PendingQtyChg { get => _pendingQtyChg; }
        /// <summary>
        /// Before the first execution report this is the requested quantity, and afterwards it is
        /// LeavesQty.
        /// </summary>
        public long Quantity
        {
            get
            {
                if (_erm == null)
                {
                    return _nos.OrderQty;
                }
                return _erm.LeavesQty;
            }
        }
        public OrderStateEnum OrderState { get => _currentState; }
        public IOrderWrapper DLL_prev { get => _dllPrev; set => _dllPrev = value; }
        public IOrderWrapper DLL_next { get => _dllNext; set => _dllNext = value; }

        public bool isPending()
        {
            return _currentState == OrderStateEnum.PENDING;
        }

        public void setAlive()
        {
            _currentState = OrderStateEnum.ALIVE;
            _pendingQtyChg = 0;
            _pendingAction = null;
        }

        public void setDead()
        {
            _currentState = OrderStateEnum.DEAD;
            _pendingQtyChg = 0;
            _pendingAction = null;
            if (_levelInBook != null)
            {
                // removes order from the linked list if its there
                _levelInBook.RemoveOrder(this);
            }
        }

        public void setPending(INewOrderSingle nos)
        {
            _currentState = OrderStateEnum.PENDING;
            _pendingQtyChg = nos.OrderQty;
            _pendingAction = nos;
            if (_levelInBook != null)
            {
                _levelInBook.AddPendingQty(_pendingQtyChg);
                _levelInBook.Map.UpdatePendingNewOrders(1);
            }
        }

        public void setPending(IOrderCancel oc)
        {
            _currentState = OrderStateEnum.PENDING;
            // Cancel makes the full leaves quantity pending negative. For example, with 7 left the
            // level's pending quantity changes by -7.
            _pendingQtyChg = -Quantity;
            _pendingAction = oc;
            if (_levelInBook != null)
            {
                _levelInBook.AddPendingQty(_pendingQtyChg);
                _levelInBook.Map.UpdatePendingCxlOrReplace(1);
            }
            validateLevel();
        }

        public void setPending(IOrderReplace or)
        {
            _currentState = OrderStateEnum.PENDING;
            // NOTE: quantity will be set as if partially filled (as opposed to original Qty) - trust me, I checked.
            _pendingQtyChg = or.OrderQty - ExecutionReport.OrderQty;
            _pendingAction = or;
            if (_levelInBook != null)
            {
                _levelInBook.AddPendingQty(_pendingQtyChg);
                _levelInBook.Map.UpdatePendingCxlOrReplace(1);
            }
            validateLevel();
        }

        // Updates the state of the Order with an executionReport
        // Accompayed by a status update
        public IExecutionReport? setERM(IExecutionReport er, bool isDead)
        {
            IExecutionReport? lastERM = ExecutionReport;
            bool isBotchedUpdate = false;
            if (_levelInBook != null)
            {
                // New order
                if (lastERM == null)
                {
                    if (!isDead)
                    {
                        // The first ack turns the pending new quantity into active. A dead first
                        // report instead discards the pending quantity without it ever becoming
                        // active.
                        _levelInBook.PendingToActive(_pendingQtyChg);
                        _levelInBook.Map.UpdatePendingNewOrders(-1);
                    }
                    else
                    {
                        // only case (for new order) where no fill has occurred yet (if there are multiple fills, we would call processFillMessage).
                        _levelInBook.AddPendingQty(-_pendingQtyChg);
                        _levelInBook.Map.UpdatePendingNewOrders(-1);
                    }
                }
                else
                {
                    // Need to update the quantities at the level
                    long lastShares = er.LastShares;
                    if (lastShares > 0)
                    {
                        // Fill
                        _levelInBook.AddActiveQty(-lastShares);
                        if (isPending())
                        {
                            // partial fills come in afterward - adjust the orderQtyChg accordingly
                            long newPendingQty = _pendingQtyChg < 0 ? Math.Min(0, _pendingQtyChg + lastShares) : _pendingQtyChg;
                            _levelInBook.AddPendingQty(newPendingQty - _pendingQtyChg);
                            _pendingQtyChg = newPendingQty;

                            // The order stays PENDING after a fill that arrives during a request,
                            // so the later cancel/replace ack can still apply.
                            isBotchedUpdate = true;
                        }
                    }
                    else if (isPending())
                    {
                        // Pending replace/cancel prevents fills from being rejected
                        _levelInBook.PendingToActive(_pendingQtyChg);
                        _levelInBook.Map.UpdatePendingCxlOrReplace(-1);
                    }
                    else
                    {
                        // Asynch request
                        long activeQtyChg;
                        if (isDead)
                        {
                            // Assumption -- the order (almost?) never moves to dead without LeavesQty = 0.... so just assume dead unwinds the whole remaining qty.
                            activeQtyChg = -Quantity;
                        }
                        else
                        {
                            // An unsolicited report brings the active quantity in line with the
                            // new LeavesQty. For example, LeavesQty 5 over an earlier 8 gives -3.
                            activeQtyChg = er.LeavesQty - Quantity;
                        }
                        _levelInBook.AddActiveQty(activeQtyChg);
                    }
                }
            }
            // _erm must be replaced before setDead or setAlive, because Quantity reads it.
            _erm = er;

            // Cancel reject is handled elsewhere - currently applies the "set Alive" to the order in question
            if (isDead)
            {
                setDead();
            }
            else if (!isBotchedUpdate)
            {
                // catches the (i.e. buggy) case where we have an active qty update for a fill (without cancel reject after), but without
                // an overall pending request - this indicates we are in a state where we shouldn't be unwinding the cancel req (even if they are being updated)
                setAlive();
            }

            validateLevel();

            return lastERM;
        }

        private void validateLevel()
        {

        }
    }
}
