/*
 * Describes one history series to load: its file, symbol, resolution and format, whether it
 * exists, its contract details and an error text.
 */
using WELVORO.Core.Models;

namespace WalkForwardAudit;

/// <summary>
/// The coverage handler uses Path as the store root and selects the series by FeedId, Symbol.Ticker
/// and Resolution.
/// </summary>
internal sealed record HistoryRequest(
    string Id,
    string FeedId,
    string Path,
    string FileName,
    Symbol Symbol,
    Timeframe Resolution,
    bool Exists,
    string Format,
    bool IsContinuous,
    string ContractCode,
    bool IsAdjusted,
    string Error)
{
    /// <summary>Quote ticks rather than trade ticks or bars.</summary>
    public bool QuoteTicks { get; init; }

    /// <summary>The venue's market data feed (Alpaca's iex or sip); blank is the configured one.</summary>
    public string? MarketDataFeed { get; init; }

    /// <summary>The account whose venue serves the history (Binance's profile, cTrader's account).</summary>
    public string? AccountId { get; init; }
}
