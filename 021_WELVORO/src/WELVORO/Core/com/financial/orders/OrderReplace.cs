/*
 * Represents a request to change an existing order's quantity, built from its latest execution
 * report. It copies side, order type, price, stop price, time in force, OrderID and the self-match
 * id unchanged. PrevOrderQty keeps the quantity being replaced. The response processor (Sender) is
 * NonSerialized, and ClOrdID is left for the caller to assign.
 */
using System;
using welvoro.model.com.agent;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.financial.orders
{
	[Serializable]
	public class OrderReplace : IOrderReplace
	{
		IInstrument			_instrument;
		/// <summary>
		/// Has no default value, so it is null after the parameterless constructor.
		/// </summary>
		ITrader							_trader;
		[NonSerialized]
        IOrderResponseProcessor	_sender;
		string						_originatingAgent;                     
		#region IOrder interface members

		public OrderReplace()
		{
		}

		/// <summary>
		/// Only the quantity changes: for a report of 100 and newQty 60, PrevOrderQty is 100 and
		/// OrderQty is 60. The report's ClOrdID becomes OrigClOrdID.
		/// </summary>
		public OrderReplace(ITrader trader, IExecutionReport origOrd, long newQty)
		{
			_trader = trader;	
			_instrument = origOrd.Instrument;
			OrigClOrdID = ((IOrder)origOrd).ClOrdID;
			Side = origOrd.Side;
			OrdType	= origOrd.OrdType;
			PrevOrderQty = origOrd.OrderQty;
			OrderQty = newQty;
			Price = origOrd.Price;
			StopPx = origOrd.StopPx;
			TimeInForce = origOrd.TimeInForce;
			OrderID = origOrd.OrderID;
			Sender = origOrd.Sender;
			SelfMatchPreventionID = origOrd.SelfMatchPreventionID;
			OriginatingAgent = origOrd.OriginatingAgent;
		}

		public string OrigClOrdID { get; set; }

		public double Price { get; set; } 

		public long OrderQty { get; set; } 

		public long PrevOrderQty { get; set; }	

		public double StopPx { get; set; } 

		public string ManualOrderIndicator { get; set; } 

		public string SelfMatchPreventionID { get; set; } 

		/// <summary>
		/// Not set by the constructor.
		/// </summary>
		public string Currency { get; set; } 
		public string OriginatingAgent
		{  
			get => _originatingAgent;
            set => _originatingAgent = value; 
		}

		public IInstrument Instrument { get => _instrument; set => _instrument = value; }

		public OrdStatusEnum OrdStatus { get; set; }

		public ITrader Trader { get => _trader; set => _trader = value; }

		public TimeInForceEnum TimeInForce { get; set; }

		public SideEnum Side { get; set; }

		public OrdTypeEnum OrdType { get; set; }

		public long TransactTime { get; set; }	

		/// <summary>
		/// Left unset by the constructor; the replace's new id must be assigned before it is sent.
		/// </summary>
		public string ClOrdID { get; set; }	

		public string OrderID { get; set; }

		public IOrderResponseProcessor Sender { get => _sender; set => _sender = value; }

		#endregion
		/// <summary>
		/// Instrument must be non-null, because UniqueId is read from it.
		/// </summary>
		public override string ToString()
		{
			return OriginatingAgent + "\t" + Instrument.UniqueId + "\tClOrdId: "+ClOrdID + "\tOrigOrdId: "+OrigClOrdID+ "\tOrdId: "+OrderID+ "\tOrdStatus: "+OrdStatus + 
											"\tOrderQty: "+OrderQty + "\tPrice: "+Price;
		}
	}
}
