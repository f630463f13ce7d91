/*
 * Replays tick data into a passive order ladder keyed by price tick. Book updates become per-level
 * size deltas against a running copy of the book. Trades and auction events clear the levels the
 * print has passed and add the printed size at its tick, while other market events are forwarded
 * to the replay market. The incremental paths first refresh PassiveOrders from the market's
 * session copy, and _lastBookSet is trimmed alongside every removal so later diffs stay aligned.
 * While trading is unavailable, and on the update after reopening, the ladder is instead rebuilt
 * directly from the book.
 */
using welvoro.core.com.financial.marketdata;
using welvoro.core.com.financial.marketdata.marketevent;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.marketdata.enums;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.financial.securities.enums;
using C5;

namespace welvoro.core.com.agent.replay.logic;

public class RandFIFO : TickReplayLogic
{
    /// <summary>
    /// Running total of the diffs applied so far; each new book is diffed against it.
    /// </summary>
    private OrderBookSet _lastBookSet;
    private IOrderBook _lastBook;
    /// <summary>
    /// Set on the first tradable book after a halt, so that the next update, not this one, rebuilds
    /// the ladder from the book.
    /// </summary>
    private bool _justOpened = false;
    private Random _rng = null;
    private double _bookReductionPointPow;

    /// <summary>
    /// Depth in ticks kept beyond the deepest level of the incoming book; for example, a deepest
    /// bid at tick 5000 drops passive bids at tick 4900 and below.
    /// </summary>
    private static long maxLevelsOutsideOfIncomingBookToKeepOrdersOn = 100;

    public override void init()
    {
        if (Params != null)
        {
            _rng = new Random(RngSeed);
            // Params is read as a number n and stored as 1/n, so "2" gives 0.5; a non-numeric
            // string makes double.Parse throw.
            _bookReductionPointPow = 1d / double.Parse(Params);
        }
    }

    public override IOrderWrapper getNextOrderForQtyReduction(IOrderWrapper order)
    {
        // Steps to the order's DLL_prev neighbour, so quantity reductions walk backwards from the
        // given order.
        IOrderWrapper ret = order.DLL_prev;

        return ret;
    }

    public override void processBookChange(long timestamp, IInstrument instrument, IOrderBook book)
    {
        // Rebuild path, taken while the incoming or previous book is not tradable, and for one
        // update after reopening.
        if (!SecurityTradingStatusEnum.IsAvailableForTrading(book.SecurityTradingStatus) ||
            ((_lastBook != null && !SecurityTradingStatusEnum.IsAvailableForTrading(_lastBook.SecurityTradingStatus)) ||
             _justOpened))
        {
            _lastBookSet = new OrderBookSet(book);
            // _lastBook is not null when dereferenced here: if the book is tradable, the outer
            // test passed either through a non-tradable _lastBook or through _justOpened, which is
            // only set after _lastBook was assigned.
            if (SecurityTradingStatusEnum.IsAvailableForTrading(book.SecurityTradingStatus) &&
                !SecurityTradingStatusEnum.IsAvailableForTrading(_lastBook.SecurityTradingStatus) &&
                PassiveOrders.Bids.Count > 0 && PassiveOrders.Asks.Count > 0)
            {
                _lastBook = book;
                // On reopening with both sides populated, the ladder is left as it is and flagged
                // as changed, and the rebuild is deferred to the next update.
                PassiveOrders.BidsChanged = true;
                _justOpened = true;
            }
            else
            {
                _lastBook = book;

                int bidc = book.Bids.Count;
                int askc = book.Asks.Count;

                // Clears passive bids at or above the tick of the book's last bid entry (and asks
                // at or below its last ask entry), then sets every book level to its size.
                if (bidc > 0)
                    PassiveOrders.RemoveBidAndHigher(
                        instrument.ConvertPriceToTicks(book.Bids.Last.Value.Price));
                if (askc > 0)
                    PassiveOrders.RemoveAskAndLower(instrument.ConvertPriceToTicks(book.Asks.Last.Value.Price));

                foreach (BookEntry b in book.Bids)
                {
                    PassiveOrders.SetBid(instrument.ConvertPriceToTicks(b.Price), b.Size);
                }

                foreach (BookEntry a in book.Asks)
                {
                    PassiveOrders.SetAsk(instrument.ConvertPriceToTicks(a.Price), a.Size);
                }

                if (_justOpened) _justOpened = false;
            }
        }
        else
        {
            // Incremental path: both the current and previous books are tradable and no reopen is
            // pending.
            CopyPassiveOrdersFromSession(instrument);

            OrderBookSet currentBookSet;
            // The first diff has no base, so the whole book becomes the change set and an empty
            // set starts the running total.
            if (_lastBookSet != null)
                currentBookSet = BookUtilities.DiffBook(book, _lastBookSet, true);
            else
            {
                currentBookSet = new OrderBookSet(book);
                _lastBookSet = new OrderBookSet();
            }

            // Folding the diff into _lastBookSet keeps it equal to the books seen so far, ready
            // for the next call.
            _lastBookSet.AddBookSet(currentBookSet);
            _lastBook = book;

            //process BIDS
            foreach (C5.KeyValuePair<double, long> b in currentBookSet.Bids)
            {
                long priceTick = instrument.ConvertPriceToTicks(b.Key);
                long size = b.Value;
                // b.Value is a size delta. With no passive level at the tick, a negative delta is
                // clamped to 0. With an existing level, a result of 0 or less deletes that level;
                // for example, an existing 5 plus a delta of -7 deletes it.
                if (!PassiveOrders.Bids.Find(priceTick, out long existingSize))
                {
                    size = Math.Max(size, 0);
                }
                else
                {
                    if (existingSize + size <= 0)
                    {
                        PassiveOrders.RemoveBid(priceTick);
                        continue;
                    }
                }

                // A growing bid crosses any asks at or below its tick, and these are removed from
                // the lowest up; for example, a bid at 100 against asks at 99, 100 and 101 removes
                // 99 and 100.
                if (size > 0 && SecurityTradingStatusEnum.IsAvailableForTrading(book.SecurityTradingStatus))
                {
                    TreeDictionary<long, long> askTree = PassiveOrders.Asks;
                    while (askTree.Count > 0 && priceTick >= askTree.Keys.FindMin())
                    {
                        PassiveOrders.RemoveAsk(askTree.Keys.FindMin());
                    }
                }

                PassiveOrders.AddToBid(priceTick, size);
            }

            //process ASKS
            foreach (C5.KeyValuePair<double, long> a in currentBookSet.Offers)
            {
                long priceTick = instrument.ConvertPriceToTicks(a.Key);
                long size = a.Value;
                // Mirrors the bid rules: a missing level clamps a negative delta to 0, and an
                // existing level is deleted when its size would reach 0 or less.
                if (!PassiveOrders.Asks.Find(priceTick, out long existingSize))
                {
                    size = Math.Max(size, 0);
                }
                else
                {
                    if (existingSize + size <= 0)
                    {
                        PassiveOrders.RemoveAsk(priceTick);
                        continue;
                    }
                }

                // A growing ask removes the bids at or above its tick, highest first.
                if (size > 0 && SecurityTradingStatusEnum.IsAvailableForTrading(book.SecurityTradingStatus))
                {
                    TreeDictionary<long, long> bidTree = PassiveOrders.Bids;
                    while (bidTree.Count > 0 && priceTick <= bidTree.Keys.FindMax())
                    {
                        PassiveOrders.RemoveBid(bidTree.Keys.FindMax());
                    }
                }

                PassiveOrders.AddToAsk(priceTick, size);
            }

            // Drops passive levels more than maxLevelsOutsideOfIncomingBookToKeepOrdersOn ticks
            // beyond the book's last level, along with the matching prices in _lastBookSet, so the
            // diff base holds no levels the ladder has lost.
            if (PassiveOrders.Bids.Count > 0)
            {
                if (book.Bids.Count > 0)
                {
                    long reverseRemoveTick = (instrument.ConvertPriceToTicks(book.Bids.Last.Value.Price) -
                                              maxLevelsOutsideOfIncomingBookToKeepOrdersOn);

                    PassiveOrders.RemoveBidAndLower(reverseRemoveTick);
                    _lastBookSet?.Bids.RemoveRangeTo(instrument.ConvertTicksToPrice(reverseRemoveTick));
                }
                else
                {
                    // With no bids in the book, the whole bid side goes, both from the ladder and
                    // from the diff base.
                    PassiveOrders.RemoveBidAndLower(long.MaxValue / 2);
                    _lastBookSet?.Bids.Clear();
                }
            }

            if (PassiveOrders.Asks.Count > 0)
            {
                if (book.Asks.Count > 0)
                {
                    long removeTick = instrument.ConvertPriceToTicks(book.Asks.Last.Value.Price) +
                                      maxLevelsOutsideOfIncomingBookToKeepOrdersOn;

                    PassiveOrders.RemoveAskAndHigher(removeTick);
                    _lastBookSet?.Offers.RemoveRangeFrom(instrument.ConvertTicksToPrice(removeTick));
                }
                else
                {
                    // The negative bound does the same for asks, removing every ask from that
                    // bound upwards.
                    PassiveOrders.RemoveAskAndHigher(-(long.MaxValue / 2));
                    _lastBookSet?.Offers.Clear();
                }
            }

            if (!PassiveOrders.BidsChanged && !PassiveOrders.AsksChanged)
            {
                ReplayMarket.PublishOrderBook(instrument);
            }
        }
    }

    public override void processTimeAndSales(long timestamp, IInstrument instrument,
        ITimeAndSales timeAndSales)
    {
        if (timeAndSales.TradeCondition == TradeConditionEnum.CALCULATED)
        {
            //we don't use calculated type messages
            return;
        }

        CopyPassiveOrdersFromSession(instrument);

        long priceTick = instrument.ConvertPriceToTicks(timeAndSales.Price);
        long size = timeAndSales.Size;

        // Clears the levels the trade price has passed, then adds the traded size at the trade
        // tick on both sides of the ladder.
        RemoveTo(instrument, priceTick);

        PassiveOrders.AddToBid(priceTick, size);
        PassiveOrders.AddToAsk(priceTick, size);
    }

    public override void processMarketEvent(long timestamp, IInstrument instrument, AMMarketEvent mEvent)
    {
        if (mEvent is AuctionMarketEvent event1)
        {
            CopyPassiveOrdersFromSession(instrument);

            AuctionMarketEvent aevent = event1;
            long priceTick = instrument.ConvertPriceToTicks(aevent.Price);

            // The auction event is handed to the replay market before the ladder is adjusted to
            // the auction price and quantity.
            ReplayMarket.AddMarketEvent(instrument, mEvent);

            RemoveTo(instrument, priceTick);

            PassiveOrders.AddToBid(priceTick, aevent.Quantity);
            PassiveOrders.AddToAsk(priceTick, aevent.Quantity);
        }
        else
        {
            // Non-auction events go straight to the market without touching the ladder.
            ReplayMarket.SendMarketEvent(instrument, mEvent);
        }
    }

    protected void CopyPassiveOrdersFromSession(IInstrument instrument)
    {
        AMPassiveOrders orders = ReplayMarket.GetPassiveOrdersForTRS(instrument);
        // The flags are captured before CopyTo and restored after it, so this logic's pending
        // change marks survive the copy; with no session orders, the ladder is cleared instead.
        bool bidChange = PassiveOrders.BidsChanged;
        bool askChange = PassiveOrders.AsksChanged;

        if (orders != null)
        {
            orders.CopyTo(PassiveOrders);
            PassiveOrders.BidsChanged = bidChange;
            PassiveOrders.AsksChanged = askChange;
        }
        else
            PassiveOrders.Clear();
    }

    protected void RemoveTo(IInstrument instrument, long priceTicks)
    {
        // Only one side is trimmed per call. A price below the inside bid removes the bids
        // strictly above it; for example, an inside bid of 102 and a trade at 100 remove 101 and
        // 102 and keep 100.
        if (PassiveOrders.Bids.Count > 0 && (priceTicks < PassiveOrders.GetInsideBidTicks()))
        {
            long RemPricBoundary = priceTicks + 1;
            PassiveOrders.RemoveBidAndHigher(RemPricBoundary);

            double RemovePrice = instrument.ConvertTicksToPrice(RemPricBoundary);

            if (_lastBookSet != null)
            {
                IDirectedEnumerable<C5.KeyValuePair<double, long>>
                    range = _lastBookSet.Bids.RangeTo(RemovePrice);
                // RangeTo excludes its bound, so the rebuilt bid tree keeps only prices below
                // priceTicks + 1, in line with the ladder.
                _lastBookSet.Bids = new TreeDictionary<double, long>();
                _lastBookSet.Bids.AddAll(range);
            }
        }
        else if (PassiveOrders.Asks.Count > 0 && (priceTicks > PassiveOrders.GetInsideAskTicks()))
        {
            // A price above the inside ask removes the asks strictly below it.
            long RemPricBoundary = priceTicks - 1;
            PassiveOrders.RemoveAskAndLower(RemPricBoundary);

            // RemPricBoundary + 1 is the trade tick itself, and RangeFrom includes its bound, so
            // the ask tree keeps the trade price and everything above it.
            double RemovePrice = instrument.ConvertTicksToPrice(RemPricBoundary + 1);

            if (_lastBookSet != null)
            {
                IDirectedEnumerable<C5.KeyValuePair<double, long>>
                    range = _lastBookSet.Offers.RangeFrom(RemovePrice);
                _lastBookSet.Offers = new TreeDictionary<double, long>();
                _lastBookSet.Offers.AddAll(range);
            }
        }
    }
}
