/*
 * Provides the base market event with a type, a timestamp and an optional instrument. The
 * subclasses extend it. Only the type can change after construction. Events order by timestamp
 * through CompareTo, which merges and sorting rely on.
 */
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.marketdata.marketevent;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.financial.marketdata.marketevent;
[Serializable]
public class MarketEvent: AMMarketEvent
{
   private MarketEventType _marketEventType;
   private long _timestamp;
   private IInstrument? _instrument;

   public MarketEvent(MarketEventType type, long timestamp, IInstrument? instrument = null)
   {
      _marketEventType = type;
      _timestamp = timestamp;
      _instrument = instrument;
   }

   public IInstrument? Instrument
   {
      get { return _instrument; }
   }

   public MarketEventType MarketEventType {
      get { return _marketEventType; }
      set { _marketEventType = value; }
   }

   public long Timestamp { get { return _timestamp; }}

   #region Implementation of IComparable<in AMMarketEvent>

   /// <summary>
   /// It returns only the sign of the timestamp difference. For example, 100 compared with 250
   /// gives -150, so the result is -1. Equal timestamps give 0. other must not be null.
   /// </summary>
   public int CompareTo(AMMarketEvent? other)
   {
      return Math.Sign(_timestamp - other!.Timestamp);
   }
   #endregion
}
