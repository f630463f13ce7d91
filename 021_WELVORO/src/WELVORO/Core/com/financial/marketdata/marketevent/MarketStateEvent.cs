/*
 * Signals a change of market state for one instrument. The event carries a state type and a group
 * name. Unlike the optional instrument on other events, this constructor takes a non-nullable
 * instrument and passes it to the base with the MARKET_STATE type.
 */
using welvoro.model.api.com.financial.marketdata.marketevent;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.marketdata.marketevent;
using welvoro.model.com.financial.marketdata.marketevent.eums;

namespace welvoro.core.com.financial.marketdata.marketevent;
[Serializable]
public class MarketStateEvent : MarketEvent, IMarketStateEvent
{
   private MarketStateTypeEnum _marketStateType;
   private string _marketStateGroupName;

   public MarketStateEvent(long timestamp, MarketStateTypeEnum marketStateType, string groupName, IInstrument instrument) 
      : base(MarketEventType.MARKET_STATE, timestamp, instrument)
   {
      _marketStateType = marketStateType;
      _marketStateGroupName = groupName;

   }
   public MarketStateTypeEnum MarketStateType { get { return _marketStateType; } }
   public string MarketStateGroupName { get { return _marketStateGroupName; } }
}
