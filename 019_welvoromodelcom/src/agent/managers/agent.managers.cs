/*
 * Declares the manager that registers agents and starts them, either from a config alone or from
 * an agent plus a config. It stops agents by name and answers lookups of agents, configs and the
 * instruments an agent subscribes to. It also holds the server id and the initial queue size, and
 * it receives the engine through SetEngine.
 */
using welvoro.model.api.com.agent;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent.enums;
using welvoro.model.com.engine;
using welvoro.model.com.io;
using System.Collections.Generic;

namespace welvoro.model.com.agent.managers
{
    public interface IAgentConfigManager
    {
        void Init();
        bool RegisterAgent(AMAgent agent);
        bool StartAgent(IAgent<api.com.config.IAgentConfig> agent, api.com.config.IAgentConfig config);
        bool StartAgent(api.com.config.IAgentConfig config);
        List<IInstrument> SubscribedInstrumentsForAgent(string agentName);
        /// <summary>
        /// The return type is the value view of a string-keyed Dictionary of IAgentThread, which
        /// ties implementers to keeping running agents in such a dictionary.
        /// </summary>
        Dictionary<string, IAgentThread>.ValueCollection GetRunningAgents();
        api.com.config.IAgentConfig StopAgent(string name);
        void SendSecurityDefinitions(string agentName);
        IAgentData CreateAgentData(api.com.config.IAgentConfig config);
        IAgentData CreateAgentData(IAgent<api.com.config.IAgentConfig> agent);
        void SendConfigUpdate(api.com.config.IAgentConfig config);
        IAgent<api.com.config.IAgentConfig> GetAgent(string name);
        api.com.config.IAgentConfig GetAgentConfig(string configName);
        List<string> GetAgentConfigNames();
        List<api.com.config.IAgentConfig> GetAgentConfigs();
        void SetEngine(IEngine engine);
        long ServerID { get; set; }
        int InitialQueueSize { get; set; }
        void ForceStrategyDetailsToUI();
    }
}
