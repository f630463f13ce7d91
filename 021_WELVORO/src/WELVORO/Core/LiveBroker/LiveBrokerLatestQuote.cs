using System.IO;

namespace WELVORO.Core.LiveBroker;

/// <summary>Latest top-of-book quote of one symbol, as the broker reports it.</summary>
public sealed class LiveBrokerLatestQuote
{
    public long SymbolId { get; init; }
    public decimal Bid { get; init; }
    public decimal Ask { get; init; }

    /// <summary>Quote time, Unix milliseconds UTC.</summary>
    public long TimestampUnixMilliseconds { get; set; }

    /// <summary>Checks that the quote belongs to the requested symbol and has a usable, uncrossed price and a time.</summary>
    public void Validate(long expectedSymbolId)
    {
        if (SymbolId != expectedSymbolId)
            throw new InvalidDataException("quote symbol does not match the request.");
        if (Bid <= 0m || Ask <= 0m || Bid > Ask)
            throw new InvalidDataException("quote prices are invalid.");
        if (TimestampUnixMilliseconds <= 0)
            throw new InvalidDataException("quote timestamp is invalid.");
    }
}

/// <summary>Reply to a latest-quote request; <see cref="Quote"/> is null when the broker has none.</summary>
public sealed class LiveBrokerLatestQuoteResponse
{
    public LiveBrokerLatestQuote? Quote { get; init; }
}
