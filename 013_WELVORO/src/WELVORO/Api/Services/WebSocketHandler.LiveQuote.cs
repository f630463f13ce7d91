using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class WebSocketHandler
{
    /// <summary>Whether any terminal is connected to receive live quotes.</summary>
    public bool HasClients => !_sockets.IsEmpty;

    /// <summary>A live session's quote.</summary>
    public Task BroadcastLiveQuoteAsync(
        string sessionId,
        string symbol,
        DateTime timestamp,
        decimal? bid,
        decimal? ask,
        decimal? mid,
        IReadOnlyDictionary<string, decimal?>? fields,
        bool isDisplayQuote) =>
        BroadcastToAllAsync(new LiveQuoteWsMessage
        {
            SessionId = sessionId,
            Symbol = symbol,
            Timestamp = timestamp,
            Bid = bid,
            Ask = ask,
            Mid = mid,
            Fields = fields,
            IsDisplayQuote = isDisplayQuote,
        });
}
