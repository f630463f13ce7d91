using System;
using System.Collections.Generic;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.marketdata.enums;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.financial.securities.enums;

namespace welvoro.model.com.financial.marketdata
{
    /// <summary>
    /// An order book of bid and ask entries kept in linked lists, with the best entry of each side
    /// exposed separately.
    /// </summary>
    public interface IOrderBook : AMOrderBook
    {
        void Clear();

        LinkedList<IBookEntry> Bids { get; }
        LinkedList<IBookEntry> Asks { get; }
        /// <summary>
        /// Walks from the given price towards worse bids, going no deeper than maxLevel levels.
        /// </summary>
        IBookEntry GetNextBestBid(Double price, int maxLevel);
        IBookEntry GetNextBestAsk(Double price, int maxLevel);
        /// <summary>
        /// When replace is true the item overwrites an existing entry instead of being added next
        /// to it.
        /// </summary>
        void Insert(IMarketDataUpdateItem mdui, Boolean replace);
        /// <summary>
        /// Entries are found by MDEntryID, so ids must be unique within one side's list.
        /// </summary>
        void RemoveEntry(LinkedList<IBookEntry> list, String entryID);
        void AddEntry(List<IBookEntry> bidsList, List<IBookEntry> asksList);
        void AddBid(IBookEntry bid);
        void AddAsk(IBookEntry ask);
        /// <summary>
        /// Overwrites size, order count and minimum quantity of an entry already in the book.
        /// </summary>
        void UpdateEntry(IBookEntry entry, Int64 size, int numOrders, Int64 minQty, IMarketDataUpdateItem mdui);
        IBookEntry BestBid { get; }
        IBookEntry BestAsk { get; }

        /// <summary>
        /// The quantity shown at one price on the given side.
        /// </summary>
        Int64 AmountForPrice(Double price, SideEnum side);
        /// <summary>
        /// The price needed to fill nUnits; with average true it is the size-weighted mean over the
        /// levels consumed, otherwise the price of the last level reached.
        /// </summary>
        Double PriceTo(Int64 nUnits, Boolean average);

        /// <summary>
        /// Crossed means the bid is above the ask and locked means they are equal; the three checks
        /// split those two cases.
        /// </summary>
        Boolean IsCrossedOrLocked();
        Boolean isCrossedNotLocked();
        Boolean IsLockedNotCrossed();

        /// <summary>
        /// Builds a book that is tied to the given order manager's orders.
        /// </summary>
        IOrderBook getXBook(IOrderManager orderManager);
        /// <summary>
        /// Callers that change the copy should get a book of their own.
        /// </summary>
        IOrderBook Clone();
        /// <summary>
        /// The largest number of levels the book is meant to hold.
        /// </summary>
        int MaxSize { get; set; }

        // This Indicates the current trading status of the security instance
        // this is used to determin the if the security can trade, and what the book
        // should be like
        SecurityTradingStatusEnum SecurityTradingStatus { get; set; }

        // this Indicates the current status of the order book.
        // BookStatusEnum.Crossed - The current bid price is greater than or equal to the ask price.
        // BookStatusEnum.Locked - The current bid price is equal to the ask price 
        // BookStatusEnum.Stale - The MD adapter and the ME are not communicating.
        BookStatusEnum? BookStatus { get; set; }

        String BidCondition { get; set; }
        String AskCondition { get; set; }

        // this is used when the feed is using floating points, and some 
        // floating point precision is fugging up the book...
        void RoundPrices();
        
        /// <summary>
        /// Connects another book to this one.
        /// </summary>
        void AttachBook(IOrderBook book);

        /// <summary>
        /// Keeps at most maxBids bid levels and maxAsks ask levels.
        /// </summary>
        void TrimBook(int maxBids, int maxAsks);

        BookTypeEnum BookType { get; set; }
    }

}
