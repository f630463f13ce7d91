namespace WELVORO.Core.LiveBroker;

/// <summary>A broker client that can fetch the latest quote of a symbol on request.</summary>
public interface ILiveBrokerLatestQuoteSource
{
    /// <summary>False when the client implements the interface but its venue has no quote endpoint.</summary>
    bool SupportsLatestQuote { get; }

    /// <summary>The latest quote, or null when the broker has none for the symbol.</summary>
    Task<LiveBrokerLatestQuote?> GetLatestQuoteAsync(
        long symbolId,
        CancellationToken cancellationToken = default);
}
