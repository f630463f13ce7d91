/*
 * Describes an economic release as a market event: its name, country, expected impact, and the
 * previous, actual and consensus figures. No instrument is passed to the base, so Instrument is
 * always null. ToString gives "timestamp,name".
 */
using welvoro.model.api.com.financial.marketdata.marketevent;

namespace welvoro.core.com.financial.marketdata.marketevent;
[Serializable]
public class EconomicNumberEvent : MarketEvent, IEconomicNumberEvent
{
   private string _eventName;
   private string _eventCountry;
   private int _expectedImpact;
   private double _consensusNumber;
   private double _previousNumber;
   private double _actualNumber;

   public EconomicNumberEvent(MarketEventType type, long timestamp, string eventName, string eventCountry,
      int expectedImpact, double previousNumber = double.NaN, double actualNumber = double.NaN, double consensusNumber = double.NaN) 
      : base(type, timestamp)
   {
      _eventName = eventName;
      _eventCountry = eventCountry;
      _expectedImpact = expectedImpact;
      _previousNumber = previousNumber;
      _actualNumber = actualNumber;
      _consensusNumber = consensusNumber;
   }

   public string EventName { get { return _eventName; } }
   public string EventCountry { get { return _eventCountry; } }
   public int ExpectedImpact { get { return _expectedImpact; }}
   public double ConsensusNumber {get { return _consensusNumber; }}
   public double PreviousNumber{ get{return _previousNumber;}}
   public double ActualNumber { get { return _actualNumber; }}

   public override string ToString()
   {
      return Timestamp.ToString() + "," + _eventName;
   }
}
