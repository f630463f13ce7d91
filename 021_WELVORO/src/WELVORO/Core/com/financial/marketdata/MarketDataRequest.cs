/*
 * Holds the parameters of a market-data request as plain settable values, plus two lists naming
 * the entry types and instruments asked for. The constructors only seed the instrument list and,
 * optionally, depth and the aggregated flag; every other value keeps its type's default, such as
 * null strings and zero numbers, until a setter assigns it.
 */
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.marketdata.enums;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.financial.marketdata
{
	[System.Serializable]
	public class MarketDataRequest : welvoro.model.com.financial.marketdata.IMarketDataRequest
	{
		private string _mdReqId;
		private SubscriptionRequestTypeEnum _subscriptionRequestType;
		private int _marketDepth;
		private MDUpdateTypeEnum _mdUpdateType;
		private bool _aggregatedBook;
		private string _deliverToCompId;
		private string _product;
		private string _currency;
		private string _requestLayers;
		private string _tenorValue;
		private int _orderQty;

		/// <summary>
		/// Both lists start empty rather than null, so callers can add to them at once, and the
		/// instrument constructors depend on that.
		/// </summary>
		private System.Collections.Generic.List<MDEntryTypeEnum> _mdEntryTypeList = new System.Collections.Generic.List<MDEntryTypeEnum>();
		private System.Collections.Generic.List<IInstrument> _instrumentList = new System.Collections.Generic.List<IInstrument>();

		public MarketDataRequest()
		{
		}

		/// <summary>
		/// The instrument becomes the list's only element; MarketDepth stays 0 and AggregatedBook
		/// stays false.
		/// </summary>
		public MarketDataRequest(IInstrument instrument)
		{
			_instrumentList.Add(instrument);
		}

		public MarketDataRequest(IInstrument instrument, int marketDepth, bool aggregated)
		{
			_instrumentList.Add(instrument);
			_marketDepth = marketDepth;
			_aggregatedBook = aggregated;
		}

		public string MDReqID
		{
			get
			{
				return _mdReqId;
			}
			set
			{
				_mdReqId = value;
			}
		}

		public SubscriptionRequestTypeEnum SubscriptionRequestType
		{
			get
			{
				return _subscriptionRequestType;
			}
			set
			{
				_subscriptionRequestType = value;
			}
		}


		public int MarketDepth
		{
			get
			{
				return _marketDepth;
			}
			set
			{
				_marketDepth = value;
			}
		}

		public MDUpdateTypeEnum MDUpdateType
		{
			get
			{
				return _mdUpdateType;
			}
			set
			{
				_mdUpdateType = value;
			}
		}

		public bool AggregatedBook
		{
			get
			{
				return _aggregatedBook;
			}
			set
			{
				_aggregatedBook = value;
			}
		}

		public string DeliverToCompID
		{
			get
			{
				return _deliverToCompId;
			}
			set
			{
				_deliverToCompId = value;
			}
		}

		public string Product
		{
			get
			{
				return this._product;
			}
			set
			{
				_product = value;
			}
		}

		public string Currency
		{
			get
			{
				return this._currency;
			}
			set
			{
				_currency = value;
			}
		}

		public string RequestLayers
		{
			get
			{
				return this._requestLayers;
			}
			set
			{
				_requestLayers = value;
			}
		}

		public string TenorValue
		{
			get
			{
				return this._tenorValue;
			}
			set
			{
				_tenorValue = value;
			}
		}

		public int OrderQty
		{
			get
			{
				return this._orderQty;
			}
			set
			{
				_orderQty = value;
			}
		}


		/// <summary>
		/// The getter hands out the live list rather than a copy, so adding to it changes this
		/// request; the setter replaces the list with the caller's, which may be null.
		/// </summary>
		public System.Collections.Generic.List<MDEntryTypeEnum> MdEntryTypeList
		{
			get
			{
				return _mdEntryTypeList;
			}
			set
			{
				_mdEntryTypeList = value;
			}
		}

		/// <summary>
		/// The same live-reference behaviour applies here: replacing the list discards any
		/// instrument a constructor added.
		/// </summary>
		public System.Collections.Generic.List<IInstrument> InstrumentList
		{
			get
			{
				return _instrumentList;
			}
			set
			{
				_instrumentList = value;
			}
		}
	}
}
