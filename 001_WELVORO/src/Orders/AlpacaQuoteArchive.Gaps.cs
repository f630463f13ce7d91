namespace Orders;

internal sealed partial class AlpacaQuoteArchive
{
    /// <summary>
    /// The price scale being checked and whether any encoded value has left the Int32 range.
    /// </summary>
    private struct FlushState
    {
        public int Position;
        public bool IsComplete;
    }

    private struct CancellationHolder
    {
        public CancellationToken Token;
    }

    /// <summary>
    /// Trade records grouped by exchange-time key, and the identities already added.
    /// </summary>
    private struct IndexCache
    {
        public SortedDictionary<long, List<TickRecord>> ByTimestamp;
        public Dictionary<(int, int, long, long), TickRecord> ByKey;
    }
}
