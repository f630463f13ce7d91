/*
 * Represents a request to cancel an existing order, filled in from either an execution report or a
 * new-order message. Both constructors copy the instrument, side, ids, price, quantity and
 * originating agent from the original. ClOrdID is never set here, so the caller must assign it.
 * The response processor (Sender) is marked NonSerialized, so a deserialized cancel has no Sender
 * and needs one set before responses can be routed.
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
	public class OrderCancel : IOrderCancel
    {
		IInstrument			_instrument;
		[NonSerialized]
        IOrderResponseProcessor	_sender;
		string						_originatingAgent;                     
		/// <summary>
		/// Defaults to a fresh Trader so a cancel built with the parameterless constructor still
		/// has a trader. Both copying constructors overwrite it with their argument.
		/// </summary>
		ITrader						_trader = new welvoro.core.com.agent.Trader();	

		#region IOrder interface members

		public OrderCancel()
		{
		}

        /// <summary>
        /// Built from a report: OrderID comes from the report's own OrderID, and Sender and AvgPx
        /// are carried over. VirtualOrderSingle.Cancel copies a non-zero AvgPx onto its report.
        /// </summary>
        public OrderCancel(ITrader trader, IExecutionReport origOrd)
        {
            _trader = trader;
            _instrument = origOrd.Instrument;
            Side = origOrd.Side;
            OrderID = origOrd.OrderID;
            OrigClOrdID = ((IOrder)origOrd).ClOrdID;
            Price = origOrd.Price;
            OrderQty = origOrd.OrderQty;
            Sender = origOrd.Sender;
            OriginatingAgent = origOrd.OriginatingAgent;
            AvgPx = origOrd.AvgPx;
        }

        /// <summary>
        /// Built from a new order: OrderID is filled with the original ClOrdID, the same value as
        /// OrigClOrdID. Sender is not copied, and AvgPx stays 0.
        /// </summary>
        public OrderCancel(ITrader trader, INewOrderSingle origOrd)
        {
            _trader = trader;
            _instrument = origOrd.Instrument;
            Side = origOrd.Side;
            OrderID = ((IOrder)origOrd).ClOrdID;
            OrigClOrdID = ((IOrder)origOrd).ClOrdID;
            Price = origOrd.Price;
            OrderQty = origOrd.OrderQty;
            OriginatingAgent = origOrd.OriginatingAgent;
        }

        public ITrader Trader { get => _trader; set => _trader = value; }

        public SideEnum Side { get; set; }   

		/// <summary>
		/// Neither constructor sets this, so it stays null until the caller assigns the cancel's
		/// own id.
		/// </summary>
		public string ClOrdID { get; set; }    

		public string OrderID { get; set; }    

		public string OrigClOrdID { get; set; } 

		public long TransactTime { get; set; }  

		public double Price { get; set; }  

		public string ManualOrderIndicator { get; set; } 

		public string ManualOrderIndicatorTagNumber { get; set; } 

		public string OriginatorUserId { get; set; }  

		public string ClientID { get; set; } 

		public long OrderQty { get; set; }

		public double AvgPx { get; set; }	 

		public string Product { get; set; }  

		public IInstrument Instrument { get => _instrument; set => _instrument = value; }

		public OrdStatusEnum OrdStatus { get; set; }

		public string ExecBroker { get; set; }

		public IOrderResponseProcessor Sender { get => _sender; set => _sender = value; }

		public string OriginatingAgent
		{  
			get 
			{
                return _originatingAgent;
			}
            set => _originatingAgent = value; 
		}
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
