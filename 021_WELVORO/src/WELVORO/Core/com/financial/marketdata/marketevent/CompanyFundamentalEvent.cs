/*
 * Carries one named numeric company value as a market event. Both values are get-only and fixed at
 * construction. The instrument is optional. ToString gives "timestamp,name", the same format as
 * the other events.
 */
using welvoro.model.api.com.financial.marketdata.marketevent;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.financial.marketdata.marketevent;
[Serializable]
public class CompanyFundamentalEvent : MarketEvent, ICompanyFundamentalEvent
{
   public CompanyFundamentalEvent(string eventName, double eventValue, MarketEventType type, long timestamp,
      IInstrument? instrument = null) : base(type, timestamp, instrument)
   {
      EventName = eventName;
      EventValue = eventValue;
   }

   #region Implementation of ICompanyFundamentalEvent

   public string EventName { get; }
   public double EventValue { get; }
   #endregion
   public override string ToString()
   {
      return Timestamp.ToString() + "," + EventName;
   }
}
