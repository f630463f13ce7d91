using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;

namespace WELVORO.Api.Models;

// The live depth service's broadcasts (LiveMarketDepthService).

/// <summary>A session's Level 2 book, its first levels a side.</summary>
public sealed record LiveDepthWsMessage : WsMessage
{
    public string Type { get; init; } = "live-depth";
    public string SessionId { get; init; } = "";
    public string? Symbol { get; init; }
    public long TimestampUnixMilliseconds { get; init; }
    public long SizeScale { get; init; } = 1;
    public IReadOnlyList<DepthLevel> Bids { get; init; } = [];
    public IReadOnlyList<DepthLevel> Asks { get; init; } = [];
}

/// <summary>A session's market-by-order book, its first levels a side and orders a level.</summary>
public sealed record LiveMarketByOrderWsMessage : WsMessage
{
    public string Type { get; init; } = "live-market-by-order";
    public string SessionId { get; init; } = "";
    public string? Symbol { get; init; }
    public long TimestampUnixMilliseconds { get; init; }
    public List<LiveMarketByOrderLevelDto> Bids { get; init; } = [];
    public List<LiveMarketByOrderLevelDto> Asks { get; init; } = [];
}

/// <summary>The trade prints a session received since the last broadcast.</summary>
public sealed record LiveTradePrintsWsMessage : WsMessage
{
    public string Type { get; init; } = "live-trade-prints";
    public string SessionId { get; init; } = "";
    public string? Symbol { get; init; }
    public IReadOnlyList<TradePrint> Prints { get; init; } = [];
}

/// <summary>A session's order-flow bars and its session volume profile.</summary>
public sealed record LiveOrderFlowWsMessage : WsMessage
{
    public string Type { get; init; } = "live-order-flow";
    public string SessionId { get; init; } = "";
    public string? Symbol { get; init; }
    public string? Timeframe { get; init; }
    public decimal? TickSize { get; init; }
    public bool Synthetic { get; init; }
    public long SizeScale { get; init; } = 1;
    public IReadOnlyList<LiveOrderFlowLevelDto> SessionProfile { get; init; } = [];
    public IReadOnlyList<LiveOrderFlowBarDto> Bars { get; init; } = [];
}

/// <summary>The bid and ask volume traded at one price.</summary>
public sealed record LiveOrderFlowLevelDto(decimal Price, decimal BidVolume, decimal AskVolume);

/// <summary>One order-flow bar: its prices, volumes, delta range and cells by price.</summary>
public sealed record LiveOrderFlowBarDto(
    DateTime StartUtc,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    decimal Volume,
    decimal BidVolume,
    decimal AskVolume,
    decimal MaxDelta,
    decimal MinDelta,
    IReadOnlyList<LiveOrderFlowLevelDto> Cells);

/// <summary>
/// A running live session's market-data health (LiveTradingService.PublishFeedHealth): failed
/// once its feed faulted or the session failed, stale while its live input is stale, else healthy.
/// </summary>
public sealed record LiveFeedHealthWsMessage : WsMessage
{
    public string Type { get; init; } = "live-feed-health";
    public string SessionId { get; init; } = "";
    public string State { get; init; } = "";
    public string? Details { get; init; }
    public DateTime? FaultAtUtc { get; init; }
    public DateTime? LastSpotAtUtc { get; init; }
    public DateTime ObservedAtUtc { get; init; }
}
