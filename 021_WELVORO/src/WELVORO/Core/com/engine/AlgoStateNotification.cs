/*
 * Pairs an algorithm name with its AlgoStateEnum state for notification. The name can be
 * reassigned after construction, but the state cannot.
 */
using welvoro.model.com.agent.enums;
using welvoro.model.com.engine;
using System;

namespace welvoro.core.com.engine
{
    public class AlgoStateNotification : INotification
    {
        private String _name;
        private AlgoStateEnum _state;

        public AlgoStateNotification(string name, AlgoStateEnum state)
        {
            _name = name;
            _state = state;
        }

        public string Name { get => _name; set => _name = value; }
        public AlgoStateEnum State { get => _state; }
    }
}
