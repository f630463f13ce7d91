/*
 * Replays a simulation into a MatchingEngineMarket in timestamp order by merging a queue of
 * prepared market events with any number of external market-data readers. Run first delivers the
 * future-market-events object. It then repeatedly picks the source with the smallest next
 * timestamp and forwards that one item. This continues until the event queue is empty and every
 * reader has run out and been dropped. Before each step it pauses while the market's inbound queue
 * is above its throttle.
 */
using welvoro.model;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.marketdata.marketevent;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.playback;
using welvoro.collections.wrappers;

using System.Collections.Generic;
using System.Threading;
using welvoro.model.com.utility;

namespace welvoro.core.com.market.matching
{
    public class SimulationRunnable : IRunnable
  {
    MatchingEngineMarket _market;

    IInstrument _eventInstrument;

    IFutureMarketEvents _futureMarketEvents;

    private Queue<AMMarketEvent> _eventsQueue;

    private List<IMDReader> _mdReaders;

    /// <summary>
    /// Starts true, so IsProcessing reports true before Run starts as well as while it runs. Run
    /// sets it false only after its loop ends.
    /// </summary>
    private bool _isProcessing = true;

    public SimulationRunnable(MatchingEngineMarket market, IInstrument eventInstrument, IFutureMarketEvents futureMarketEvents, List<AMMarketEvent> events, List<IMDReader> mdReaders)
    {
      _market = market;
      _eventInstrument = eventInstrument;
      _futureMarketEvents = futureMarketEvents;
      _mdReaders = mdReaders;
      _eventsQueue = new Queue<AMMarketEvent>();
      // Run only ever peeks at the head of the queue, so events reach the market in the order of
      // this list.
      foreach (AMMarketEvent e in events)
      {
        _eventsQueue.Enqueue(e);
      }
    }
    public void Run()
    {

      _market.ProcessMDEvent(_futureMarketEvents.Timestamp, _eventInstrument, _futureMarketEvents);

      List<IMDReader> toRemove = new List<IMDReader>();

      _isProcessing = true;

      while (_eventsQueue.Count > 0 || (_mdReaders != null && _mdReaders.Count > 0))
      {

        processThrottle();

        toRemove.Clear();

        // Starting at long.MaxValue lets any real timestamp win the comparison.
        long nextTimestamp = long.MaxValue;
        IMDReader nextReader = null;
        bool eventInstrumentNext = false;

        if (_eventsQueue.Count > 0)
        {
          nextTimestamp = _eventsQueue.Peek().Timestamp;
          eventInstrumentNext = true;
        }

        if (_mdReaders != null)
        {
          foreach (IMDReader r in _mdReaders)
          {

            if (r.GetNextTimestamp() != null)
            {
              // Strict less-than decides ties. If the queue head is at 100 and the readers are at
              // 100 and 90, the reader at 90 goes. If both readers are at 100, the queued event
              // goes. Among readers with equal timestamps, the first in the list wins.
              if (r.GetNextTimestamp().Value < nextTimestamp)
              {
                nextTimestamp = r.GetNextTimestamp().Value;
                nextReader = r;
                eventInstrumentNext = false;
              }
            }
            else
            {
              // A reader with no next timestamp is finished. It is removed after the foreach over
              // readers, because changing a List during a foreach throws.
              toRemove.Add(r);
            }
          }
        }

        if (eventInstrumentNext)
        {
          AMMarketEvent ame = _eventsQueue.Dequeue();
          // An event with no instrument of its own is attributed to the event instrument.
          _market.ProcessMDEvent(ame.Timestamp, ame.Instrument ?? _eventInstrument, ame);
        }
        else if (nextReader != null)
        {
          TimestampedData<IInstrument> tsd = nextReader.GetNextTimestampedData();
          _market.ProcessExternalMDEvent(tsd);
        }

        foreach (IMDReader r in toRemove)
        {
          _mdReaders.Remove(r);
        }
      }

      _isProcessing = false;
    }

    void processThrottle()
    {
      if (_market.GetInboundMsgQueueSize() > _market.GetInboundMsgQueueSizeThrottle())
      {
        // Sleeps one second per check, then processes one item anyway. While the queue stays over
        // the limit, the replay advances one item per second.
        Thread.Sleep(1000);
      }
    }

    public bool IsProcessing
    {
      get
      {
        return _isProcessing;
      }
    }
  }
}
