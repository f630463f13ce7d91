/*
 * Carries a company forecast summary as a market event: count, standard deviation, high, low, mean
 * and median of the forecasts, whether it repeats, and an advance date. The instrument is optional
 * and left null when omitted. Every property stays settable after construction. ToString joins the
 * timestamp and event name with a comma, so timestamp 500 and name "Revenue" give "500,Revenue".
 */
using welvoro.model.api.com.financial.marketdata.marketevent;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.financial.marketdata.marketevent;
[Serializable]
public class CompanyForecastEvent : MarketEvent, ICompanyForecastEvent
{
   public CompanyForecastEvent(string eventName, int numForecast, double stdForecast, double highForecast,
      double lowForecast, double meanForecast, double medianForecast, bool isPeriodic, long advanceDate,
      MarketEventType type, long timestamp, IInstrument? instrument = null) : base(type, timestamp, instrument)
   {
      EventName = eventName;
      NumForecast = numForecast;
      StdForecast = stdForecast;
      HighForecast = highForecast;
      LowForecast = lowForecast;
      MeanForecast = meanForecast;
      MedianForecast = medianForecast;
      IsPeriodic = isPeriodic;
      AdvanceDate = advanceDate;
   }

   public override string ToString()
   {
      return Timestamp.ToString() + "," + EventName;
   }

   /// <summary>
   /// These setters let callers change any value after the event has been queued.
   /// </summary>
   public string EventName { get; set; }
   public int NumForecast{ get; set; }
   public double StdForecast{ get; set; }
   public double HighForecast{ get; set; }
   public double LowForecast{ get; set; }
   public double MeanForecast{ get; set; }
   public double MedianForecast{ get; set; }
   public bool IsPeriodic{ get; set; }
   public long AdvanceDate{ get; set; }
}
