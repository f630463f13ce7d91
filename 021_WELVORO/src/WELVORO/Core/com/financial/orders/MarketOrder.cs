/*
 * Holds a market order request from an agent for one instrument: the requested amount, the
 * underlying new-order message, a method with a numeric parameter, and a comment. All of these are
 * fixed at construction except Amount. The other settable properties, CancelInProgress,
 * AvgPriceFilled, FilledAmount and InsidePrice, are left for callers to update and start at false
 * and zero.
 */
using welvoro.model.com.financial.orders;
using welvoro.model.api.com.financial.orders;
using welvoro.model.com.agent;
using welvoro.model.com.financial.securities;
using welvoro.model.api.com.config;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.financial.orders
{
    /// <summary>
    /// Both listed bases are satisfied by the same plain properties; no member computes anything.
    /// </summary>
    public class MarketOrder : IMarketOrder, AMMarketOrder
    {
        private IAgent<IAgentConfig> _source;
        private IInstrument _inst;
        private long _amount;
        private INewOrderSingle _order;
        private MarketOrderMethod _method;
        private long _param;
        private bool _cancelInProgress;
        /// <summary>
        /// Backs AvgPriceFilled; the field and property names differ but hold the same value.
        /// </summary>
        private double _avgPriceObtained;
        private long _filledAmount;
        /// <summary>
        /// No rule ties InsidePrice to the fill values; it holds whatever was last assigned, zero
        /// by default.
        /// </summary>
        private double _insidePrice;

        /// <summary>
        /// Readable afterwards only through Comment, which has no setter.
        /// </summary>
        private string _orderComment;
        public MarketOrder(IAgent<IAgentConfig> source, IInstrument inst, long amount, INewOrderSingle order, MarketOrderMethod method, long param, string orderComment)
        {
            _source = source;
            _inst = inst;
            _amount = amount;
            _order = order;
            _method = method;
            _param = param;
            _orderComment = orderComment;
        }

        public string Comment
        {
            get
            {
                return _orderComment;
            }
        }

        public IAgent<IAgentConfig> Source
        {
            get
            {
                return _source;
            }
        }

        public IInstrument Inst
        {
            get
            {
                return _inst;
            }
        }

        public long Amount
        {
            get
            {
                return this._amount;
            }

            set
            {
                _amount = value;
            }
        }

        public INewOrderSingle Order
        {
            get
            {
                return _order;
            }
        }

        public MarketOrderMethod Method
        {
            get
            {
                return _method;
            }
        }

        public long Param
        {
            get
            {
                return _param;
            }
        }

        public bool CancelInProgress
        {
            get
            {
                return this._cancelInProgress;
            }

            set
            {
                _cancelInProgress = value;
            }
        }

        public double AvgPriceFilled
        {
            get
            {
                return _avgPriceObtained;
            }

            set
            {
                _avgPriceObtained = value;
            }
        }

        public long FilledAmount
        {
            get
            {
                return _filledAmount;
            }

            set
            {
                _filledAmount = value;
            }
        }

        public double InsidePrice
        {
            get
            {
                return _insidePrice;
            }

            set
            {
                _insidePrice = value;
            }
        }
    }
}
