/*
 * Matches orders for one instrument and reports every outcome to the parent market. Each enqueued
 * event records its timestamp and is handled under a lock. New orders, replaces, cancels and
 * batches update the internal book, send execution reports and, where prices allow, call
 * CheckForMatches, which keeps asking the subclass's GetMatches for fills and applies them to the
 * book. After every event, the trades gathered per price are sent as time-and-sales prints and the
 * buffer is cleared. A fresh order-book snapshot follows only when the handler returns true, and
 * every outbound message goes through the market's EnqueueOutboundEvent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using welvoro.collections.time;
using welvoro.collections.wrappers;
using welvoro.core.com.financial.marketdata;
using welvoro.core.com.financial.orders;
using welvoro.logging.com.basic;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.marketdata.marketevent;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.com.financial.securities.enums;
using welvoro.model.com.market.matching;

namespace welvoro.core.com.market.matching.engine
{
    public abstract class MatchingEngine : IMatchingEngine
    {
        private MatchingEngineMarket                                                                     _market;
        private InternalOrderBook                                                                        _book;
        private IInstrument                                                                              _instrument;
        /// <summary>
        /// Trade quantity per exact price since the last publish; CheckForMatches fills it and
        /// PublishTimeAndSales empties it.
        /// </summary>
        private Dictionary<double, long>                                                                 _tradesInProgress;
        /// <summary>
        /// Depth passed to each published book snapshot; it stays zero until the first batch sets
        /// it.
        /// </summary>
        private int                                                                                      _orderBookMaxSize;
        private IOrderBook                                                                               _lastPublishedOrderBook;
        /// <summary>
        /// Side of the most recent aggressor whose fill was recorded; every print in one publish
        /// carries this single side.
        /// </summary>
        private SideEnum                                                                                 _tradesInProgressSide = SideEnum.BUY;
        private readonly object                                                                          _meLocker             = new object();
        private Dictionary<IInstrument, KeyValuePair<long, MatchingEngine>> _legInstrumentData;
        /// <summary>
        /// Event time in nanoseconds, written at the front of each match log line.
        /// </summary>
        private long _lastTimestamp;
        private bool   _logMatches;
        /// <summary>
        /// Reused by WriteMatch, which therefore relies on matching running under _meLocker.
        /// </summary>
        private readonly StringBuilder sb = new StringBuilder();

        public MatchingEngine
        (
            MatchingEngineMarket  parentMarket,
            MatchingEngineConfig  config
        )
        {
            _market            = parentMarket;
            _book              = new InternalOrderBook();
            _instrument        = config.Instrument;
            _tradesInProgress  = new Dictionary<double, long>();
            _logMatches        = config.LogMatches;
        }

        public InternalOrderBook Book { get => _book; }

        public void Enqueue(TimestampedData<IInstrument> data)
        {
            try
            {
                // Set before processing so that matches logged during this event carry its time.
                _lastTimestamp = data.timestamp;
                ProcessEvents(data);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        public void PublishOrderBook()
        {
            // A new snapshot each time, sized by the depth from the latest batch and kept as the
            // last published book.
            var b = new welvoro.core.com.financial.marketdata.OrderBook(_orderBookMaxSize);
            _lastPublishedOrderBook = _book.GetOrderBook(b);
            SendToMarket(_lastPublishedOrderBook);
        }

        protected abstract Dictionary<string, KeyValuePair<double, long>> GetMatches(
            IVirtualOrderSingle vos);

        private bool ProcessVOS(TimestampedData<IInstrument> td)
        {
            var vos = (IVirtualOrderSingle) td.data;
            // The order enters the book and its acknowledgement goes out before any matching.
            SendToMarket(_book.AddOrder(vos).GetExecutionReport());
            // Orders whose time in force is delayed rest without matching and do not trigger a
            // book publish.
            if(!TimeInForceEnum.IsDelayed(vos.TimeInForce))
            {
                CheckForMatches(vos);
                // Any remainder of a fill-or-kill, immediate-or-cancel or market order is
                // cancelled once matching ends. Example: an IOC for 100 filled 30 leaves 70, which
                // is cancelled, and true is returned. If it filled 0, the whole order is cancelled
                // and false skips the book publish.
                if(vos.TimeInForce == TimeInForceEnum.FillOrKill || vos.TimeInForce == TimeInForceEnum.ImmediateOrCancel || vos.OrdType == OrdTypeEnum.MARKET) // we need to cancel
                {
                    if(vos.LeavesQty > 0)
                    {
                        var oc = new OrderCancel(vos.Trader, vos.ExecutionReport);
                        // The cancel reuses the original ClOrdID as its own id.
                        oc.ClOrdID = oc.OrigClOrdID;
                        // Taken before the cancel runs, so it shows whether any fill happened.
                        bool isWholeCancel = vos.LeavesQty == vos.OrderQty;
                        ProcessCancel(new TimestampedData<IInstrument>(oc,td.Key, td.timestamp));
                        if(isWholeCancel)
                        {
                            return false; // we cancelled the whole order
                        }
                    }
                }
                return true;
            }
            return false;// isDelayed
        }

        private void ProcessOrderReplace(TimestampedData<IInstrument> td)
        {
            var or = (IOrderReplace) td.data;
            bool priceChanged = false;
            // The old price is read before ReplaceOrder; if the original is not active,
            // priceChanged stays false and no matching follows.
            if(_book.ActiveOrdersMap.TryGetValue(or.OrigClOrdID, out IVirtualOrderSingle find))
            {
                priceChanged = find.Price != or.Price;
            }
            var newVos= _book.ReplaceOrder(or);
            SendToMarket(newVos.GetExecutionReport());
            // A replace that changes only the quantity triggers no new match check.
            if(priceChanged)
            {
                CheckForMatches(newVos);
            }
        }

        private void ProcessCancel(TimestampedData<IInstrument> td) 
        {
            var oc = (IOrderCancel) td.data;
            var cancelled = _book.CancelOrder(oc);
            SendToMarket(cancelled.GetExecutionReport());
        }

        protected void ProcessAuction(IAuctionMarketEvent auction)
        {
            ProcessAuction(0, auction, new List<IOrder>());
        }

        private void ProcessAuction(long time, IAuctionMarketEvent auction, List<IOrder> orderSingles)
        {
        }

        private void ProcessEvents(TimestampedData<IInstrument> td) 
        {
            // ProcessEvent takes _meLocker as well; Monitor locks are reentrant, so the nested
            // lock on the same thread does not block.
            lock (_meLocker)
            {
               
                    var sendOB = ProcessEvent(td);
                    // Prints go out after every event, even when no book snapshot is sent.
                    PublishTimeAndSales();
                    if (sendOB) 
                    {
                        PublishOrderBook();
                    }
            }
        }

        private bool ProcessEvent(TimestampedData<IInstrument> td)
        {
            lock (_meLocker)
            {
                if (td.data is IVirtualOrderSingle)
                { 
                    return ProcessVOS(td);
                }
                else if (td.data is IOrderReplace)
                {
                    ProcessOrderReplace(td);       
                }
                else if (td.data is IOrderCancel)
                {
                    ProcessCancel(td);
                }
                else if (td.data is IOrderBatch)
                {
                    var b = (IOrderBatch)td.data;
                    _orderBookMaxSize = b.OrderBookMaxSize;
                    // True only when the batch moves the book from a non-trading status to a
                    // trading one, so a book that crossed while not trading is matched out at that
                    // transition.
                    bool clearBook = SecurityTradingStatusEnum.IsAvailableForTrading(b.SecurityTradingStatus)
                                && !SecurityTradingStatusEnum.IsAvailableForTrading(_book.SecurityTradingStatus);
                    _book.SecurityTradingStatus = b.SecurityTradingStatus;
                    // Batch order: cancels, then replaces, then uncrossing, then plain market
                    // events, with new orders last.
                    foreach (var oc in b.OrderCancels)
                    {
                        var a = new TimestampedData<IInstrument>(oc,_instrument,td.timestamp );
                        ProcessCancel(a);
                    }
                    foreach (var oc in b.OrderReplaces)
                    {
                        var a = new TimestampedData<IInstrument>(oc, _instrument, td.timestamp);
                        ProcessOrderReplace(a);
                    }
                    if (clearBook)
                    {
                        ClearCrossedBook();
                    }
                    bool hasAuction = false;
                    foreach (var md in b.MarketEvents)
                    {
                        // Auction events are not forwarded; they only mark the batch.
                        if (md is IAuctionMarketEvent) hasAuction = true;
                        else SendToMarket(md);
                    }

                    // If an auction is present, or the batch has no order messages at all, its new
                    // orders are skipped and no book snapshot is sent. Example: two cancels and
                    // nothing else sum to 2, so processing continues and true is returned.
                    if (hasAuction || (b.OrderCancels.Count + b.OrderReplaces.Count + b.VirtualOrderSingles.Count) == 0)
                    {
                        return false;
                    }

                    foreach (var ors in b.VirtualOrderSingles)
                    {
                        var a = new TimestampedData<IInstrument>(ors, _instrument, td.timestamp);
                        ProcessVOS(a);
                    }
                }
                else 
                {
                    // Any other payload type is rejected; Enqueue logs the exception and rethrows
                    // it.
                    throw new Exception("Invalid Matching Type");
                }
            }
            return true;
        }

        protected void PublishTimeAndSales()
        {
            foreach (var tp in _tradesInProgress)
            {
                // One print per distinct price, pairing its summed quantity with the shared side.
                SendToMarket(new TimeAndSales(tp.Value, tp.Key, _tradesInProgressSide));
            }
            ClearTradesInProgress();
        }

        protected void ClearTradesInProgress()
        {
            _tradesInProgress.Clear();
        }

        /// <summary>
        /// Tolerance of 1e-10 so floating-point noise does not hide a touch between bid and offer.
        /// </summary>
        static double EPSILON = Math.Pow(10, -10); // small Delta 

        void AddTradeAtPrice(Dictionary<double, long> matchSet, double price, long qty)
        {
            long myQty;
            // A missing price starts at zero. Example: 100 then 50 at 10.5 leaves 150 under key
            // 10.5.
            if (!matchSet.TryGetValue(price, out myQty))
            {
                myQty = 0;
            }
            myQty += qty;
            matchSet[price] = myQty;
        }

        protected Dictionary<string, KeyValuePair<double, long>> AddFillQty(Dictionary<string, KeyValuePair<double, long>> matchMap, string clOrdId, long fillQty, double price)
        {
            // Quantities add up per ClOrdID while the price is replaced by the latest one.
            // Example: 30 at 10 then 20 at 11 gives (11, 50).
            if (matchMap.ContainsKey(clOrdId))
            {
                matchMap[clOrdId] = new KeyValuePair<double, long>(price,matchMap[clOrdId].Value + fillQty);
            }
            else
            {
                matchMap[clOrdId] = new KeyValuePair<double, long>(price,fillQty);
            }
            return matchMap;
        }

        private void ClearCrossedBook()
        {
            
            while (IsCrossed())
            {
                // The last order in each best-price list is taken as the top of that side.
                var topBid         = Book.Bids.Book.FindMax().Value.Last.Value;
                var topOffer       = Book.Offers.Book.FindMin().Value.Last.Value;
                IVirtualOrderSingle forMatch = null;
                // The later of the two acts as aggressor; equal times pick the offer.
                if (topBid.TransactTime > topOffer.TransactTime)
                {
                    forMatch = topBid;
                }
                else
                {
                    forMatch = topOffer;
                }
                // One GetMatches pass per loop turn, without the sweep loop, and the
                // trading-status check still applies.
                CheckForMatches(forMatch, false, false);
            }
        }

        protected bool IsCrossed()
        {
            // Touching prices count as crossed (for example, bid 100 and offer 100); an empty side
            // is never crossed.
            return Book.Bids.BestPrice + EPSILON >= Book.Offers.BestPrice && Book.Bids.Book.Count > 0 && Book.Offers.Book.Count > 0;
        }

        protected void CheckForMatches(IVirtualOrderSingle vos)
        {
            CheckForMatches(vos, false);
        }

        protected void CheckForMatches
        (
            IVirtualOrderSingle   vos,
            bool isAuction
        )
        {
            CheckForMatches(vos, isAuction, true);
        }

        protected void CheckForMatches
        (
            IVirtualOrderSingle   vos,
            bool isAuction,
            bool checkForSweep
        )
        {
          
            // Engines other than the fast kind match only during an auction or when the status is
            // ReadyToTrade; fast engines match in any status.
            if (this is MatchingEngineFast == false && !isAuction && _book.SecurityTradingStatus != SecurityTradingStatusEnum.ReadyToTrade) 
            {
               return;
            }
            while (true)
            {
                Dictionary<string,KeyValuePair<double,long>> matches = GetMatches(vos);
                // GetMatches returns null when nothing more can fill, which ends the loop.
                if (matches == null) break;
                List<IVirtualOrderSingle> matchedOriginalVOS = _book.MatchOrders(matches);
                SideEnum targetSide = vos.Side == SideEnum.BUY ? SideEnum.SELL : SideEnum.BUY;
                foreach (var matchedVOS in matchedOriginalVOS)
                {
                    var reportsFromMarketMaker = SendFillToMarket(matchedVOS);
                    // Only orders on the side opposite vos are recorded, so each fill is counted
                    // once. A lone matched order is still recorded, and so is a SHORT order when
                    // the aggressor buys.
                    if (matchedVOS.Side == targetSide || matchedOriginalVOS.Count == 1 || (targetSide == SideEnum.SELL && matchedVOS.Side == SideEnum.SHORT)) // This is because we can someitmes get sell side order with historical data after a sweep ensure the trade is recorded.
                    {
                        if (_logMatches)
                        {
                            MatchingEngineLogger.Instance.EnqueueMessage(_instrument, WriteMatch(vos, reportsFromMarketMaker));
                        }
                        // Price and quantity come from the counterparty report's last fill; the
                        // side recorded is the aggressor's.
                        AddTradeAtPrice(_tradesInProgress, reportsFromMarketMaker.LastPx, reportsFromMarketMaker.LastShares);
                        _tradesInProgressSide = vos.Side;
                    }
                }
                // Fast engines, and callers passing checkForSweep false, take a single pass;
                // otherwise passes repeat so a large order can fill level after level. Example
                // with the FIFO rule: a buy for 150 against offers of 100 at 10 and 100 at 11
                // fills 100 at 10, then 50 at 11 on the next pass once the first level is used up.
                if (this is MatchingEngineFast || !checkForSweep) break;
            }
        }

        private IExecutionReport SendFillToMarket(IVirtualOrderSingle vos)
        {
            // The same report is sent and returned so the caller can record its last price and
            // shares.
            var er = (IExecutionReport) vos.GetExecutionReport();
            SendToMarket(er);
            return er;
        }

        protected void SendToMarket(object data)
        {
            SendToMarket(data, _instrument);
        }
        
        protected void SendToMarket(object data, IInstrument instrument)
        {
            _market.EnqueueOutboundEvent(data, instrument);
        }

        private string WriteMatch(IVirtualOrderSingle vos, IExecutionReport er)
        {
            // Builds one comma-separated line: event time in nanoseconds and as local time, then
            // the aggressor order's fields with its own last fill, then the counterparty report's
            // fields.
            sb.Clear();
            
            sb.Append(_lastTimestamp).Append(",")
            .Append(Time.NanosToLocalString(_lastTimestamp))
                .Append(",")
            .Append(vos.OriginatingAgent)
                .Append(",")
            .Append(vos.ClOrdID)
                .Append(",")
            .Append(vos.TransactTime)
                .Append(",")
            .Append(vos.OrdType)
                .Append(",")
            .Append(vos.TimeInForce)
                .Append(",")
            .Append(vos.Side)
                .Append(",")
            .Append(vos.OrderQty)
                .Append(",")
            .Append(vos.Price)
                .Append(",")
            .Append(vos.ExecutionReport.LastShares)
                .Append(",")
            .Append(vos.CumFilledQty)
                .Append(",")
            .Append(vos.ExecutionReport.LastPx)
                .Append(",")
            .Append(vos.ExecutionReport.AvgPx)
                .Append(",")
            .Append(vos.LeavesQty)
                .Append(",")
            // Er stuff
            .Append(er.OriginatingAgent)
                .Append(",")
            .Append(er.ClOrdID)
                .Append(",")
            .Append(er.TransactTime)
                .Append(",")
            .Append(er.OrdType)
                .Append(",")
            .Append(er.TimeInForce)
                .Append(",")
            .Append(er.Side)
                .Append(",")
            .Append(er.OrderQty)
                .Append(",")
            .Append(er.Price)
                .Append(",")
            .Append(er.LastShares)
                .Append(",")
            .Append(er.CumQty)
                .Append(",")
            .Append(er.LastPx)
                .Append(",")
            .Append(er.AvgPx)
                .Append(",")
            .Append(er.LeavesQty);
            return sb.ToString();
        }

     

    }
}
