/*
 * Keeps a process-wide registry of agents by name, plus a second map of running agent threads
 * keyed by config name. Agents enter the registry through RegisterAgent, which wraps them in an
 * API agent, or through the two-argument StartAgent, which stores them directly.
 * StartAgent(config) expects an agent already registered under the config's name; it wires in the
 * engine and that market's clock, records a thread, starts the agent, then starts the thread.
 * StopAgent removes only the thread entry, so the agent stays registered and can be started again.
 * SendSecurityDefinitions pushes every active market's instrument definitions into one agent's
 * event queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvoro.core.com.agent.events;
using welvoro.core.com.market.managers;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent;
using welvoro.model.com.engine;
using welvoro.model.com.market;
using welvoro.model.com.agent.events;
using welvoro.model.api.com.config;
using welvoro.model.com.agent.enums;
using welvoro.model.com.agent.managers;

namespace welvoro.core.com.agent.managers;

public sealed class AgentConfigManager : IAgentConfigManager
{
    private long _serverId;
    /// <summary>
    /// The Lazy wrapper builds the single instance on first access to Instance; its default mode
    /// makes that creation thread-safe.
    /// </summary>
    private static readonly Lazy<AgentConfigManager> _instance = new Lazy<AgentConfigManager>(()=>new AgentConfigManager());
    private static readonly object _padlock = new object();
    private int _initialQueueSize;

    public static AgentConfigManager Instance
    {
        get {
            
            return _instance.Value;
        }
    }

    /// <summary>
    /// Holds running threads keyed by config name; an entry here is what marks an agent as started.
    /// </summary>
    Dictionary<string, IAgentThread> _agentThreads = new Dictionary<string, IAgentThread>();
    /// <summary>
    /// Holds registered agents keyed by name; StartAgent(config), GetAgent and
    /// SubscribedInstrumentsForAgent all look agents up here.
    /// </summary>
    Dictionary<string, IAgent<IAgentConfig>> _agentMap = new Dictionary<string, IAgent<IAgentConfig>>();
    
    /// <summary>
    /// The constructor is private, so Instance is the only way to get this manager.
    /// </summary>
    AgentConfigManager()
    {
        
    }

    public void Init()
    {

        throw new System.NotImplementedException();
    }

    /// <summary>
    /// A second registration under a name already in the map throws instead of replacing the
    /// existing agent.
    /// </summary>
    public bool RegisterAgent(AMAgent? agent)
    {
        if (_agentMap.ContainsKey(agent.Name))
        {
            throw new  Exception("Agent with name already registered");
        }
        
      // The map stores this wrapper rather than the passed agent, so later lookups by name return
      // the wrapper.
      var agentMake = new welvoro.core.com.agent.api.APIAgent(agent);

       
        
        
            _agentMap.Add(agent.Name, agentMake);
       
        return true;
    }

    /// <summary>
    /// Starts an agent that need not be registered first; both the duplicate check and the map
    /// entry use config.Name.
    /// </summary>
    public bool StartAgent(IAgent<IAgentConfig> agent, IAgentConfig config)
    {

        
       
           
        if ( _agentThreads.TryGetValue(config.Name, out var t))
        {
            throw new Exception("Agent with name already started: " + agent.Name);
        }
        
        IAgentThread thread = new AgentThread(agent);
        agent.Engine = welvoro.core.com.engine.Engine.Instance;
            Instance._agentThreads.Add(config.Name, thread);
            // Indexer assignment adds the agent to the registry or replaces an existing one under
            // the same config name.
            Instance._agentMap[config.Name] = agent;
            
            
            // The agent receives its config before its thread starts running.
            agent.Start(config);
            thread.Start();
        


        return true;
    }

    /// <summary>
    /// Starts an agent registered earlier; it fails if a thread already exists under config.Name or
    /// if nothing is registered under that name.
    /// </summary>
    public bool StartAgent(IAgentConfig config)
    {
        if (_agentThreads.TryGetValue(config.Name, out var t))
        {
            throw new Exception("Agent with name already started: " + config.Name);
        }

        if (!_agentMap.TryGetValue(config.Name, out var agent))
        {
            throw new Exception("No Agent Registered With Name: " + config.Name);
        }
        // The agent takes its clock from the active market named by config.MatchingMarketName, so
        // it runs on that market's time.
        agent.Clock = MarketConfigManager.Instance.GetActiveMarket(config.MatchingMarketName).GetClock();
        IAgentThread thread = new AgentThread(agent);
        agent.Engine = welvoro.core.com.engine.Engine.Instance;
            Instance._agentThreads.Add(config.Name, thread);
            agent.Start(config);
            thread.Start();

        return true;

    }

    public List<IInstrument> SubscribedInstrumentsForAgent(string agentName)
    {
        if (!_agentMap.TryGetValue(agentName, out var agent))
        {
            throw new Exception("No Agent Registered With Name: " + agentName);
        }

        return agent.GetInstrumentInfo().Keys.ToList();
    }

    /// <summary>
    /// Returns the dictionary's live value view, not a copy, so later starts and stops show through
    /// it.
    /// </summary>
    public Dictionary<string, IAgentThread>.ValueCollection GetRunningAgents()
    {

        return _agentThreads.Values;

    }

    /// <summary>
    /// Returns null if no thread is recorded under the name, or if the thread entry is removed but
    /// no agent is registered under it.
    /// </summary>
    public IAgentConfig? StopAgent(string name)
    {

        if (!_agentThreads.TryGetValue(name, out var thread))
        {
            return null;
        }

        _agentThreads.Remove(name);
        if (!_agentMap.TryGetValue(name, out var agent))
        {
            return null;
        }
        

        // Stop is called on the thread's own agent, using the config held by the registered agent.
        thread.Agent.Stop(agent.AgentConfig);
        
        // The agent stays in the registry, so StartAgent(config) with this same name can start it
        // again.
        return agent.AgentConfig;

    }

    public void SendSecurityDefinitions(string agentName)
    {
        IAgent<IAgentConfig> agent = GetAgent(agentName);
        
        //this is sent so that the agent knows all the markets and 
        //securities
        foreach (var market in MarketConfigManager.Instance.GetActiveMarkets())
        {
            // One timestamp is read per market, so every definition event from that market carries
            // the same time.
            long simulationTimeStampNano = market.GetClock().GetNanoTime();
            IDictionary<IInstrument, IInstrument> map = market.GetSecurityDefinitionMap();
            // The definition map is locked while it is iterated, to keep it consistent with other
            // code that locks on it.
            lock (map)
            {
                foreach (var secDef in map)
                {
                    // Instruments whose matching market the agent's strategy is not listening to
                    // are skipped and never enqueued.
                    if (!agent.IsStrategyListeningToSimulationId(secDef.Key.MatchingMarketID))
                    {
                        continue;
                    }
                    
                    // Each event carries the definition as the map value; the null slot is left
                    // empty for instrument events.
                    IAgentEvent secDefEvent = new AgentEvent(
                        market,
                        simulationTimeStampNano,
                        AgentEventTypeEnum.Instrument,
                        null,
                        secDef.Value);
                    
                    agent.EnqueueEvent(secDefEvent);
                }
            }
        }

        // A non-threaded agent has no thread to drain its queue, so the queued definitions are
        // processed here, synchronously.
        if (!agent.IsThreaded)
        {
            agent.ProcessAgentEvents();
        }
    }
    
    public IAgentData CreateAgentData(IAgentConfig config)
    {
        throw new System.NotImplementedException();
    }
    
    public IAgentData CreateAgentData(IAgent<IAgentConfig> agent)
    {
        throw new System.NotImplementedException();
    }
    
    public void SendConfigUpdate(IAgentConfig config)
    {
        throw new System.NotImplementedException();
    }

    /// <summary>
    /// This throws when the name is unknown rather than returning null, despite the nullable return
    /// type.
    /// </summary>
    public IAgent<IAgentConfig>? GetAgent(string name)
    {
        if (!_agentMap.TryGetValue(name, out var agent))
        {
            throw new Exception("Agent Not Found " + name);
        }

        return agent;
        

    }

    public IAgentConfig? GetAgentConfig(string configName)
    {
        throw new NotImplementedException();
    }

    public List<string> GetAgentConfigNames()
    {
        throw new NotImplementedException();
    }

    public List<IAgentConfig> GetAgentConfigs()
    {
        throw new NotImplementedException();
    }
    
    
    public void SetEngine(IEngine engine)
    {
        throw new System.NotImplementedException();
    }

    public long ServerID
    {
        get => _serverId;
        set => _serverId = value;
    }

    public int InitialQueueSize
    {
        get => _initialQueueSize;
        set => _initialQueueSize = value;
    }

    public void ForceStrategyDetailsToUI()
    {
        throw new NotImplementedException();
    }
}
