/*
 * Holds one mutable time-and-sales record of size, price and side. Size can grow by accumulation.
 * For example, a size of 100 followed by AddToSize(50) gives 150.
 */
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.marketdata.enums;

namespace welvoro.core.com.financial.marketdata;

[Serializable()]
public class TimeAndSales : ITimeAndSales
{

   public TimeAndSales(long size, double price, SideEnum side){
      Size = size;
      Price = price;
      Side = side;
   }
   
   #region Implementation of AMTimeAndSales

   public long Size { get; set; }
   public void AddToSize(long qty) {
      Size += qty;
   }

   public double Price { get; set; }
   public SideEnum Side { get; set; }
   /// <summary>
   /// The constructor does not set either trade condition, so both keep the enum default until
   /// assigned.
   /// </summary>
   public TradeConditionEnum TradeCondition { get; set; }
   public TradeConditionEnum TheirTradeCondition { get; set; }
   #endregion
}
