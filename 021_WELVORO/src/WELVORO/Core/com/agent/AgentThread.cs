/*
 * Runs an agent on a ThreadBase whose thread name is built from the agent's name, and keeps the
 * agent so callers can look it up.
 */
using welvoro.core.com.utility;
using welvoro.model.api.com.config;
using welvoro.model.com.agent;
using welvoro.model.com.utility;

namespace welvoro.core.com.agent
{
    public class AgentThread : ThreadBase, IAgentThread
    {
        private IAgent<IAgentConfig> _agent;
        
        
        public IAgent<IAgentConfig> Agent { get => _agent; }

        /// <summary>
        /// This lock is static, so a single lock covers every AgentThread and no two Start calls
        /// run at the same time.
        /// </summary>
        private static readonly object startLocker = new object();

        public AgentThread(IAgent<IAgentConfig> agent) : base(agent, "AgentThread " + agent.Name)
        {
            _agent = agent;
        }

        public void Start()
        {
            lock (startLocker)
            {
                base.Start();
            }
        }
    }
}
