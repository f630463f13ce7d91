/*
 * Maps each price on the bid and offer sides to a total size, in price-sorted TreeDictionary maps.
 * One constructor folds an order book's entries into these maps, and AddBookSet adds another set's
 * signed sizes, such as DiffBook's output, onto this one.
 */
using System.Collections.Generic;
using welvoro.core.com.financial.marketdata;
using welvoro.model.com.financial.marketdata;
using C5;


namespace welvoro.core.com.financial.marketdata
{

	public class OrderBookSet
	{
		public TreeDictionary<double, long> Bids = new TreeDictionary<double, long>();
		public TreeDictionary<double, long> Offers = new TreeDictionary<double, long>();

		public OrderBookSet()
		{
		}
		public OrderBookSet(IOrderBook book)
		{
			this.Bids = BuildMapFromOrderBook(book.Bids, Bids);
			this.Offers = BuildMapFromOrderBook(book.Asks, Offers);
		}

		protected TreeDictionary<double, long> BuildMapFromOrderBook(System.Collections.Generic.LinkedList<IBookEntry> book, TreeDictionary<double, long> map)
		{
			// Entries at an identical price are summed: bid entries of 5 and 3 at 100.5 give one
			// key 100.5 with 8.
			foreach (BookEntry entry in book)
			{
				if(map.Find(entry.Price, out long c))
				{
					c += entry.Size;
				}
				else
				{
					c = entry.Size;
				}
				map[entry.Price] = c;
			}
			return map;
		}

		public void AddBookSet(OrderBookSet set)
		{
			AddBookSetSide(set.Bids, this.Bids);
			AddBookSetSide(set.Offers, this.Offers);
		}
		private void AddBookSetSide(TreeDictionary<double, long> newSide, TreeDictionary<double, long> targetSide)
		{
			foreach (C5.KeyValuePair<double, long> entry in newSide)
			{
				if (!targetSide.Find(entry.Key,out long c))
				{
					c = 0;
				}
				c += entry.Value;
				// A level whose total falls to zero or below is removed, so only positive sizes
				// remain; 10 plus -10 deletes the key, and -4 for an absent price leaves it
				// absent.
				if (c <= 0)
				{
					targetSide.Remove(entry.Key);
				}
				else
				{
					targetSide[entry.Key] = c;
				}
			}
		}
	}
}
