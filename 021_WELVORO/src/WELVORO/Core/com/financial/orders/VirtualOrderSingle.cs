/*
 * Simulates an order that keeps its own execution report current as it is filled, replaced or
 * cancelled. The report holds its status, OrderID, OrigClOrdID and leaves quantity. Replace and
 * Cancel succeed only while the report shows NEW, PARTIALLY_FILLED or REPLACED. Otherwise they
 * build a cancel-reject, which GetExecutionReport returns in place of the report from then on.
 * Leaves quantity is always OrderQty minus CumFilledQty, floored at 0, and is written to both the
 * field and the report.
 */
using System;
using welvoro.model.com.agent;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

using ordStatus = welvoro.model.com.financial.orders.enums.OrdStatusEnum;
using cxlRejResponseTo = welvoro.model.com.financial.orders.enums.CxlRejResponseToEnum;
using cxlRejReason = welvoro.model.com.financial.orders.enums.CxlRejReasonEnum;
	
namespace welvoro.core.com.financial.orders
{
	[Serializable]
	public class VirtualOrderSingle : NewOrderSingle, IVirtualOrderSingle
	{
		long										_cumFilledQty;
		long										_leavesQty;
		IExecutionReport					_executionReport;

		ICancelReject							_cancelReject;

		long								_estimatedPiQforFastMe = long.MaxValue / 2;

		/// <summary>
		/// The report must exist before UpdateLeavesQty runs, because SetLeavesQty writes into it.
		/// With nothing filled yet, leaves equals OrderQty. OrderID stays empty until SetOrderID.
		/// </summary>
		public VirtualOrderSingle (INewOrderSingle nos) : base(nos)
		{
			_executionReport = new ExecutionReport ();
			UpdateLeavesQty ();
			_executionReport.Trader = Trader;
			_executionReport.Instrument = Instrument;
			((IOrder)_executionReport).ClOrdID = ClOrdID;
			_executionReport.ExecType = ExecTypeEnum.NEW;
			_executionReport.ExecTransType = ExecTransTypeEnum.NEW;
			_executionReport.OrdStatus = ordStatus.NEW;
			_executionReport.LeavesQty = LeavesQty;
			_executionReport.OrderQty = OrderQty;
			_executionReport.Side = Side;
			_executionReport.TimeInForce = TimeInForce;
			_executionReport.OrdType = OrdType;
			_executionReport.Price = Price;
			_executionReport.LastPx = 0.0d;
			_executionReport.AvgPx = 0.0d;
			_executionReport.CumQty = 0L;
			_executionReport.OrderID = "";
			_executionReport.ExecID = "SimulationID";
			_executionReport.LastShares = 0L;
			_executionReport.Sender = Sender;
			_executionReport.OriginatingAgent = nos.OriginatingAgent;
		}                

		public long CumFilledQty
		{
			get { return _cumFilledQty; }
			// Keeps the report's CumQty and the leaves quantity in step with every change to the
			// filled amount.
			set
			{
				_cumFilledQty = value;
				_executionReport.CumQty = _cumFilledQty;
				UpdateLeavesQty();
			}
		}

		public long LeavesQty
		{
			get { return _leavesQty; }
		}

		public IExecutionReport ExecutionReport 
		{
			get{ return _executionReport;}
			set{ _executionReport = value;}    
		}                                                                     

		public ICancelReject CancelReject
		{
			get {return _cancelReject;}
			set {_cancelReject = value;}
		} 

		public long EstimatedPIQforFastME
		{
			get {return _estimatedPiQforFastMe;}
			set {_estimatedPiQforFastMe = value;}
		}

		public bool IsLive()
		{
			return  _executionReport.OrdStatus == ordStatus.NEW || 
							_executionReport.OrdStatus == ordStatus.PARTIALLY_FILLED ||
							_executionReport.OrdStatus == ordStatus.REPLACED;
		}

		public string GetOrderID()
		{
			return _executionReport.OrderID;
		}

		public void SetOrderID(string orderId)
		{
			_executionReport.OrderID = orderId;  
		}

		/// <summary>
		/// SetClOrdID shifts the current id into OrigClOrdID. SetOrderQty recomputes leaves against
		/// what is already filled: an order of 100 with 40 filled, replaced to 60, has 20 left. The
		/// status goes back to NEW, so the order stays live.
		/// </summary>
		public bool Replace(IOrderReplace or)
		{       
			if (IsLive())
			{                                                                  
				SetClOrdID (or.ClOrdID);
				SetOrderQty (or.OrderQty);
				Price = or.Price;
				_executionReport.Price = Price;

				_executionReport.LastShares = 0L;
				_executionReport.LastPx = 0.0d;
				_executionReport.ExecType = ExecTypeEnum.REPLACE;
				_executionReport.ExecTransType = ExecTransTypeEnum.NEW;
				_executionReport.OrdStatus = ordStatus.NEW;
				return true;
			}                                                                 
			else
			{
				SetCancelReject (or);
				return false;
			}
		}

		/// <summary>
		/// On success, leaves drops to 0 and the status becomes CANCELED, so a later Cancel or
		/// Replace is rejected.
		/// </summary>
		public bool Cancel(IOrderCancel oc)
		{
			if (IsLive())
			{
				SetClOrdID(oc.ClOrdID);
				_executionReport.ExecType = ExecTypeEnum.CANCEL;
				_executionReport.ExecTransType = ExecTransTypeEnum.NEW;
				_executionReport.OrdStatus = ordStatus.CANCELED;
				SetLeavesQty (0);
				// A non-zero AvgPx on the cancel overwrites the report's average fill price. It is 0
				// unless the cancel was built from a report.
				if (oc.AvgPx != 0.0d)
					_executionReport.AvgPx = oc.AvgPx;
				_executionReport.LastPx = 0.0d;
				_executionReport.LastShares = 0L;
				return true;
			}
			else
			{
				SetCancelReject (oc);
				return false;
			}
		}

		/// <summary>
		/// The fill is capped at the remaining quantity, and the average is reweighted. For
		/// example, 40 filled at 10 plus 20 at 13 gives (400 + 260) / 60 = 11. CumFilledQty's
		/// setter refreshes leaves before the status is chosen.
		/// </summary>
		public void AddFill (double price, long qty)
		{
			if (qty > LeavesQty)
				qty = LeavesQty;
			double lastAvgPx = _executionReport.AvgPx * CumFilledQty;
			CumFilledQty +=  qty;
			lastAvgPx += price * qty;
			_executionReport.AvgPx = lastAvgPx / CumFilledQty;
			_executionReport.LastPx = price;
			_executionReport.LastShares = qty;
			_executionReport.ExecType = ExecTypeEnum.FILL;
			if (LeavesQty == 0)
				_executionReport.OrdStatus = ordStatus.FILLED;
			else
				_executionReport.OrdStatus = ordStatus.PARTIALLY_FILLED;  
		}

		/// <summary>
		/// Once a reject has been stored, it keeps being returned instead of the report until
		/// CancelReject is set back to null. Callers get a clone, not the stored object.
		/// </summary>
		public object GetExecutionReport()
		{
			if (_cancelReject != null)
				return _cancelReject.Clone();
			return _executionReport.Clone ();
		}

		/// <summary>
		/// Builds a cancel reject with reason UNKNOWN_ORDER and status NEW whatever the real state
		/// was. A null trader gives a null account instead of throwing.
		/// </summary>
		public void SetCancelReject (IOrderCancel oc)
		{
			_cancelReject = new CancelReject 
			{                          
				Instrument = oc.Instrument,
				Account = oc.Trader?.Account,
				ClOrdID = oc.ClOrdID,                
				OrigClOrdID = oc.OrigClOrdID,       
				OrderID = oc.OrderID,            
				CxlRejResponseTo = cxlRejResponseTo.ORDER_CANCEL_REJECT,
				CxlRejReason = cxlRejReason.UNKNOWN_ORDER,
				OrdStatus = ordStatus.NEW,       
				Sender = oc.Sender,
				Text = "Cancel rejected",
				OriginatingAgent = oc.OriginatingAgent
			};
		}

		/// <summary>
		/// Same as the cancel overload, but marked as a replace reject.
		/// </summary>
		public void SetCancelReject (IOrderReplace or)
		{
			_cancelReject = new CancelReject 
			{                          
				Instrument = or.Instrument,
				Account = or.Trader?.Account,
				ClOrdID = or.ClOrdID,                
				OrigClOrdID = or.OrigClOrdID,       
				OrderID = or.OrderID,            
				CxlRejResponseTo = cxlRejResponseTo.ORDER_REPLACE_REJECT,
				CxlRejReason = cxlRejReason.UNKNOWN_ORDER,
				OrdStatus = ordStatus.NEW,       
				Sender = or.Sender,
				Text = "Replace rejected",
				OriginatingAgent = or.OriginatingAgent
			};
		}

		protected void UpdateLeavesQty ()
		{
			SetLeavesQty (OrderQty - CumFilledQty);
		}

		/// <summary>
		/// A negative result, such as after a quantity is cut below what is already filled, is
		/// stored as 0.
		/// </summary>
		protected void SetLeavesQty (long newLeavesQty)
		{
			if (newLeavesQty <= 0)
			{
				newLeavesQty = 0;
			}
			_executionReport.LeavesQty = newLeavesQty;
			_leavesQty = newLeavesQty;          
		}

		/// <summary>
		/// The base update must run first so that UpdateLeavesQty reads the new quantity.
		/// </summary>
		public override void SetOrderQty (long orderQty)
		{
			base.SetOrderQty (orderQty);
			UpdateLeavesQty ();
			_executionReport.OrderQty = orderQty;
		}

		/// <summary>
		/// The current ClOrdID is saved as the report's OrigClOrdID before the base changes it. In
		/// the opposite order, both would hold the new id.
		/// </summary>
		public override void SetClOrdID (string clOrdID)
		{
			((IOrder)_executionReport).OrigClOrdID = ClOrdID;
			((IOrder)_executionReport).ClOrdID = clOrdID;
			base.SetClOrdID (clOrdID);
		}

		/// <summary>
		/// Read from the report, which SetClOrdID keeps updated.
		/// </summary>
		public override string OrigClOrdID
		{
			get {return ((IOrder)_executionReport).OrigClOrdID;}
		}

		public override string ToString()
		{
			return OriginatingAgent + "\t" + Instrument.UniqueId + "\tClOrdId: "+ClOrdID + "\tOrigOrdId: "+OrigClOrdID+ "\tOrdId: "+OrderID+ "\tOrdStatus: "+OrdStatus + 
											"\tOrderQty: "+OrderQty + "\tPrice: "+Price;
		}

	}                
}
