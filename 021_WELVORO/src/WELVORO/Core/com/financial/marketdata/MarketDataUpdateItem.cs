/*
 * Carries one entry of a market-data update as settable properties with no validation.
 * OrderBook.Insert builds a book entry from its price, size, order count, minimum quantity and id,
 * and ignores the item when QuoteCondition is set to anything other than "A".
 */
using System;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.marketdata.enums;

namespace welvoro.core.com.financial.marketdata
{
	[System.Serializable]
	public class MarketDataUpdateItem : welvoro.model.com.financial.marketdata.IMarketDataUpdateItem
	{
		/// <returns> the mDUpdateAction </returns>
		public MDUpdateActionEnum MDUpdateAction
		{
			get;set;
		}

		/// <returns> the mDEntryType </returns>
		public MDEntryTypeEnum MDEntryType
		{
			get;set;
		}
		/// <returns> the mDEntryPx </returns>
		public double MDEntryPx
		{
			get;set;
		}

		public long MDEntrySize
		{
			get;set;
		}

		public long MinQty
		{
			get;set;
		}

		public string MDEntryID
		{
			get;set;
		}

		public int NumberOfOrders
		{
			get;set;
		}

		public string MDEntryOriginator
		{
			get;set;
		}
		public string Currency
		{
			get;set;
		}
		public string QuoteCondition
		{
			get;set;
		}
		public SideEnum Side
		{
			get;set;
		}
		public int MDEntryPositionNo
		{
			get;set;
		}

		public bool ImpliedTrade
		{
			get;set;
		}
	}
}
