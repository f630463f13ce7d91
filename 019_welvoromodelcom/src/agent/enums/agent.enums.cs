namespace welvoro.model.com.agent.enums
{
    /// <summary>
    /// The kinds of event an agent can receive in its queue.
    /// </summary>
    public enum AgentEventTypeEnum
    {
        Instrument
        , SecurityStatusChange
        , BookChange
        , TimeAndSales
        , SessionHighLow
        , ExecutionReport
        , PositionChange
        , TradeAutoAck
        , MarketOrderComplete
        , MarketOrderFailed
        , ConfigChange
        , IoError
        , AgentStart
        , AgentStop
        , Logon
        , Logout
        , AgentAdded
        , AgentRemoved
        , AgentAlgoStateChanged
        , InterAgentMessage
        , UserAlert
        , Timer
        , MarketEvent
        , AgentInternal 
        , MarketStateChange
    }

    /// <summary>
    /// The agent's lifecycle. Invalid_Config marks an agent whose configuration could not be used.
    /// </summary>
    public enum AgentStateEnum
    {
        Stopped
        , Starting
        , Running
        , Stopping
        , Invalid_Config
    }

    
    /// <summary>
    /// Separate from the lifecycle state: an agent can be Running while its algorithm is Suspended
    /// or Warming.
    /// </summary>
    public enum AlgoStateEnum
    {
        Trading
        ,
        Suspended
        ,
        Warming
    }
}
