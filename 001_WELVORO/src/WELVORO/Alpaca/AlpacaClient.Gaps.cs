namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient
{
    /// <summary>
    /// The order ids already reached while walking an order and its legs.
    /// </summary>
    private struct OrderIdCollector
    {
        public HashSet<string> SeenKeys;
    }

    /// <summary>
    /// Whether the order being linked is still waiting on a retry; the linked entry order is a
    /// fallback parent only then.
    /// </summary>
    private struct ClientFlagPair
    {
        public bool IsRetryPending;
    }
}
