/*
 * Describes a timer owned by an agent. Running it does no work itself: it posts an
 * AGENT_TIMER_EVENT carrying the task's id to the agent's event queue. Cancellation is only a flag
 * kept in an inner object. The fire time is whatever SetFutureFireTime last stored, and nothing
 * here derives it from DelayMs or Periodic.
 */
using welvoro.core.com.agent.events;
using welvoro.core.com.utility;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.config;
using welvoro.model.com.agent;
using welvoro.model.com.agent.enums;
using welvoro.model.com.agent.events;
using welvoro.model.com.utility;
using System;

namespace welvoro.core.com.agent
{
    [Serializable]
    public class AgentTimerTask : IAgentTimerTask, IRunnable
    {
        private string _id;
        /// <summary>
        /// The agent is not serialized, so a deserialized task has no agent to post to.
        /// </summary>
        [NonSerialized]
        private IAgent<IAgentConfig> _agent;
        private bool _periodic;
        private long _delayMs;
        long futureFireTimeMes;

        [Serializable]
        private class VirtualScheduledFuture
        { 
            private bool cancelled = false;

            public bool Cancel(bool mayInterrupt)
            {
                cancelled = true;
                return cancelled;
            }

            public bool IsCancelled()
            {
                return cancelled;
            }

            /// <summary>
            /// This mirrors the cancel flag, so a task that has fired but was never cancelled still
            /// reports that it is not done.
            /// </summary>
            public bool IsDone()
            {
                return cancelled;
            }

        }

        VirtualScheduledFuture future = new VirtualScheduledFuture();

        public AgentTimerTask(IAgent<IAgentConfig> agent, string id, long delayMs, bool periodic)
        {
            _agent = agent;
            _id = id;
            _delayMs = delayMs;
            _periodic = periodic;
        }

        public string ID { get => _id; }
        public IAgent<IAgentConfig> Agent { get => _agent; }
        public bool Periodic { get => _periodic; }
        public long DelayMs { get => _delayMs; }

        public void Run()
        {
            // The event is stamped with the value from the agent clock's GetNanoTime.
            Run(_agent.Clock.GetNanoTime());
        }

        public void Run(long timestamp)
        {
            // The id goes into the event so the agent can tell which timer fired; the other two
            // arguments are null.
            IAgentEvent evt = new AgentEvent(null, timestamp, AgentEventTypeEnum.AGENT_TIMER_EVENT, null, _id);
            _agent.EnqueueEvent(evt);
        }

        public bool Cancel()
        {
            return future.Cancel(true);
        }

        public bool IsCancelled()
        {
            return future.IsCancelled();
        }

        public bool IsDone()
        {
            return future.IsDone();
        }

        public long FireTimeMs()
        {
            return futureFireTimeMes;
        }

        public void SetFutureFireTime(long time)
        {
            futureFireTimeMes = time;
        }
    }
}
