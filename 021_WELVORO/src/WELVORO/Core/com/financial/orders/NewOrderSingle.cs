/*
 * Serves as a mutable new-order message. It has plain properties for order terms (side, type,
 * quantity, price, time in force) and for security description strings, with protected backing
 * fields that subclasses can use directly. Three constructors build it empty, from explicit terms
 * with or without a response processor, or by copying selected fields from another
 * INewOrderSingle. The response processor is excluded from serialization, so a deserialized order
 * has a null Sender. Quantity can be written through OrderQty, the explicit
 * INewOrderSingle.OrderQty and SetOrderQty, and all three land in the same field.
 */
using welvoro.model.com.financial.orders;
using welvoro.model.com.agent;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.securities;
using welvoro.model.com.financial.securities.enums;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.api.com.financial.marketdata;
using welvoro.core.com.financial.securities;
using welvoro.core.com.agent;

namespace welvoro.core.com.financial.orders
{
    [Serializable]
    public class NewOrderSingle : INewOrderSingle, IOrder, IOrderAction
    {
        [NonSerialized]
        protected IOrderResponseProcessor _sender;
        protected string _clOrdId;
        protected string _origClOrdId;
        protected long _transactTime;
        protected long _orderQty;
        protected string _orderId;
        protected double _price;
        protected double _stopPx;
        protected long _priceTicks;
        protected TimeInForceEnum _timeInForce;
        protected string _execId;
        protected string _text;
        protected string _symbol;
        protected string _securityType;
        protected string _securityExchange;
        protected string _maturityMonthYear;
        protected string _maturityDay;
        protected string _putOrCall;
        protected string _strikePrice;
        protected string _optAttribute;
        protected string _securityId;

        protected string _securityDesc;
        protected string _securityAltId;

        protected string _legSide;
        protected string _ratioQty;

        protected int _cancelRejectCount;
        protected string _manualOrderIndicator;
        protected string _selfMatchPreventionId;
        /// <summary>
        /// Unlike most fields these two are private, so subclasses reach them only through MinQty
        /// and OriginatingAgent.
        /// </summary>
        private long _minQty;
        private string _originatingAgent;


        /// <summary>
        /// These defaults give the parameterless constructor a non-null instrument and trader; the
        /// other constructors overwrite both.
        /// </summary>
        protected IInstrument _instrument = new Instrument();
        protected ITrader _trader = new Trader();

        public NewOrderSingle()
        {
        }
        /// <summary>
        /// Chains to the full constructor with a null sender.
        /// </summary>
        public NewOrderSingle(IInstrument instrument, ITrader trader, SideEnum side, OrdTypeEnum ordType, long orderQty,
              double price, long priceTicks, TimeInForceEnum timeInForce,
             string originatingAgent) : this(instrument, trader, side, ordType, orderQty, price, priceTicks, timeInForce, null, originatingAgent)
        { }

        /// <summary>
        /// Sets the terms through the public properties; ClOrdID, OrderID, StopPx and the security
        /// strings stay unset.
        /// </summary>
        public NewOrderSingle(IInstrument instrument, ITrader trader, SideEnum side, OrdTypeEnum ordType, long orderQty,
              double price, long priceTicks, TimeInForceEnum timeInForce,
            IOrderResponseProcessor sender, string originatingAgent)
        {

            _instrument = instrument;
            _trader = trader;
            Side = side;
            OrdType = ordType;
            OrderQty = orderQty;

            Price = price;
            PriceTicks = priceTicks;
            TimeInForce = timeInForce;
            Sender = sender;
            OriginatingAgent = originatingAgent;
        }

        /// <summary>
        /// Copies only identity, terms, timing, the self-match ID, the sender and the originating
        /// agent. OrigClOrdID, OrderID, ExecId, PriceTicks, MinQty, OrdStatus, MatchingType,
        /// ExecStrategy, CancelRejectCount and the security description strings keep their
        /// defaults. Instrument and trader are assigned from the source rather than rebuilt.
        /// </summary>
        public NewOrderSingle(INewOrderSingle nos)
        {
            _instrument = nos.Instrument;
            _trader = nos.Trader;
            ClOrdID = nos.ClOrdID;
            ManualOrderIndicator = nos.ManualOrderIndicator;

            Side = nos.Side;
            OrderQty = nos.OrderQty;
            OrdType = nos.OrdType;
            Price = nos.Price;
            StopPx = nos.StopPx;
            TimeInForce = nos.TimeInForce;
            TransactTime = nos.TransactTime;
            SelfMatchPreventionId = nos.SelfMatchPreventionId;
            Sender = nos.Sender;
            OriginatingAgent = nos.OriginatingAgent;
        }

        /// <summary>
        /// The setter writes the field directly, so an override of SetClOrdID is not invoked when
        /// ClOrdID is assigned.
        /// </summary>
        public string ClOrdID
        {
            get
            {
                return _clOrdId;
            }

            set
            {
                _clOrdId = value;
            }
        }

        /// <summary>
        /// Virtual, so a subclass can change how the original ID is stored or read.
        /// </summary>
        public virtual string OrigClOrdID
        {
            get
            {
                return _origClOrdId;
            }
            set
            {
                _origClOrdId = value;
            }
        }

        public string ExecId
        {
            get
            {
                return _execId;
            }
            set
            {
                _execId = value;
            }
        }

        public long TransactTime
        {
            get
            {
                return _transactTime;
            }
            set
            {
                _transactTime = value;
            }
        }

        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value;
            }
        }

        public string Symbol
        {
            get
            {
                return _symbol;
            }
            set
            {
                _symbol = value;
            }
        }

        public string SecurityType
        {
            get
            {
                return _securityType;
            }
            set
            {
                _securityType = value;
            }
        }

        public string SecurityExchange
        {
            get
            {
                return _securityExchange;
            }
            set
            {
                _securityExchange = value;
            }
        }

        public string MaturityMonthYear
        {
            get
            {
                return _maturityMonthYear;
            }
            set
            {
                _maturityMonthYear = value;
            }
        }

        public string MaturityDay
        {
            get
            {
                return _maturityDay;
            }
            set
            {
                _maturityDay = value;
            }
        }

        public string PutOrCall
        {
            get
            {
                return _putOrCall;
            }
            set
            {
                _putOrCall = value;
            }
        }

        public string StrikePrice
        {
            get
            {
                return _strikePrice;
            }
            set
            {
                _strikePrice = value;
            }
        }

        public string OptAttribute
        {
            get
            {
                return _optAttribute;
            }
            set
            {
                _optAttribute = value;
            }
        }

        public string SecurityId
        {
            get
            {
                return _securityId;
            }
            set
            {
                _securityId = value;
            }
        }

        public string SecurityDesc
        {
            get
            {
                return _securityDesc;
            }
            set
            {
                _securityDesc = value;
            }
        }

        public string SecurityAltId
        {
            get
            {
                return _securityAltId;
            }
            set
            {
                _securityAltId = value;
            }
        }

        public string LegSide
        {
            get
            {
                return _legSide;
            }
            set
            {
                _legSide = value;
            }
        }

        public string RatioQty
        {
            get
            {
                return _ratioQty;
            }
            set
            {
                _ratioQty = value;
            }
        }

        /// <summary>
        /// Only stored here; nothing in this class increments it.
        /// </summary>
        public int CancelRejectCount
        {
            get
            {
                return _cancelRejectCount;
            }
            set
            {
                _cancelRejectCount = value;
            }
        }

        public string ManualOrderIndicator
        {
            get
            {
                return _manualOrderIndicator;
            }
            set
            {
                _manualOrderIndicator = value;
            }
        }

        public string SelfMatchPreventionId
        {
            get
            {
                return _selfMatchPreventionId;
            }
            set
            {
                _selfMatchPreventionId = value;
            }
        }

        /// <summary>
        /// Writes the same field as OrderQty; a subclass override changes only this route, not the
        /// property setters.
        /// </summary>
        public virtual void SetOrderQty(long qty)
        {
            _orderQty = qty;
        }

        public virtual void SetClOrdID(string clOrdID)
        {
            _clOrdId = clOrdID;
        }

        public string OriginatingAgent
        {
            get
            {
                return _originatingAgent;
            }

            set
            {
                _originatingAgent = value;
            }
        }

        public string OrderID
        {
            get
            {
                return _orderId;
            }

            set
            {
                _orderId = value;
            }
        }

        public long OrderQty
        {
            get
            {
                return _orderQty;
            }

            set
            {
                _orderQty = value;
            }
        }

        public long MinQty
        {
            get
            {
                return _minQty;
            }

            set
            {
                _minQty = value;
            }
        }

        /// <summary>
        /// Price is a double while PriceTicks holds a separate integer tick count, and the setters
        /// do not keep the two in sync.
        /// </summary>
        public double Price
        {
            get
            {
                return _price;
            }

            set
            {
                _price = value;
            }
        }

        public double StopPx
        {
            get
            {
                return _stopPx;
            }

            set
            {
                _stopPx = value;
            }
        }

        public long PriceTicks
        {
            get
            {
                return _priceTicks;
            }

            set
            {
                _priceTicks = value;
            }
        }

        public TimeInForceEnum TimeInForce
        {
            get
            {
                return _timeInForce;
            }

            set
            {
                _timeInForce = value;
            }
        }

        /// <summary>
        /// Explicit implementation for callers holding the INewOrderSingle type. It shares
        /// _orderQty with the public OrderQty, so both views return the same value.
        /// </summary>
        long INewOrderSingle.OrderQty
        {
            get
            {
                return _orderQty;
            }

            set
            {
                _orderQty = value;
            }
        }

        public IInstrument Instrument
        {
            get
            {
                return _instrument;
            }

            set
            {
                _instrument = value;
            }
        }

        /// <summary>
        /// OrdStatus, Side, OrdType, MatchingType and ExecStrategy are auto-properties without a
        /// protected field, so subclasses must go through the properties.
        /// </summary>
        public OrdStatusEnum OrdStatus { get; set; }

        public IOrderResponseProcessor Sender
        {
            get
            {
                return this._sender;
            }

            set
            {
                this._sender = value;
            }
        }

        public ITrader Trader
        {
            get
            {
                return _trader;
            }

            set
            {
                _trader = value;
            }
        }

        public SideEnum Side { get; set; }
        public OrdTypeEnum OrdType { get; set; }
        public MatchingTypeEnum MatchingType { get; set; }
        public string ExecStrategy { get; set; }
    }
}
