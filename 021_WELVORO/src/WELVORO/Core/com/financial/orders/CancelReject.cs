/*
 * Holds the fields of a cancel or replace rejection sent back for an order, with a field-by-field
 * copy and a tab-separated one-line text form for logs. The object is marked serializable, but the
 * response-processor reference is excluded from serialization.
 */
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.enums;

namespace welvoro.core.com.financial.orders;

[Serializable]
public class CancelReject: ICancelReject
{
    private IInstrument _instrument;
    /// <summary>
    /// Excluded from serialization, so a deserialized reject has a null Sender until one is
    /// assigned again.
    /// </summary>
    [NonSerialized]
    private IOrderResponseProcessor _sender;
    private string _originatingAgent;
    public string OrigClOrdID { get; set; }
    public string OrderID { get; set; }
    public string SecondaryOrderID { get; set; }
    public string Account { get; set; }
    public string Text { get; set; }
    public string ExecID { get; set; }
    public string ManualOrderIndicator { get; set; }
    public string SelfMatchingPreventionId { get; set; }

    public string OriginatingAgent
    {
        get => _originatingAgent;
        set => _originatingAgent = value;
    }

    public IInstrument Instrument { get => _instrument;
        set => _instrument = value;
    }

    public OrdStatusEnum OrdStatus { get; set; }
    public IOrderResponseProcessor Sender { get => _sender;
        set => _sender = value;
    }
    public CxlRejReasonEnum CxlRejReason { get; set; }
    public CxlRejResponseToEnum CxlRejResponseTo { get; set; }
    public long TransactTime { get; set; }
    public string ClOrdID { get; set; }
    /// <summary>
    /// The copy is shallow: Instrument and Sender are assigned by reference, so the clone shares
    /// those objects with this reject.
    /// </summary>
    public ICancelReject Clone()
    {
        return new CancelReject()
        {
            Account = Account,
            ClOrdID = ClOrdID,
            CxlRejReason = CxlRejReason,
            CxlRejResponseTo = CxlRejResponseTo,
            ExecID = ExecID,
            Instrument = Instrument,
            OrderID = OrderID,
            OrdStatus = OrdStatus,
            OrigClOrdID = OrigClOrdID,
            SecondaryOrderID = SecondaryOrderID,
            Text = Text,
            TransactTime = TransactTime,
            Sender = Sender, 
            OriginatingAgent = OriginatingAgent
        };
    }

    /// <summary>
    /// Instrument is dereferenced for UniqueId, so calling this with a null Instrument throws a
    /// NullReferenceException.
    /// </summary>
    public override string ToString()
    {
        return TransactTime + "\t" +  _originatingAgent+ "\t" + Instrument.UniqueId + "\tClOrdId: " + ClOrdID + "\tOrigOrdId: " + OrigClOrdID + "\tOrdId: " + OrderID + "\tOrdStatus: " + OrdStatus +
               "\tRejectReason: " + CxlRejReason + "\tRejectResponse: " + CxlRejResponseTo;
    }
}
