/*
 * Holds the settings a replay market is built from: its name and id, the instruments to replay,
 * the matching market it feeds, a random seed, and switches for latency, logging, jitter and queue
 * limits. Name, id, instruments and seed are set in the constructor and are read-only. The
 * remaining values start at their language defaults (false, zero or null) until a caller assigns
 * them through the property setters.
 */
using welvoro.model;
using welvoro.model.api.com.config;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.market.matching;

using System.Collections.Generic;
using welvoro.model.api.com.config.latency;

namespace welvoro.core.com.market.matching
{
    public class ReplayMarketConfig : IReplayMarketConfig
  {

    private long _matchingMarketId;

    private string _name;

    private long _inboundQueueThreshold;

    /// <summary>
    /// Name of the matching market to attach to. TickReplayMarket.Init looks it up among the active
    /// markets.
    /// </summary>
    private string _matchingMarketName;

    private bool _throttleLogger;

    /// <summary>
    /// Exposed as RNGSeed. TickReplayMarket hands it out through getRNGSeed.
    /// </summary>
    private int _rngSeed;

    private int _heartBeatMillis;

    /// <summary>
    /// The list is kept by reference and returned as-is. TickReplayMarket.Init appends an events
    /// instrument to it, so the caller's own list grows as well.
    /// </summary>
    private List<IInstrument> _instruments;

    private bool _enableMdLogging;

    private AMLatencySettings _latencySettings;

    private bool _applyMarketLatency;

    private bool _applyInstrumentLatency;

    private long _externalDataQueueLimit;

    private bool _enableVeryBasicLogging;

    private bool _jitterIncomingOrders;

    private bool _logMatchingEngine;
    /// <summary>
    /// Sets only name, id, queue size, matching market name, instruments and seed. Every other
    /// setting needs its setter.
    /// </summary>
    public ReplayMarketConfig(string name, long id, long queueSize, string matchingName, List<IInstrument> instruments, int rngSeed)
    {
      _name = name;
      _matchingMarketId = id;
      _inboundQueueThreshold = queueSize;
      _matchingMarketName = matchingName;
      _instruments = instruments;
      _rngSeed = rngSeed;
    }

    public long MatchingMarketID
    {
      get
      {
        return _matchingMarketId;
      }
    }

    public string Name
    {
      get
      {
        return _name;
      }
    }

    public string MatchingMarketName
    {
      get
      {
        return _matchingMarketName;
      }
    }

    public List<IInstrument> Instruments
    {
      get
      {
        return _instruments;
      }
    }

    public int RNGSeed
    {
      get
      {
        return _rngSeed;
      }
    }

    public long ExternalDataQueueLimit
    {
      get
      {
        return _externalDataQueueLimit;
      }
      set
      {
        _externalDataQueueLimit = value;
      }
    }

    public int HeartBeatMillis
    {
      get { return _heartBeatMillis; }
      set { _heartBeatMillis = value; }
    }

    public bool EnableVeryBasicLogging
    {
      get
      {
        return _enableVeryBasicLogging;
      }

      set
      {
        _enableVeryBasicLogging = value;
      }
    }

    public AMLatencySettings LatencySettings
    {
      get
      {
        return _latencySettings;
      }
      set
      {
        _latencySettings = value;
      }
    }

    public bool ApplyMarketLatency
    {
      get
      {
        return _applyMarketLatency;
      }
      set
      {
        _applyMarketLatency = value;
      }
    }

    /// <summary>
    /// Reads and writes _applyInstrumentLatency, even though the property is named for agent
    /// latency.
    /// </summary>
    public bool ApplyAgentLatency
    {
      get
      {
        return _applyInstrumentLatency;
      }
      set
      {
        _applyInstrumentLatency = value;
      }
    }

    public bool JitterIncomingOrders
    {
      get
      {
        return _jitterIncomingOrders;
      }
      set
      {
        _jitterIncomingOrders = value;
      }
    }

    public bool LogMatchingEngine
    {
      get
      {
        return _logMatchingEngine;
      }
      set
      {
        _logMatchingEngine = value;
      }
    }

    public bool ThrottleLogger
    {
      get
      {
        return _throttleLogger;
      }

      set
      {
        _throttleLogger = value;
      }
    }

  }
}
