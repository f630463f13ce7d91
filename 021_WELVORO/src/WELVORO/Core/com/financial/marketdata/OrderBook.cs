using System;
using System.Collections.Generic;
using welvoro.core.com.financial.marketdata;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.financial.securities.enums;
using welvoro.model.com.financial.marketdata.enums;


namespace welvoro.core.com.financial.marketdata
{
	[System.Serializable]
	public class OrderBook : IOrderBook, AMOrderBook
	{
		/// <summary>
		/// Price tolerance of 1e-9 for comparisons in this class.
		/// </summary>
		private static double EPSILON = 0.000000001;
		/// <summary>
		/// Bids are kept best first (highest price), asks best first (lowest price); BestBid,
		/// BestAsk and PriceTo rely on this order.
		/// </summary>
		private LinkedList<IBookEntry> _bids;

		private LinkedList<IBookEntry> _asks;

		private int _maxSize;
		private SecurityTradingStatusEnum _securityTradingStatus;
		private BookTypeEnum _bookType = BookTypeEnum.Unknown;

		private BookStatusEnum? _bookStatus;

		private string _bidCondition;
		private string _askCondition;

		/// <summary>
		/// Construct an OrderBook instance.  The maximum number of levels of
		/// this book is specified as a parameter to this constructor.
		/// </summary>
		/// <param name="maxSize"> A limit on how deep the book will go. </param>
		public OrderBook(int maxSize)
		{
			_bids = new LinkedList<IBookEntry>();
			_asks = new LinkedList<IBookEntry>();
			MaxSize = maxSize;
		}


		/// <summary>
		/// Construct an OrderBook instance.  The maximum number of levels of
		/// this book is specified as a parameter to this constructor. Also the book type
		/// is set.
		/// </summary>
		/// <param name="maxSize"> A limit on how deep the book will go. </param>
		/// <param name="bookType"> Explicit or implicit </param>
		public OrderBook(int maxSize, BookTypeEnum bookType) : this(maxSize)
		{
			this.BookType = bookType;
		}

		/// <summary>
		/// Create a new orderbook based on two input ordbooks by adding their bids and asks together. </summary>
		/// <param name="book1"> </param>
		/// <param name="book2"> </param>
		public OrderBook(OrderBook book1, OrderBook book2)
		{
			_bids = new LinkedList<IBookEntry>();
			// Book1 entries are copied by reference, so a level from book2 at the same price is
			// stored as a new entry holding the summed size and order count.
			LinkedListHelperClass.AddAll(_bids, book1._bids);
			foreach (IBookEntry newBid in book2._bids)
			{
				IBookEntry bids = newBid;
				LinkedListNode<IBookEntry> node = null;
				bool placed = false;
				for (int i = 0; i < _bids.Count; i++)
				{
					node = (node == null ? _bids.First : node.Next);
					IBookEntry current = node.Value;
					double newBidPx = ((AMBookEntry)newBid).Price;
					double currentBidPx = ((AMBookEntry)current).Price;
					// A higher bid goes in front of the current level to keep descending order.
					if (newBidPx > currentBidPx)
					{
						_bids.AddBefore(node, bids);
						placed = true;
						break;
					}
					// Exact equality, not EPSILON, so prices that differ by rounding become
					// separate levels.
					if (newBidPx == currentBidPx)
					{
						// The merged entry carries a minimum quantity of 0 and no entry ID.
						bids = new BookEntry(newBidPx, ((AMBookEntry)newBid).Size + ((AMBookEntry)current).Size, ((AMBookEntry)newBid).NumOrders + ((AMBookEntry)current).NumOrders, 0, null);
						node.Value = bids;
						placed = true;
						break;
					}
				}
				// Worse than every level, or the list is empty, so it goes at the end.
				if (!placed)
				{
					_bids.AddLast(bids);
				}
			}

			_asks = new LinkedList<IBookEntry>();
			LinkedListHelperClass.AddAll(_asks, book1._asks);
			foreach (IBookEntry newAsk in book2._asks)
			{
				IBookEntry asks = newAsk;
				LinkedListNode<IBookEntry> node = null;
				bool placed = false;
				for (int i = 0; i < _asks.Count; i++)
				{
					node = (node == null ? _asks.First : node.Next);
					IBookEntry current = node.Value;
					double newAskPx = ((AMBookEntry)newAsk).Price;
					double currentAskPx = ((AMBookEntry)current).Price;
					// Asks ascend, so a lower ask goes in front.
					if (newAskPx < currentAskPx)
					{
						_asks.AddBefore(node, asks);
						placed = true;
						break;
					}
					if (newAskPx == currentAskPx)
					{
						asks = new BookEntry(newAskPx, ((AMBookEntry)newAsk).Size + ((AMBookEntry)current).Size, ((AMBookEntry)newAsk).NumOrders + ((AMBookEntry)current).NumOrders, 0, null);
						node.Value = asks;
						placed = true;
						break;
					}
				}
				if (!placed)
				{
					_asks.AddLast(asks);
				}
			}
			// Status and type come from book1 only; MaxSize stays 0 in a merged book.
			this._securityTradingStatus = book1.SecurityTradingStatus;
			this.BookStatus = book1.BookStatus;
			this.BookType = book1.BookType;
		}

		public void Clear()
		{
			_bids.Clear();
			_asks.Clear();
			// SecurityTradingStatusEnum must be a reference type here, since null is assigned to
			// it.
			_securityTradingStatus = null;
			BookStatus = null;
		}

		/// <returns> the bids </returns>
		public LinkedList<IBookEntry> Bids
		{
			get
			{
				return _bids;
			}
		}

		/// <summary>
		/// 
		/// Intended to return collection of AMBooKEntries
		/// </summary>
		LinkedList<AMBookEntry> AMOrderBook.Asks
		{
			get
			{
				// Returns a new list each call; changes to it never reach the book.
				return new LinkedList<AMBookEntry>(_asks);
			}
		}

		/// <summary>
		/// Best Bid of type  AMBookEntry as intended by  AMOrderBook.BestBid   
		/// </summary>
		AMBookEntry AMOrderBook.BestBid
		{
			get
			{
				return BestBid;
			}
		}

		/// <summary>
		/// Best Ask of type AMBookEntry as intended by AMOrderBook.BestAsk
		/// </summary>
		AMBookEntry AMOrderBook.BestAsk
		{
			get
			{
				return BestAsk;
			}
		}


		/// <returns> the Volumn Weighted Mid Price </returns>
		public double VolumeWeightedMidprice
		{
			get
			{
				if (!HasBothSides())
				{
					return double.NaN;
				}
				// Moves from the best bid toward the ask by the bid's share of top size, e.g. bid
				// 100 x 30, ask 101 x 10 gives 100 + 0.75 * 1 = 100.75.
				return ((AMBookEntry)BestBid).Price + ((double)((AMBookEntry)BestBid).Size / (double)(((AMBookEntry)BestBid).Size + ((AMBookEntry)BestAsk).Size)) * BidAskSpread;
			}
		}

		/// <returns> the bidAskSpread </returns>
		public double BidAskSpread
		{
			get
			{
				if (!HasBothSides())
				{
					return double.NaN;
				}
				return ((AMBookEntry)BestAsk).Price - ((AMBookEntry)BestBid).Price;
			}
		}

		double AMOrderBook.Midprice
		{
			get
			{
				if (!HasBothSides())
				{
					return double.NaN;
				}
				return (((AMBookEntry)BestBid).Price + ((AMBookEntry)BestAsk).Price) / 2;
			}
		}

		double AMOrderBook.BidAskSpread
		{
			get
			{
				if (!HasBothSides())
				{
					// Unlike the public BidAskSpread, which returns NaN, this interface version
					// returns 0 when a side is empty.
					return 0;
				}
				return ((AMBookEntry)BestAsk).Price - ((AMBookEntry)BestBid).Price;
			}
		}

		InstrumentTradingStatus AMOrderBook.InstrumentTradingStatus
		{
			get
			{
				// Throws if the status is null, as after Clear.
				return _securityTradingStatus.InnerEnumValue;
			}
		}

		/// <returns> the bids </returns>
		LinkedList<AMBookEntry> AMOrderBook.Bids
		{
			get
			{
				return new LinkedList<AMBookEntry>(_bids);
			}
		}

		/// <returns> the asks </returns>
		public LinkedList<IBookEntry> Asks
		{
			get
			{
				return _asks;
			}
		}

		/// <summary>
		/// Returns the first bid strictly below price by more than EPSILON, scanning at most
		/// maxLevel + 1 levels; null if none is found.
		/// </summary>
		public IBookEntry GetNextBestBid(double price, int maxLevel)
		{
			int count = 0;
			foreach (BookEntry newBid in _bids)
			{

				if (price - newBid.Price > EPSILON)
				{
					return newBid;
				}
				count++;
				if (count > maxLevel)
				{
					return null;
				}
			}
			return null;
		}

		/// <summary>
		/// Same as GetNextBestBid for asks strictly above price.
		/// </summary>
		public IBookEntry GetNextBestAsk(double price, int maxLevel)
		{
			int count = 0;
			foreach (BookEntry newAsk in _asks)
			{

				if (newAsk.Price - price > EPSILON)
				{
					return newAsk;
				}
				count++;
				if (count > maxLevel)
				{
					return null;
				}

			}
			return null;
		}

		/// <summary>
		/// Insert an OrderBookEntry into the book in price order. </summary>
		/// <param name="mdui"> the market data update to insert </param>
		/// <param name="replace"> if true, an entry at the same price is replaced; otherwise its size and order count are increased </param>
		public void Insert(IMarketDataUpdateItem mdui, bool replace)
		{
			string quoteCond = mdui.QuoteCondition;
			// Only updates with no quote condition or condition "A" change the book; the rest are
			// dropped.
			if (quoteCond != null && !quoteCond.Equals("A"))
			{
				return;
			}

			double mdEntryPrice;
			LinkedList<IBookEntry> list;
			bool isBid;
			// Reference equality on enum instances; every entry type other than BID goes to the
			// ask side.
			if (object.ReferenceEquals(mdui.MDEntryType, MDEntryTypeEnum.BID))
			{
				list = _bids;
				mdEntryPrice = mdui.MDEntryPx;
				isBid = true;
			}
			else
			{
				list = _asks;
				mdEntryPrice = mdui.MDEntryPx;
				isBid = false;
			}
			int count = 0;
			IBookEntry inserted = new BookEntry(mdEntryPrice, mdui.MDEntrySize, mdui.NumberOfOrders, mdui.MinQty, mdui.MDEntryID);
			LinkedListNode<IBookEntry> node = null;
			for (; count < list.Count; count++)
			{
				node = (node == null ? list.First : node.Next);
				IBookEntry current = node.Value;
				double currentBidPx = ((AMBookEntry)current).Price;
				// Stops at the first level worse than the new price and inserts in front of it.
				if ((isBid && mdEntryPrice > currentBidPx) || (!isBid && mdEntryPrice < currentBidPx))
				{
					list.AddBefore(node, inserted);
					break;
				}
				else if (mdEntryPrice == currentBidPx)
				{
					if (replace)
					{
						node.Value = inserted;
					}
					else
					{
						((AMBookEntry)current).Size = ((AMBookEntry)current).Size + mdui.MDEntrySize;
						((AMBookEntry)current).NumOrders = ((AMBookEntry)current).NumOrders + 1;
					}
					break;
				}
			}
			// Count reaches list.Count only when no break happened, meaning the price is worse
			// than every level.
			if (count == list.Count)
			{
				list.AddLast(inserted);
			}
		}

		/// <summary>
		/// Removes only the first entry with this ID; throws if an entry's ID is null.
		/// </summary>
		public void RemoveEntry(LinkedList<IBookEntry> list, string entryID)
		{
			int count = 0;
			LinkedListNode<IBookEntry> node = null;
			for (; count < list.Count; count++)
			{
				node = (node == null ? list.First : node.Next);
				if (((AMBookEntry)node.Value).EntryID.Equals(entryID))
				{
					list.Remove(node);
					break;
				}
			}
		}

		/// <summary>
		/// Entries are appended as given, so the caller must supply them already in price order.
		/// </summary>
		public void AddEntry(System.Collections.Generic.List<IBookEntry> bidsList, System.Collections.Generic.List<IBookEntry> asksList)
		{
			LinkedListHelperClass.AddAll(_bids, bidsList);
			LinkedListHelperClass.AddAll(_asks, asksList);
		}


		/// <summary>
		/// Add a book entry to the end of the bid side of the book.  This entry will not be
		/// added if its size is not positive. </summary>
		/// <param name="bid"> </param>
		public void AddBid(IBookEntry bid)
		{
			if (((AMBookEntry)bid).Size > 0)
			{
				_bids.AddLast(bid);
			}
		}

		/// <summary>
		/// Add a book entry to the end of the ask side of the book.  This entry will not be
		/// added if its size is not positive. </summary>
		/// <param name="ask"> </param>
		public void AddAsk(IBookEntry ask)
		{
			if (((AMBookEntry)ask).Size > 0)
			{
				_asks.AddLast(ask);
			}
		}


		public void UpdateEntry(IBookEntry entry, long size, int numOrders, long minQty, IMarketDataUpdateItem mdui)
		{
			((AMBookEntry)entry).Size = size;
			entry.MinQty = minQty;
			((AMBookEntry)entry).NumOrders = numOrders;
		}


		/// <summary>
		/// Compute the amount of market interest available at the specified price and
		/// on the specified side of the market.  The price will match any same-priced
		/// volume on the contra book - no assumptions are made about priority at this
		/// price. </summary>
		/// <param name="price"> </param>
		/// <param name="side"> </param>
		/// <returns> the amount </returns>
		public long AmountForPrice(double price, SideEnum side)
		{
			// Sums sizes on the opposite side priced at or better than price, within EPSILON.
			long amount = 0;

			if (object.ReferenceEquals(side, SideEnum.BUY))
			{
				foreach (BookEntry newAsk in _asks)
				{
					// Asks ascend, so the first one priced above the limit ends the scan.
					if (price + EPSILON <= newAsk.Price)
					{
						break;
					}
					amount += newAsk.Size;
				}
			}
			else
			{
				foreach (BookEntry newBid in _bids)
				{
					if (price - EPSILON >= newBid.Price)
					{
						break;
					}
					amount += newBid.Size;
				}
			}
			return amount;
		}

		/// <summary>
		/// Tells you what you will pay to buy or sell nUnits.  If the book is not
		/// deep enough, it will return NaN. </summary>
		/// <param name="nUnits">
		///            the number of units to appraise.  A negative number means sell. </param>
		/// <param name="average">
		///            if true, the method returns the average price.  If false, it
		///            returns the worst price in the trade. </param>
		/// <returns> the price </returns>
		public double PriceTo(long nUnits, bool average)
		{
			// Zero units cost 0 instead of NaN.
			if (nUnits == 0)
			{
				return 0;
			}

			double total = 0.0;
			System.Collections.Generic.IEnumerator<IBookEntry> iter;
			// A negative quantity sells into the bids; it is made positive so it can be used as
			// the divisor below.
			if (nUnits < 0)
			{
				nUnits = -nUnits;
				iter = (System.Collections.Generic.IEnumerator<IBookEntry>) _bids.GetEnumerator();
			}
			else
			{
				iter = (System.Collections.Generic.IEnumerator<IBookEntry>) _asks.GetEnumerator();
			}

			long workingAmount = nUnits;
			IBookEntry d = null;
			while (workingAmount > 0 && iter.MoveNext())
			{
				d = iter.Current;
				long vol = ((AMBookEntry)d).Size;
				// Fills level by level, e.g. buying 15 against asks 10 @ 100 and 10 @ 101 gives
				// total 1505, average 100.33, worst price 101.
				if (workingAmount <= vol)
				{
					if (average)
					{
						total += workingAmount * ((AMBookEntry)d).Price;
					}
					else
					{
						total = ((AMBookEntry)d).Price;
					}
					workingAmount = 0;
				}
				else
				{
					if (average)
					{
						total += vol * ((AMBookEntry)d).Price;
					}
					else
					{
						total = ((AMBookEntry)d).Price;
					}

					workingAmount -= vol;
				}
			}
			// Any remainder means the book was too shallow, so the result is NaN.
			if (workingAmount == 0)
			{
				if (average)
				{
					return total / nUnits;
				}
				else
				{
					return total;
				}
			}
			else
			{
				return double.NaN;
			}
		}


		/// <summary>
		/// Test for a crossed or locked book.
		/// This test does not account for the possibility of orders sitting at the same price.
		/// If such cases are possible, the method below, isCrossedNotLocked() should be used
		/// in place of this one.
		/// </summary>
		/// <returns> true if the book is crossed or locked </returns>
		public bool IsCrossedOrLocked()
		{
			// With EPSILON, prices that differ by less than 1e-9 still count as locked.
			return _bids.Count > 0 && _asks.Count > 0 && ((AMBookEntry)BestBid).Price + EPSILON >= ((AMBookEntry)BestAsk).Price;
		}

		/// <summary>
		/// Test for a crossed market where there cannot be orders sitting at the same price.
		/// </summary>
		/// <returns> true if the market is crossed </returns>
		public bool isCrossedNotLocked()
		{
			return _bids.Count > 0 && _asks.Count > 0 && ((AMBookEntry)BestBid).Price > ((AMBookEntry)BestAsk).Price;
		}

		/// <summary>
		/// Test for a locked market: there are orders sitting at the same price on both sides.
		/// <para>
		/// In this case, the method returns true no matter how small the spread.
		/// </para>
		/// </summary>
		/// <returns> true if the market is locked </returns>
		public bool IsLockedNotCrossed()
		{
			return _bids.Count > 0 && _asks.Count > 0 && Math.Abs(((AMBookEntry)BestBid).Price - ((AMBookEntry)BestAsk).Price) < EPSILON;
		}

		public IOrderBook getXBook(IOrderManager orderManager)
		{
			return this.CloneX(orderManager);
		}

		public IOrderBook Clone()
		{
			// Entries are cloned, so changes to the copy do not reach this book; AddBid drops
			// levels whose size is not positive.
			IOrderBook book = new OrderBook(_maxSize);
			foreach (IBookEntry bid in _bids)
			{
				book.AddBid(bid.Clone());
			}
			foreach (IBookEntry ask in _asks)
			{
				book.AddAsk(ask.Clone());
			}
			book.SecurityTradingStatus = _securityTradingStatus;
			book.BookStatus = _bookStatus;
			book.BidCondition = BidCondition;
			book.AskCondition = AskCondition;
			book.BookType = this.BookType;
			return book;
		}

		/// <summary>
		/// Clones the book, reducing each level by the active and pending quantity
		/// that the order manager holds at that price.  Levels that are left with
		/// no quantity are dropped.
		/// </summary>
		private IOrderBook CloneX(IOrderManager orderManager)
		{
			IOrderBook xBook = new OrderBook(_maxSize);
			foreach (IBookEntry bid in _bids)
			{
				IBookEntry newBid = bid.Clone();
				// Own orders are keyed by tick price, so the book price is converted before
				// lookup.
				if (orderManager.BuyLevelOrdersMap.Map.TryGetValue(orderManager.Instrument.ConvertPriceToTicks(((AMBookEntry)bid).Price), out IOrdersAtLevel orders))
				{
					// Own active and pending size is subtracted, e.g. level 500 with own 300
					// active and 100 pending leaves 100; 0 or less drops the level.
					long xQty = ((AMBookEntry)bid).Size - (orders.ActiveQty + orders.PendingQty);
					if (xQty > 0)
					{
						((AMBookEntry)newBid).Size = xQty;
						xBook.AddBid(newBid);
					}
				}
				else
				{
					xBook.AddBid(newBid);
				}
			}
			foreach (IBookEntry ask in _asks)
			{
				IBookEntry newAsk = ask.Clone();
				if (orderManager.SellLevelOrdersMap.Map.TryGetValue(orderManager.Instrument.ConvertPriceToTicks(((AMBookEntry)ask).Price), out IOrdersAtLevel orders))
				{
					long xQty = ((AMBookEntry)ask).Size - (orders.ActiveQty + orders.PendingQty);
					if (xQty > 0)
					{
						((AMBookEntry)newAsk).Size = xQty;
						xBook.AddAsk(newAsk);
					}
				}
				else
				{
					xBook.AddAsk(newAsk);
				}
			}
			xBook.SecurityTradingStatus = _securityTradingStatus;
			xBook.BookStatus = _bookStatus;
			xBook.BidCondition = BidCondition;
			xBook.AskCondition = AskCondition;
			xBook.BookType = this.BookType;
			return xBook;
		}

		/// <summary>
		/// Drops the worst levels from the end until the side holds maxSize entries.
		/// </summary>
		private static void TrimSide(LinkedList<IBookEntry> side, int maxSize)
		{
			while (side.Count > maxSize)
			{
				side.RemoveLast();
			}
		}

		public void TrimBook(int maxBids, int maxAsks)
		{
			TrimSide(_bids, maxBids);
			TrimSide(_asks, maxAsks);
		}

		/// <returns> the bestBid </returns>
		public IBookEntry BestBid
		{
			get
			{
				return _bids.Count == 0 ? null : _bids.First.Value;
			}
		}

		/// <returns> the bestAsk </returns>
		public IBookEntry BestAsk
		{
			get
			{
				return _asks.Count == 0 ? null : _asks.First.Value;
			}
		}

		/// <returns> the maxSize </returns>
		public int MaxSize
		{
			get
			{
				return _maxSize;
			}
			set
			{
				this._maxSize = value;
			}
		}

		/// <returns> the securityTradingStatus </returns>
		public SecurityTradingStatusEnum SecurityTradingStatus
		{
			get
			{
				return _securityTradingStatus;
			}
			set
			{
				this._securityTradingStatus = value;
			}
		}

		/// <returns> the bookStatus </returns>
		public BookStatusEnum? BookStatus
		{
			get
			{
				return _bookStatus;
			}
			set
			{
				this._bookStatus = value;
			}
		}


		public string BidCondition
		{
			get
			{
				return _bidCondition;
			}
			set
			{
				this._bidCondition = value;
			}
		}

		public string AskCondition
		{
			get
			{
				return _askCondition;
			}
			set
			{
				this._askCondition = value;
			}
		}




		public bool HasBothSides()
		{
			return !(_asks.Count == 0 || _bids.Count == 0);
		}

		public bool HasBid()
		{
			return !(_bids.Count == 0);
		}

		public bool HasAsk()
		{
			return !(_asks.Count == 0);
		}

		public void RoundPrices()
		{
			foreach (BookEntry newBid in _bids)
			{
				// Rounds in place to 8 decimals, so later exact comparisons in Insert treat nearly
				// equal prices as one level.
				newBid.Price = System.Math.Round(newBid.Price, 8);
			}


			foreach (BookEntry newAsk in _asks)
			{
				newAsk.Price = System.Math.Round(newAsk.Price, 8);
			}
		}


		public void AttachBook(IOrderBook book)
		{
			throw new System.NotSupportedException();
		}

		/// <returns> the bookType </returns>
		public BookTypeEnum BookType
		{
			get
			{
				return _bookType;
			}
			set
			{
				this._bookType = value;
			}
		}
	}

}
