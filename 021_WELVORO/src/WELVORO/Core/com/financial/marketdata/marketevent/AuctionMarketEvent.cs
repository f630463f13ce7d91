/*
 * Adds a read-only auction price and quantity to a market event. The timestamp defaults to 0 when
 * omitted.
 */
using welvoro.model.api.com.financial.marketdata.marketevent;
using welvoro.model.com.financial.marketdata.marketevent;

namespace welvoro.core.com.financial.marketdata.marketevent;
[Serializable]
public class AuctionMarketEvent : MarketEvent, IAuctionMarketEvent
{
   private long _quantity;
   private double _price;

   public AuctionMarketEvent(MarketEventType type, double price, long qty, long timestamp = 0) : base(type, timestamp) {
      _quantity = qty;
      _price = price;
   }

   public long Quantity{get { return _quantity; }}
   public double Price{get { return _price; }}
}
