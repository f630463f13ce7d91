namespace welvoro.model.com.io
{
    /// <summary>
    /// Processor of high-frequency events that markets and agents can be handed.
    /// </summary>
    public interface IHighFrequencyEventProcessor
    {
    }
}
