/*
 * Declares the agent's fields and the callbacks a subclass supplies. The abstract Process methods
 * must be implemented, while the virtual ones, for security status, session high/low, market order
 * completion or failure and timers, do nothing unless overridden. The fields hold the agent's
 * identity and configuration, its links to clock, engine, matching market and event processor, and
 * its pending-event queue. They also hold lookups of instruments, positions, active market orders
 * and timers.
 */
using System.Collections.Concurrent;
using System.Text;
using welvoro.core.com.financial.securities;
using welvoro.model.api.com.config;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent.enums;
using welvoro.model.com.agent.events;
using welvoro.model.com.engine;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.financial.securities;
using welvoro.model.com.io;
using welvoro.model.com.market.matching;
using welvoro.model.com.utility;

namespace welvoro.core.com.agent;

/// <summary>
/// The agent's state and the callbacks that ProcessAgentEvents dispatches each event to.
/// </summary>
public abstract partial class Agent
{
    private string _name;
    private string _strategyId;
    private IAgentConfig _agentConfig;
    private long _simulationID;
    private long _startTime;
    private IClock _clock;
    private IEngine _engine;
    private IMatchingEngineMarket _matchingEngineMarket;
    private IHighFrequencyEventProcessor _highFrequencyEventProcessor;
    private AgentStateEnum _currentState;
    private AlgoStateEnum _algoState;
    private bool _isThreaded;
    private bool _coalesceOrderBookUpdates;
    private bool _autoDeductFillsFromPassiveOrders;
    private bool _updatePassiveOrdersOnSet;
    private IAgentEvent _eventInProgress;
    /// <summary>
    /// This is the only field created together with the object; the other collections stay null
    /// until something assigns them. A ConcurrentQueue lets one thread enqueue events while another
    /// dequeues them, without a lock.
    /// </summary>
    private ConcurrentQueue<IAgentEvent> _queue = new ConcurrentQueue<IAgentEvent>();
    private Inventory _inventory;
    private Dictionary<IInstrument, IInstrumentInfo> _instrumentInfos;
    /// <summary>
    /// This is the only protected field, so subclasses can read and set the per-instrument open
    /// flag directly.
    /// </summary>
    protected Dictionary<IInstrument, bool> _marketOpenMap;
    private Dictionary<IFungibleAsset, IPosition> _positionByAsset;
    /// <summary>
    /// This is a two-level lookup: first the asset, then a string key, which yields the instrument
    /// info.
    /// </summary>
    private Dictionary<IFungibleAsset, Dictionary<string, IInstrumentInfo>> _instrumentInfoByAsset;
    private Dictionary<string, IMarketOrderWrapper> _activeMarketOrdersMap;
    private Dictionary<string, AgentTimerTask> _timerMap;
    /// <summary>
    /// It has no initializer, so it is null until assigned.
    /// </summary>
    private StringBuilder sb;

    protected abstract void ProcessSecurityDefinition(long timestamp, IInstrument sdm);

    protected abstract void ProcessBookChange(long timestamp, IInstrument instrument, IOrderBook book);

    protected abstract void ProcessTimeAndSales(long timestamp, IInstrument instrument, ITimeAndSales timeAndSales);

    protected abstract void ProcessTrade(long timestamp, IInstrument instrument, IExecutionReport erm);

    protected abstract void ProcessOrderReject(long timestamp, IExecutionReport erm);

    /// <summary>
    /// This is the only abstract callback that takes no timestamp.
    /// </summary>
    protected abstract void ProcessAutoAck(IExecutionReport erm);

    /// <summary>
    /// The parameter named symbol is typed IFungibleAsset, the same key type as _positionByAsset.
    /// </summary>
    protected abstract void ProcessPositionChange(long timestamp, IFungibleAsset symbol, IPosition erm);

    protected abstract void ProcessConfigurationChange(IAgentConfig newConfiguration);

    protected abstract void ProcessAlgoStateChange(AlgoStateEnum newAlgoState, AlgoStateEnum prevAlgoState);

    protected abstract void ProcessStart(long timestamp, IAgentConfig initialConfiguration);

    protected abstract void ProcessStop();

    /// <summary>
    /// The virtual callbacks have empty bodies, so a subclass that does not override one ignores
    /// that kind of event.
    /// </summary>
    protected virtual void ProcessSecurityStatusChange(long timestamp, IInstrument instrument, ISecurityStatus securityStatus)
    {
    }

    protected virtual void ProcessSessionHighLow(long timestamp, IInstrument instrument, ISessionHighLow sessionHighLow)
    {
    }

    protected virtual void ProcessMarketOrderComplete(long timestamp, IMarketOrder mOrder)
    {
    }

    protected virtual void ProcessMarketOrderFailed(long timestamp, IMarketOrder mOrder)
    {
    }

    /// <summary>
    /// It takes a string id, the same key type as _timerMap.
    /// </summary>
    protected virtual void ProcessTimerEvent(long timestamp, string id)
    {
    }
}
