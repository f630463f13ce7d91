/*
 * Defines three plain enums, for agent events, agent lifecycle and algorithm state. The upper-case
 * members assigned from earlier ones are aliases and add no new values.
 */
namespace welvoro.model.com.agent.enums
{
    public enum AgentEventTypeEnum
    {
        /// <summary>
        /// There are thirty distinct values, from 0 for Instrument up to 29 for
        /// HIGH_FREQUENCY_EVENT. An alias such as TRADE equals ExecutionReport, so one switch
        /// cannot hold case labels for both. ToString on a value with several names may return any
        /// of them.
        /// </summary>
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
        , CONFIGURATION_REQUEST
        , AGENT_DETAILS
        , AGENT_TIMER_INFO
        , USER_ALERT_ACK
        , HIGH_FREQUENCY_EVENT
        // The names the markets, managers and agents use; where a sender and the agent's event
        // switch name one kind differently, both names stand for the same value.
        , SECURITY_DEFINITION = Instrument
        , SECURITY_STATUS = SecurityStatusChange
        , ORDER_BOOK = BookChange
        , BOOK = BookChange
        , TIME_AND_SALES = TimeAndSales
        , TIME_AND_SALE = TimeAndSales
        , SESSION_HIGH_LOW = SessionHighLow
        , EXECUTION_REPORT = ExecutionReport
        , TRADE = ExecutionReport
        , NEW_EXECUTION_REPORT_MESSAGE = ExecutionReport
        , AGENT_POSITION = PositionChange
        , AUTO_ACK = TradeAutoAck
        , MARKET_ORDER_COMPLETED = MarketOrderComplete
        , MARKET_ORDER_FILL = MarketOrderComplete
        , MARKET_ORDER_FAILED = MarketOrderFailed
        , ORDER_REJECT = MarketOrderFailed
        , CONFIGURATION_CHANGE = ConfigChange
        , AGENT_START = AgentStart
        , AGENT_STOP = AgentStop
        , ALGO_STATE_CHANGE = AgentAlgoStateChanged
        , INTER_STRATEGY_MESSAGE = InterAgentMessage
        , USER_ALERT = UserAlert
        , TIMER_EVENT = Timer
        , AGENT_TIMER_EVENT = Timer
        , MARKET_EVENT = MarketEvent
        , INTERNAL_AGENT_EVENT = AgentInternal
        , MARKET_STATE_CHANGE = MarketStateChange
    }

    public enum AgentStateEnum
    {
        /// <summary>
        /// Stopped is 0, so a fresh field of this type starts as Stopped. STARTED and RUNNING both
        /// equal Running, which is 2.
        /// </summary>
        Stopped
        , Starting
        , Running
        , Stopping
        , Invalid_Config
        , Ready
        // The names the agents and markets use: a started agent is the running one the markets
        // send to.
        , STARTING = Starting
        , STARTED = Running
        , RUNNING = Running
        , STOPPING = Stopping
        , STOPPED = Stopped
    }

    
    /// <summary>
    /// Six separate values, with Trading first at 0. Started and Stopped here are unrelated to
    /// AgentStateEnum's members of the same names. A cast between the two enums maps by number, so
    /// Stopped, 5 here, would become Ready.
    /// </summary>
    public enum AlgoStateEnum
    {
        Trading
        ,
        Suspended
        ,
        Warming
        ,
        Halted
        ,
        Started
        ,
        Stopped
    }
}
