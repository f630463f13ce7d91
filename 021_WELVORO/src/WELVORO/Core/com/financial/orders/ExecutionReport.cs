/*
 * Carries one execution report for an order: identifiers, status, side, quantities, prices, fill
 * figures and security description fields. Most values are plain get/set properties, some backed
 * by explicit fields. The class offers ordering of reports by TransactTime, a readable summary and
 * a shallow copy. It is serializable except for the Sender reference. A freshly built report
 * already has a new Instrument, a new Trader and LIMIT as its order type, so these are non-null
 * and set until replaced.
 */
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.enums;

using welvoro.model.com.agent;
using welvoro.model.com.financial.securities.enums;

namespace welvoro.core.com.financial.orders;

///<summary>
///Implementation of IExecutionReport.
///If you need to create an IExecutionReport, for example for testing purposes, please consider using this class.
///</summary>
[Serializable]
public class ExecutionReport : IExecutionReport
{
    /// <summary>
    /// Starts with a new Instrument so Instrument is non-null on a new report; Clone and callers
    /// may replace it with a shared instance.
    /// </summary>
    protected IInstrument _instrument = new core.com.financial.securities.Instrument();
    /// <summary>
    /// A new Trader is likewise created per report and replaced when Trader is assigned.
    /// </summary>
    private ITrader _trader = new core.com.agent.Trader();
    /// <summary>
    /// LIMIT is the order type a report has until OrdType is set.
    /// </summary>
    private OrdTypeEnum _ordType = OrdTypeEnum.LIMIT;
    private OrdStatusEnum _ordStatus;
    private long _orderQty;
    private double _price;
    private long _lastShares;
    private double _lastPx;
    private double _stopPx;
    private long _leavesQty;
    private long _cumQty;
    private double _avgPx;
    /// <summary>
    /// Excluded from serialization, so Sender is null after a report is deserialized.
    /// </summary>
    [NonSerialized]
    private IOrderResponseProcessor _sender;
    private string _orderId;
    private string _originatingAgent;
    public string ClOrdID { get; set; }
    public string OrigClOrdID { get; set; }

    public IInstrument Instrument { get => _instrument;
        set => _instrument = value;
    }

    public ITrader Trader { get => _trader;
        set => _trader = value;
    }

    public ExecTransTypeEnum ExecTransType { get; set; }
    public OrdStatusEnum OrdStatus { get => _ordStatus;
        set => _ordStatus = value;
    }

    public ExecTypeEnum ExecType { get; set; }
    public SideEnum Side { get; set; }
    public string OrderID { get => _orderId;
        set => _orderId = value;
    }

    public IOrderResponseProcessor Sender { get => _sender;
        set => _sender = value;
    }

    public long OrderQty { get => _orderQty;
        set => _orderQty = value;
    }

    public OrdTypeEnum OrdType { get => _ordType;
        set => _ordType = value;
    }

    public double Price { get => _price;
        set => _price = value;
    }

    public long LastShares { get => _lastShares;
        set => _lastShares = value;
    }

    public double LastPx { get => _lastPx;
        set => _lastPx = value;
    }

    public double StopPx { get => _stopPx;
        set => _stopPx = value;
    }

    public long LeavesQty { get => _leavesQty;
        set => _leavesQty = value;
    }

    public long CumQty { get => _cumQty;
        set => _cumQty = value;
    }

    public double AvgPx { get => _avgPx;
        set => _avgPx = value;
    }

    public TimeInForceEnum TimeInForce { get; set; }
    public OrdRejReasonEnum OrdRejReason { get; set; }
    public MatchingTypeEnum MatchingType { get; set; }
    public string ExecAgent { get; set; }
    public string ExecID { get; set; }
    public long TransactTime { get; set; }
    public string Text { get; set; }
    public string Symbol { get; set; }
    public string SecurityType { get; set; }
    public string SecurityExchange { get; set; }
    public string MaturityMonthYear { get; set; }
    public string MaturityDay { get; set; }
    public string PutOrCall { get; set; }
    public string StrikePrice { get; set; }
    public string OptAttribute { get; set; }
    public string SecurityId { get; set; }
    public string SecurityDesc { get; set; }
    public string SecurityAltId { get; set; }
    public string LegSide { get; set; }
    public string RatioQty { get; set; }
    public int CancelRejectCount { get; set; }
    public string ManualOrderIndicator { get; set; }
    public string SelfMatchPreventionID { get; set; }

    public string OriginatingAgent
    {
        get => _originatingAgent;
        set => _originatingAgent = value;
    }

    /// <summary>
    /// Compares the execution timestamp of two ExecutionReport objects. For example, this method can be used to
    /// sort a list of execution reports based on their timestamps. 
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public int CompareTo(IExecutionReport other)
    {
        // Returns only -1, 0 or 1, from the sign of the time difference; for example TransactTime
        // 100 against 250 gives Math.Sign(-150) = -1, so this report sorts first. other must be
        // non-null.
        return Math.Sign(TransactTime - other.TransactTime);
    }

    /// <summary>
    /// Instrument is interpolated through its own ToString; the security description fields,
    /// StopPx, AvgPx and Text are not part of this text.
    /// </summary>
    public override string ToString()
    {
        return $"ClOrdID: {ClOrdID}, OrigClOrdID: {OrigClOrdID}, Instrument: {Instrument}, OrdStatus: {OrdStatus}," +
               $" ExecType: {ExecType}, Side: {Side}, OrderID: {OrderID}, OrderQty: {OrderQty}, OrdType: {OrdType}," +
               $" Price: {Price}, LastShares: {LastShares}, LastPx: {LastPx}, LeavesQty: {LeavesQty}, CumQty: {CumQty}," +
               $" TimeInForce: {TimeInForce}, ExecAgent: {ExecAgent}, TransactTime: {TransactTime}";
    }

    /// <summary>
    /// Shallow copy: Instrument, Trader and Sender are assigned by reference, so the Instrument and
    /// Trader created by the new object's field initializers are replaced by this report's
    /// instances.
    /// </summary>
    public IExecutionReport Clone()
    {
        return new ExecutionReport()
        {
            AvgPx = AvgPx,
            ClOrdID = ClOrdID,
            CumQty = CumQty,
            ExecID = ExecID,
            ExecTransType = ExecTransType,
            ExecType = ExecType,
            Instrument = Instrument,
            LastPx = LastPx,
            LastShares = LastShares,
            LeavesQty = LeavesQty,
            MatchingType = MatchingType,
            OrderID = OrderID,
            OrderQty = OrderQty,
            OrdRejReason = OrdRejReason,
            OrdStatus = OrdStatus,
            OrdType = OrdType,
            OrigClOrdID = OrigClOrdID,
            Price = Price,
            Side = Side,
            StopPx = StopPx,
            Text = Text,
            TimeInForce = TimeInForce,
            Trader = Trader,
            TransactTime = TransactTime,
            Sender = Sender,
            SelfMatchPreventionID = SelfMatchPreventionID,
            OriginatingAgent = OriginatingAgent
        };
    }
}
