/*
 * Holds an agent's mutable description (name, start time, config, algorithm state and agent state)
 * and orders agents so that stopped ones sort ahead of all others, with the name breaking ties.
 */
using welvoro.core.com.agent;
using welvoro.core.com.agent.events;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.config;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent;
using welvoro.model.com.agent.enums;
using welvoro.model.com.agent.events;
using System;
using System.Collections.Concurrent;

namespace welvoro.core.com.agent
{
    [Serializable]
    public class AgentData : IAgentData, IComparable<IAgentData>
    {

        private string _name;
        private long _startTime;
        private IAgentConfig _agentConfig;
        private AlgoStateEnum _algoState;
        private AgentStateEnum _agentState;

        public AgentData(string name)
        {
            _name = name;
        }

        /// <summary>
        /// res ends at -1 when only this agent is STOPPED and at +1 when only the other is, so
        /// stopped agents sort first. When both are stopped, or neither is, res stays 0 and the
        /// name decides. other must be non-null, since its state is read directly.
        /// </summary>
        public int CompareTo(IAgentData? other)
        {
            int res = 0;
            if (_agentState == AgentStateEnum.STOPPED)
            {
                res--;
            }

            if (other.AgentState == AgentStateEnum.STOPPED)
            {
                res++;
            }

            if (res != 0)
            {
                return res;
            }

            // string.CompareTo is culture-sensitive, so the tie-break order follows the current
            // culture.
            return _name.CompareTo(other.Name);
        }

        public string Name { get => _name; set => _name = value; }
        public long StartTime { get => _startTime; set => _startTime = value; }
        public IAgentConfig AgentConfig { get => _agentConfig; set => _agentConfig = value; }
        public AlgoStateEnum AlgoState { get => _algoState; set => _algoState = value; }
        public AgentStateEnum AgentState { get => _agentState; set => _agentState = value; }
    }
}
