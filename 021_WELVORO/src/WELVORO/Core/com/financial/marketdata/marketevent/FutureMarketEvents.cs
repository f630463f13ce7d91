/*
 * Bundles a list of market events into a single FUTURE_EVENTS event that can absorb other bundles.
 * It stores the caller's list itself, not a copy, so merges change that list too.
 */
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.marketdata.marketevent;

namespace welvoro.core.com.financial.marketdata.marketevent;

[Serializable]
public class FutureMarketEvents : MarketEvent, IFutureMarketEvents
{
   private List<AMMarketEvent> _marketEvents;
   public FutureMarketEvents(List<AMMarketEvent> marketEvents, long timestamp = 0) : base(MarketEventType.FUTURE_EVENTS, timestamp)
   {
      _marketEvents = marketEvents;
   }

   #region Implementation of AMMarketEvent

   public List<AMMarketEvent> MarketEvents
   {
      get { return _marketEvents; }
   }

   /// <summary>
   /// It appends the other bundle's events and then re-sorts with the events' CompareTo, which
   /// orders MarketEvent items by timestamp. List.Sort is not stable, so events with equal
   /// timestamps may change order.
   /// </summary>
   public void MergeFutureMarketEvents(IFutureMarketEvents fme)
   {
      _marketEvents.AddRange(fme.MarketEvents);
      _marketEvents.Sort();
   }

   #endregion
}
