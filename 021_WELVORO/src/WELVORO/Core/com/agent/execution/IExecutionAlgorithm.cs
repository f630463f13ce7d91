namespace welvoro.core.com.agent.execution
{
    /// <summary>
    /// Implementations subscribe to events when constructed and must release them through CloseDay.
    /// </summary>
    public interface IExecutionAlgorithm
    {
        /// <summary>
        /// This should unsubscribe any leftover subscriptions that the algorithm set on day close.
        /// </summary>
        void CloseDay();
    }
}
