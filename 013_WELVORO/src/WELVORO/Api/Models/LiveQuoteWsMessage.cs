/*
 * Pushes one session's quote for a symbol over the web socket, with optional bid, ask and mid, and
 * a map of further named values; Type defaults to live-quote.
 */
namespace WELVORO.Api.Models;

/// <summary>A live session's quote pushed to the terminals.</summary>
public sealed record LiveQuoteWsMessage : WsMessage
{
    public string Type { get; init; } = "live-quote";
    public string SessionId { get; init; } = "";
    public string Symbol { get; init; } = "";
    public DateTime Timestamp { get; init; }
    public decimal? Bid { get; init; }
    public decimal? Ask { get; init; }
    public decimal? Mid { get; init; }
    public IReadOnlyDictionary<string, decimal?>? Fields { get; init; }
    public bool IsDisplayQuote { get; init; }
}
