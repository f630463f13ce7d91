namespace welvoro.model.api.com.agent
{
    /// <summary>
    /// An agent driven by the engine through its manager and its events handler.
    /// </summary>
    public interface AMAgent
    {
        string Name { get; set; }

        AMAgentManager Manager { get; set; }

        AMAgentEventsHandler EventsHandler { get; set; }

        bool Initialized { get; set; }

        // Initialize agent to account for delays in subscription
        bool init();
    }

}
