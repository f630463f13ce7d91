using System;
using C5;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.marketdata;

namespace welvoro.core.com.financial.marketdata
{
	/// <summary>
	/// This class defines a set of static utility methods that operate
	/// on data structures defined in welvoro.model.com.financial.MarketData
	/// </summary>
	public class BookUtilities
	{
		/// <summary>
		/// Tolerance of 1e-10 used when deciding whether an old level lies beyond the worst level
		/// of a full new book.
		/// </summary>
		private static double EPSILON = System.Math.Pow(10.0, -10.0);

		/// <summary>
		///  Returns an order book that represents the change in the
		///  state of orders in a marketplace.  The price of orders is expected
		///  to match across both books, while the size field will be an aggregated
		///  number in the newBook and a net reduction (or increase) amount in the
		///  oldBook.  Thus, if newBook has an order with price P and size S, and oldBook
		///  has an order with price P and size X, we expect X &lt;= S (But, since
		///  we are not sure if an X size order rested in the market yet, we
		///  don't check for this).  So, if X &lt; S, then the returned OrderBookSet.Bids
		///  will have an entry at P for S-X.  If X &gt; S, then the OrderBookSet.Bids
		///  will have an entry at P for S-X, which will be a negative number.  If X=S,
		///  then OrderBookSet.Bids will have an entry at P of 0.
		/// 
		///  The intent here is that, as orders to buy and sell are executed against
		///  a book, the book will be changed appropriately.  The caller can thus
		///  later compare the resulting book to the pre-trade book to understand
		///  what changes should result in the market if the executions are accepted.
		///  Of course, this requires an assumption that the executions will be
		///  accepted, but it at least provides information about what would happen
		///  if they were executed.
		/// </summary>
		public static OrderBookSet DiffBook(IOrderBook newBook, OrderBookSet oldBook, bool ignoreBeyondNumInterestingLevels)
		{
			// The result starts as a copy of the new book, so levels only in the new book keep
			// their full size.
			OrderBookSet result = new OrderBookSet();
			foreach (BookEntry entry in newBook.Bids)
			{
				result.Bids.Add(entry.Price, entry.Size);
			}
			foreach (BookEntry entry in newBook.Asks)
			{
				result.Offers.Add(entry.Price, entry.Size);
			}

			double? worstBid = null;
			double? worstOffer = null;
			// Trimming only applies when a side of the new book is at MaxSize; a shorter side
			// shows every level, so nothing on it is beyond view.
			if (ignoreBeyondNumInterestingLevels)
			{
				if (newBook.Bids.Count == newBook.MaxSize)
				{
					worstBid = ((AMBookEntry)newBook.Bids.Last.Value).Price;
				}
				if (newBook.Asks.Count == newBook.MaxSize)
				{
					worstOffer = ((AMBookEntry)newBook.Asks.Last.Value).Price;
				}
			}

			foreach (C5.KeyValuePair<double, long> entry in oldBook.Bids)
			{
				double price = entry.Key;
				long size = entry.Value;
				// A price in both books gets new minus old, e.g. new 500 and old 200 give 300;
				// equal sizes give 0.
				if (result.Bids.Find(price, out long c))
				{
					result.Bids[price] = c - size;
				}
				else
				{
					// A bid below the worst visible bid of a full book may still rest there
					// unseen, so it is skipped instead of recorded as removed.
					if (ignoreBeyondNumInterestingLevels && worstBid.HasValue && price < worstBid.GetValueOrDefault()-EPSILON && worstBid != null)
					{
						continue;
					}
					// A level only in the old book is reported as a full removal, e.g. old 200
					// gives -200.
					result.Bids[price] = -size;
				}
			}
			foreach (C5.KeyValuePair<double, long> entry in oldBook.Offers)
			{
				double price = entry.Key;
				long size = entry.Value;
				if (result.Offers.Find(price, out long c))
				{
					result.Offers[price] = c - size;
				}
				else
				{
					// Offers are sorted upward, so "beyond view" means priced above the worst
					// visible offer.
					if (ignoreBeyondNumInterestingLevels && worstOffer.HasValue && price > worstOffer.GetValueOrDefault()+EPSILON && worstOffer != null)
					{
						continue;
					}
					result.Offers[price] = -size;
				}
			}

			return result;
		}
	}
}
