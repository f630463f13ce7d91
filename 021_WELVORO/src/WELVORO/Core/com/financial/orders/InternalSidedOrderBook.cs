/*
 * Keeps one side (bids or asks) of a simulated market's order book. Resting orders are grouped
 * into price levels in a sorted tree, and each level is a FIFO queue of orders plus an aggregate
 * entry holding total size and order count. AddOrder, ReplaceOrder, CancelOrder and MatchOrders
 * change both the shared active and delayed order maps and the levels, and each path that creates
 * or drops a level refreshes BestPrice through UpdateBestPrice. Orders with a delayed time in
 * force wait only in the delayed map until AddOrder is called again with forceProcess.
 * GetOrderBook and getQuantityTo walk the levels outward from the best price to build depth
 * snapshots and cumulative sizes.
 */
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.market.matching;
using welvoro.model.api.com.financial.marketdata;
using welvoro.core.com.financial.marketdata;
using C5;
using SystemMath = System.Math;

namespace welvoro.core.com.financial.orders
{
    public class InternalSidedOrderBook : IInternalOrderBook
    {
        /// <summary>
        /// Tolerance of 1e-10 used when comparing prices against the initialization bounds and
        /// against the limit in getQuantityTo, so values that differ only by floating-point
        /// rounding count as equal.
        /// </summary>
        private static double EPSILON = System.Math.Pow(10, -10);
        private double _bestPrice;
        /// <summary>
        /// Price levels keyed by price in ascending order; bids are read from the maximum downward
        /// and asks from the minimum upward.
        /// </summary>
        private TreeDictionary<double,BookLevel> _book;
        /// <summary>
        /// Both maps come in through the constructor and are held by reference, so additions and
        /// removals made here are seen by whoever passed them in; active orders are keyed by
        /// ClOrdID when added.
        /// </summary>
        private Dictionary<string,IVirtualOrderSingle> _activeOrdersMap;
        private Dictionary<string, IVirtualOrderSingle> _delayedOrdersMap;
        private SideEnum _side;
        private InternalOrderBook.PriceInitializationBounds _initBounds;
        private bool _debugMode = false;

        /// <summary>
        /// A price level: the linked list holds the resting orders in queue order, and
        /// LevelBookEntry carries the level's aggregate size and order count. Callers must update
        /// those through AddOrder, RemoveOrder and ChangeQty alongside every list change, because
        /// adding to or removing from the list does not touch them.
        /// </summary>
        public class BookLevel : System.Collections.Generic.LinkedList<IVirtualOrderSingle>
        {
            private static long serialVersionUID = 1L;
            public BookEntry LevelBookEntry;

            public BookLevel(double price)
            {
                LevelBookEntry = new BookEntry(price, 0, 0, 0, "");
            }
            public void AddOrder(long size)
            {

                LevelBookEntry.Size = size + LevelBookEntry.Size;
                LevelBookEntry.NumOrders = LevelBookEntry.NumOrders + 1;
            }
            /// <summary>
            /// Only the order count is decremented; the caller removes the order's remaining size
            /// separately through ChangeQty.
            /// </summary>
            public void RemoveOrder()
            {

                LevelBookEntry.NumOrders = LevelBookEntry.NumOrders - 1;
            }
            /// <summary>
            /// qtyChg is signed: negative values shrink the level after fills, cancels or
            /// size-reducing replaces.
            /// </summary>
            public void ChangeQty(long qtyChg)
            {

                LevelBookEntry.Size = (LevelBookEntry.Size + qtyChg);
            }
        }
        public InternalSidedOrderBook(SideEnum side, Dictionary<string,IVirtualOrderSingle> activeOrdersMap,
                    Dictionary<string,IVirtualOrderSingle> delayedOrdersMap, InternalOrderBook.PriceInitializationBounds initializationBounds)
        {
            _book = new TreeDictionary<double,BookLevel>();
            _activeOrdersMap = activeOrdersMap;
            _delayedOrdersMap = delayedOrdersMap;
            _side = side;
            _initBounds = initializationBounds;
        }
        /// <summary>
        /// Refreshed by UpdateBestPrice. It holds the default 0 until the first level is created,
        /// and double.MinValue (bids) or double.MaxValue (asks) once the side empties.
        /// </summary>
        public double BestPrice
        {
            get
            {
                return _bestPrice;
            }

            set
            {
                _bestPrice = value;
            }
        }

        public TreeDictionary<double, BookLevel> Book
        {
            get
            {
                return _book;
            }
        }



        /// <summary>
        /// Either parks a delayed order or rests the order in its price level, and returns the same
        /// order in every case. Calling it with forceProcess true releases a previously parked
        /// delayed order into the book.
        /// </summary>
        public IVirtualOrderSingle AddOrder(IVirtualOrderSingle vos, bool forceProcess)
        {

            // add new order to the active orders
            if (TimeInForceEnum.IsDelayed(vos.TimeInForce))
            {
                if (forceProcess==false)
                {

                    // Dictionary.Add throws if this ClOrdID is already parked; a parked order is
                    // not placed in any level.
                    _delayedOrdersMap.Add(vos.ClOrdID,vos);

                    return vos;
                }
                // Releasing clears the parked entry under either ID, since a replace may have
                // re-keyed it by the new ClOrdID.
                _delayedOrdersMap.Remove(vos.OrigClOrdID);
                _delayedOrdersMap.Remove(vos.ClOrdID);
            }

            BookLevel oList;
            double orderPrice = vos.Price;
            if (!_book.Find(orderPrice, out oList))
            {

                // A new level can change the best price, so the best price is recomputed right
                // after insertion.
                oList = new BookLevel(orderPrice);
                _book.Add(orderPrice,oList);
                UpdateBestPrice();
            }

            /////////////Start Book Initialization Logic///////////////
            double maxPriceInitialized = _initBounds.MaxPriceInitialized;
            double minPriceInitialized = _initBounds.MinPriceInitialized;


            // Orders from a tick-replay market that extend beyond the recorded bounds jump to the
            // head of an existing level. For example, with MaxPriceInitialized 100.0, a replay
            // order at 100.5 joining a level whose head is not delayed raises the bound to 100.5
            // and goes first. A level created just above is empty, so its first order falls
            // through to AddLast.
            if (orderPrice > (maxPriceInitialized+ EPSILON)&& vos.Sender is ITickReplayMarket && oList.Count > 0 && !TimeInForceEnum.IsDelayed(oList.First.Value.TimeInForce))  //  order price above the previous max and the level already holds a non-delayed order at its head
            {

                _initBounds.MaxPriceInitialized = orderPrice;  // set current order price to be the new max
                oList.AddFirst(vos);
            }
            else if (orderPrice < (minPriceInitialized -EPSILON) && vos.Sender is ITickReplayMarket && oList.Count>0 && !TimeInForceEnum.IsDelayed(oList.First.Value.TimeInForce))   // order price below the previous min and the level already holds a non-delayed order at its head
            {

                _initBounds.MinPriceInitialized = orderPrice; //set new min price
                oList.AddFirst(vos);
            }
            else
            {

                // All other orders join the tail, keeping time priority within the level.
                oList.AddLast(vos);
            }
            //////////////End Book Initialization Logic///////////////

            oList.AddOrder(vos.OrderQty);
            // The level has already added the full OrderQty and one to its count; the indexer
            // overwrites any active entry with the same ClOrdID.
            _activeOrdersMap[vos.ClOrdID]=vos; // add order id to key

            return vos;
        }

        /*
         * If quantity <= filledQty, we will just cancel the entire thing.
         * Otherwise the order is replaced in place and its level's quantity is adjusted.
         */
        public IVirtualOrderSingle ReplaceOrder(IOrderReplace or)
        {
            // Looks the order up by OrigClOrdID in whichever map holds it and takes it out so it
            // can be re-keyed. Returns null when the ID is unknown or the order rejects the
            // replace.
            IVirtualOrderSingle vos;

            Dictionary<string, IVirtualOrderSingle> orderMap;
            if (_activeOrdersMap.ContainsKey(or.OrigClOrdID))
                orderMap = _activeOrdersMap;
            else
                orderMap = _delayedOrdersMap;

            if (!orderMap.TryGetValue(or.OrigClOrdID, out vos))
                return null;

            orderMap.Remove(or.OrigClOrdID);

            // Example: OrderQty 10 with 4 filled, replaced to 3, gives 3 - 4 = -1, so the order is
            // canceled instead of replaced.
            if (or.OrderQty - vos.CumFilledQty <= 0)
            {
                // The entry is restored under its old ID before delegating, because CancelOrder
                // finds orders through these maps.
                orderMap[or.OrigClOrdID] = vos;

                IOrderCancel cxl = new OrderCancel(vos.Trader, (IExecutionReport)vos.GetExecutionReport());
                cxl.ClOrdID = or.ClOrdID;

                vos = CancelOrder(cxl);
                return vos;
            }

            // Captured before Replace changes the order, for the level adjustments below.
            long unchangedQuantity = vos.OrderQty;
            double oldPrice = vos.Price;
            long oldLeaves = vos.LeavesQty;

            if (!vos.Replace(or))
            {
                orderMap[or.OrigClOrdID] = vos;
                return null;
            }

            // After a successful replace the order is keyed by the new ClOrdID only; the old key
            // stays removed.
            orderMap[or.ClOrdID] = vos;

            // delayed orders are not held in the book levels
            if (orderMap == _activeOrdersMap)
            {
                // At the same price the order keeps its queue position, and the level shifts by
                // the change in total quantity, e.g. 10 to 8 changes size by -2.
                if (vos.Price == oldPrice)
                    _book[vos.Price].ChangeQty(or.OrderQty - unchangedQuantity);
                else
                {
                    // A price change moves the order to the tail of the new level. The old level
                    // loses the old leaves quantity and one order, and is dropped when empty.
                    // Example: 10 ordered, 4 filled, 6 leaves at 100, replaced to 8 at 101, takes
                    // 6 off 100 and adds 8 - 4 = 4 at 101.
                    BookLevel oldLevel = _book[oldPrice];
                    oldLevel.Remove(vos);
                    oldLevel.ChangeQty(-1 * oldLeaves);
                    oldLevel.RemoveOrder();
                    if (oldLevel.Count == 0)
                        _book.Remove(oldPrice);
                    BookLevel newLevel;
                    if (!_book.Find(vos.Price, out newLevel))
                    {
                        newLevel = new BookLevel(vos.Price);
                        _book.Add(vos.Price, newLevel);
                    }
                    newLevel.AddLast(vos);
                    newLevel.AddOrder(or.OrderQty - vos.CumFilledQty);
                    // Covers both the dropped old level and any newly created one.
                    UpdateBestPrice();
                }
            }

            return vos;
        }

        /// <summary>
        /// Cancels a parked delayed order or a resting active one by OrigClOrdID. Returns null when
        /// neither map holds it or when the order refuses the cancel.
        /// </summary>
        public IVirtualOrderSingle CancelOrder(IOrderCancel oc)
        {
            IVirtualOrderSingle os;
            if (_delayedOrdersMap.TryGetValue(oc.OrigClOrdID, out os))
            {
                // The parked entry is removed before Cancel runs, so it is gone even when Cancel
                // returns false.
                _delayedOrdersMap.Remove(oc.OrigClOrdID);
                if (!os.Cancel(oc))
                    return null;
                return os;
            }

            // we dont find order in the map, return without doing anything
            if (!_activeOrdersMap.TryGetValue(oc.OrigClOrdID, out os))
                return null;
            // get the remaining, outstanding quantity of the order to be canceled
            long remainingQuantity = os.LeavesQty;

            // On refusal the order stays in the active map and its level is left untouched.
            if (!os.Cancel(oc))
                return null;

            // else remove order if map and remove " remaining size "
            BookLevel queue = _book[os.Price];
            // The level is fetched before ClearOrder, which drops it from the book if this was its
            // last order; the size and count updates below then apply to that detached level.
            ClearOrder(os, os.OrigClOrdID, queue);

            queue.ChangeQty(-1*remainingQuantity);
            queue.RemoveOrder();

            return os;
        }

        /// <summary>
        /// Applies fills given as order ID to (price, quantity) pairs, and returns each order on
        /// this side that received one, whether partially or fully filled. IDs that are not active
        /// here, or that belong to the other side, are skipped.
        /// </summary>
        public List<IVirtualOrderSingle> MatchOrders(Dictionary<string,System.Collections.Generic.KeyValuePair<double,long>> keyQtyMap)
        {
            List<IVirtualOrderSingle> orderReport = new List<IVirtualOrderSingle>();
            foreach (string ids in keyQtyMap.Keys)
            {
                // make sure it hasnt been matched within itself already because its on the same side
                if (_activeOrdersMap.ContainsKey(ids))
                {
                    IVirtualOrderSingle b = _activeOrdersMap[ids]; // get the orders to be matched from the active ids

                    if (b.Side == _side) // only orders resting on this side
                    {
                        long matchedQty = keyQtyMap[ids].Value;
                        double matchedPrice = keyQtyMap[ids].Key;

                        b.AddFill(matchedPrice, matchedQty);

                        BookLevel tempOldLevel = _book[b.Price];

                        // The level shrinks by the matched quantity; e.g. a 5-lot fill against a
                        // 6-lot level leaves size 1.
                        tempOldLevel.ChangeQty(-1 * matchedQty);

                        // Only a fully filled order leaves the queue and the level count; a
                        // partially filled order keeps its place.
                        if (b.LeavesQty == 0)// fully filled
                        {
                            // Removal uses ClOrdID, the key the order is held under in the active
                            // map.
                            ClearOrder(b, b.ClOrdID, _book[b.Price]);
                            tempOldLevel.RemoveOrder();
                        }

                        orderReport.Add(b);
                    }
                }
            }

            return orderReport;
        }



        // book modifiers

        private void ClearOrder(IVirtualOrderSingle vos, String vosActiveOrdersID, BookLevel oList)
        {
            // remove from ordermap using orderid, so far can use original, but thats bad practice
            _activeOrdersMap.Remove(vosActiveOrdersID);

            // remove order from queue
            oList.Remove(vos);

            // remove level if no more orders
            if (oList.Count == 0)
            {
                // An empty level is dropped and the best price refreshed, since the removed level
                // may have been the best one.
                _book.Remove(vos.Price);
                UpdateBestPrice();
            }

        }

        /// <summary>
        /// Bids take the highest level and asks the lowest; an empty side gets the extreme sentinel
        /// for its direction.
        /// </summary>
        private void UpdateBestPrice()
        {

            if (_side == SideEnum.BUY)
            {
                if (_book.Count > 0)
                {
                    BestPrice = _book.Keys.FindMax();
                }
                else
                    BestPrice = double.MinValue;
            }
            else
            {
                if (_book.Count > 0)
                {

                    BestPrice = _book.Keys.FindMin();
                }
                else
                    BestPrice = double.MaxValue;
            }

        }



        // get the orderbook of a certain depth
        public IOrderBook GetOrderBook(IOrderBook book)
        {
            // Fills book.Bids or book.Asks with up to book.MaxSize levels from the best price
            // outward. Existing BookEntry nodes are reused by copying into them, and blank entries
            // are appended only when the list is too short.
            int counter = 0;

            System.Collections.Generic.LinkedList<IBookEntry> bookSide;
            C5.KeyValuePair<double, BookLevel> iter;
            bool reverse = _side == welvoro.model.api.com.financial.marketdata.SideEnum.BUY;

            if (_book.Count > 0)
            { // make sure something exists in the book

                if (reverse)
                {
                    iter = _book.FindMax();
                    bookSide = book.Bids;
                }
                else
                {
                    iter = _book.FindMin();
                    bookSide = book.Asks;
                }

                System.Collections.Generic.LinkedListNode<IBookEntry> bookIter = null;

                while (counter < book.MaxSize)
                { // up to the requested depth

                    if (bookSide.Count <= counter)
                        bookSide.AddLast(new BookEntry(0, 0, 0, 0, ""));

                    // bookIter advances in step with counter, so it always points at the node for
                    // the current level.
                    bookIter = bookIter == null ? bookSide.First : bookIter.Next;

                    iter.Value.LevelBookEntry.CopyTo(bookIter!.Value); // copy the level's entry into the snapshot

                    // move to the next price level
                    if (reverse)
                    {
                        // Bids step to the next lower price and asks to the next higher; the loop
                        // ends when no level remains.
                        if (!_book.TryPredecessor(iter.Key, out iter))
                            break;
                    }
                    else
                    {
                        if (!_book.TrySuccessor(iter.Key, out iter))
                            break;
                    }
                    counter++;
                }

                // remove last few
                int newSize = SystemMath.Min(_book.Count, book.MaxSize);
                // Trims entries left over from a deeper earlier snapshot. Example: 3 levels,
                // MaxSize 5 and 6 existing entries give 3 copies, then trimming to Min(3, 5) = 3.
                // With MaxSize 0 nothing is copied and the list is emptied.
                while (bookSide.Count > newSize)
                {
                    bookSide.RemoveLast();
                }
            }
            // not even a single entry on the side
            else
            {
                // With no levels, the matching side of the snapshot is cleared.
                if (reverse)
                    book.Bids.Clear();
                else
                    book.Asks.Clear();
            }

            return book;
        }

        /// <summary>
        /// Sums level sizes from the best price outward while each level is at or better than price
        /// within EPSILON, and stops at the first level past it. Example: bids at 101 (5), 100 (3)
        /// and 99 (7) with price 100 give 8; asks use the mirrored test.
        /// </summary>
        public long getQuantityTo(double price)
        {

            long qty = 0;
            int counter = 0;

            C5.KeyValuePair<double, BookLevel> iter;
            bool reverse = _side == welvoro.model.api.com.financial.marketdata.SideEnum.BUY;

            if (_book.Count > 0)
            {

                if (reverse)
                    iter = _book.FindMax();
                else
                    iter = _book.FindMin();

                // counter caps the walk at the number of levels.
                while (counter < _book.Count)
                { // walk the levels from the best price

                    // Bids count levels priced at least price - EPSILON, asks levels priced at
                    // most price + EPSILON.
                    if ((reverse && price - EPSILON <= iter.Value.LevelBookEntry.Price)
                            || (!reverse && price + EPSILON >= iter.Value.LevelBookEntry.Price))
                    {
                        qty += iter.Value.LevelBookEntry.Size;
                        if (reverse)
                        {
                            if (!_book.TryPredecessor(iter.Key, out iter))
                                break;
                        }
                        else
                        {
                            if (!_book.TrySuccessor(iter.Key, out iter))
                                break;
                        }
                        counter++;
                        continue;
                    }
                    break;
                }
            }
            return qty;
        }
    }
}
