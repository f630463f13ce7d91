/*
 * Collects the order actions and market events for one instrument into a single serializable
 * batch. Cancels, replaces, new orders and market events are kept in four separate lists. Each Add
 * method appends to its list and bumps a shared entry counter, which IsEmpty reads instead of the
 * lists.
 */
using welvoro.model.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.securities.enums;

namespace welvoro.core.com.financial.orders
{
    [Serializable]
    public class OrderBatch : IOrderBatch, IOrder
    {
        private string _clOrdId;
        private string _origClOrdId;
        private IInstrument _instrument;
        private OrdStatusEnum _ordStatus;
        /// <summary>
        /// Skipped by serialization, leaving Sender null in a deserialized batch.
        /// </summary>
        [NonSerialized]
        private IOrderResponseProcessor _sender;
        private int _orderBookMaxSize;
        /// <summary>
        /// The lists are created up front, so the getters do not return null unless
        /// VirtualOrderSingles is set to null.
        /// </summary>
        private List<IOrder> _orderCancels = new List<IOrder>();
        private List<IOrder> _orderReplaces = new List<IOrder>();
        private List<IOrder> _virtualOrderSingles = new List<IOrder>();
        private List<AMMarketEvent> _marketEvents = new List<AMMarketEvent>();
        /// <summary>
        /// Counts only entries added through the four Add methods. Items put straight into the
        /// exposed lists, or a list swapped in through VirtualOrderSingles, leave it unchanged, so
        /// IsEmpty reflects only Add calls.
        /// </summary>
        private int _entryCount;
        /// <summary>
        /// Stays Unknown until a caller assigns a status.
        /// </summary>
        private SecurityTradingStatusEnum _securityTradingStatus = SecurityTradingStatusEnum.Unknown;

        private string _originatingAgent;

        public OrderBatch(IInstrument instrument, string originatingAgent)
        {
            _instrument = instrument;
            _entryCount = 0;
            _originatingAgent = originatingAgent;
        }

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

        public string OrigClOrdID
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

        public OrdStatusEnum OrdStatus
        {
            get
            {
                return _ordStatus;
            }

            set
            {
                _ordStatus = value;
            }
        }

        public void AddOrderCancel(IOrder td)
        {
            _orderCancels.Add(td);
            _entryCount++;
        }

        public void AddOrderReplace(IOrder td)
        {
            _orderReplaces.Add(td);
            _entryCount++;
        }

        public void AddNewOrder(IOrder td)
        {
            _virtualOrderSingles.Add(td);
            _entryCount++;
        }

        public void AddMarketEvent(AMMarketEvent me)
        {
            _marketEvents.Add(me);
            _entryCount++;
        }

        /// <summary>
        /// True only when no Add method has been called since construction; the counter is never
        /// decremented or reset.
        /// </summary>
        public bool IsEmpty()
        {
            return _entryCount == 0;
        }

        public List<IOrder> OrderCancels
        {
            get
            {
                return _orderCancels;
            }
        }

        public List<IOrder> OrderReplaces
        {
            get
            {
                return _orderReplaces;
            }
        }

        public List<IOrder> VirtualOrderSingles
        {
            get
            {
                return _virtualOrderSingles;
            }

            set
            {
                _virtualOrderSingles = value;
            }
        }

        public List<AMMarketEvent> MarketEvents
        {
            get
            {
                return _marketEvents;
            }
        }

        public SecurityTradingStatusEnum SecurityTradingStatus
        {
            get
            {
                return _securityTradingStatus;
            }
            set
            {
                _securityTradingStatus = value;
            }
        }

        public IOrderResponseProcessor Sender
        {
            get
            {
                return _sender;
            }

            set
            {
                _sender = value;
            }
        }

        /// <summary>
        /// Defaults to 0; nothing in the batch reads it.
        /// </summary>
        public int OrderBookMaxSize
        {
            get
            {
                return _orderBookMaxSize;
            }

            set
            {
                _orderBookMaxSize = value;
            }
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
    }
}
