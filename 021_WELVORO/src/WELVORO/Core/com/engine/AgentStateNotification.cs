/*
 * Carries an agent's name and state as a notification; the state is fixed at construction, while
 * the name can be reassigned.
 */
using welvoro.model.com.agent.enums;
using welvoro.model.com.engine;

namespace welvoro.core.com.engine;

public class AgentStateNotification : INotification
{
    private string _name;
    private AgentStateEnum _state;
    public string Name { get => _name; set => _name = value; }
    public AgentStateEnum State => _state;
    
    public AgentStateNotification(string name, AgentStateEnum state)
    {
        _name = name;
        _state = state;
    }
    
}
