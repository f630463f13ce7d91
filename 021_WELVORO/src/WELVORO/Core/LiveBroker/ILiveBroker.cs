using System;
using System.Collections.Generic;

namespace WELVORO.Core.LiveBroker;

// ---- Command DTOs ----

/// <summary>Place a market order.</summary>
public sealed class LiveBrokerPlaceMarketOrderRequest
{
    public string? TimeInForce { get; init; }
    public long SymbolId { get; init; }
    public int Side { get; init; }
    public long Volume { get; init; }
    public string? Label { get; init; }
    public string? Comment { get; init; }
    public BrokerEntryProtection EntryProtection { get; init; }
    public bool? EnableExtendedHours { get; init; }
}

/// <summary>Place a pending (limit / stop / stop-limit) entry.</summary>
public sealed class LiveBrokerPlacePendingOrderRequest
{
    public string? TimeInForce { get; init; }
    public long SymbolId { get; init; }
    public int Side { get; init; }
    public int OrderType { get; init; }
    public long Volume { get; init; }
    public double? LimitPrice { get; init; }
    public double? StopPrice { get; init; }
    public string? Label { get; init; }
    public string? Comment { get; init; }
    public BrokerEntryProtection EntryProtection { get; init; }
    public bool? EnableExtendedHours { get; init; }
}

/// <summary>Close an existing open position.</summary>
public sealed class LiveBrokerClosePositionRequest
{
    public long PositionId { get; init; }

    /// <summary>Expected side of the target position.</summary>
    public int? ExpectedSide { get; init; }

    /// <summary>Volume to close. Leave null for a full close.</summary>
    public long? Volume { get; init; }
}

/// <summary>Amend SL / TP on an open position.</summary>
public sealed class LiveBrokerAmendPositionProtectionRequest
{
    public long PositionId { get; init; }
    public double? StopLoss { get; init; }
    public double? TakeProfit { get; init; }
    /// <summary>
    /// Clearing is a separate flag from the nullable StopLoss value.
    /// </summary>
    public bool ClearStopLoss { get; init; }
    public bool ClearTakeProfit { get; init; }
}

/// <summary>Amend limit / stop price on a pending order.</summary>
public sealed class LiveBrokerAmendPendingOrderRequest
{
    public long OrderId { get; init; }
    public double? LimitPrice { get; init; }
    public double? StopPrice { get; init; }
}

/// <summary>Cancel a pending order by id.</summary>
public sealed class LiveBrokerCancelOrderRequest
{
    public long OrderId { get; init; }
}

/// <summary>Request body for a trendbar readback.</summary>
public sealed class LiveBrokerTrendbarsRequest
{
    public long SymbolId { get; init; }
    public int Period { get; init; }
    public long FromTimestamp { get; init; }
    public long ToTimestamp { get; init; }

    /// <summary>Per-request trendbar cap. Defaults to <c>8_192</c>.</summary>
    public int PageSize { get; init; } = 8192;
}

/// <summary>Response body for a trendbar readback.</summary>
public sealed class LiveBrokerTrendbarsResponse
{
    /// <summary>
    /// Defaults to an empty list so that a page with no bars reads as empty rather than null.
    /// </summary>
    public List<string> TrendbarsBase64 { get; init; } = [];
    public bool HasMore { get; init; }
    public long? NextFromTimestamp { get; init; }
}

/// <summary>Request body for a tick-data readback.</summary>
public sealed class LiveBrokerTickDataRequest
{
    public long SymbolId { get; init; }
    public int QuoteType { get; init; }
    public long FromTimestamp { get; init; }
    public long ToTimestamp { get; init; }

    /// <summary>Per-page tick cap. Defaults to <c>8_192</c>.</summary>
    public int PageSize { get; init; } = 8192;

    /// <summary>Continuation token from a prior paged tick-data response for this exact request.</summary>
    public string? ContinuationToken { get; init; }

    /// <summary>Count of rows at FromTimestamp that the caller has already consumed from the prior
    /// boundary page.</summary>
    public int SkipAtFromTimestamp { get; init; }
}

/// <summary>Response body for a tick-data readback.</summary>
public sealed class LiveBrokerTickDataResponse
{
    /// <summary>
    /// Defaults to an empty list so that an empty page needs no null check.
    /// </summary>
    public List<LiveBrokerTickDto> Ticks { get; init; } = [];
    public bool HasMore { get; init; }
    /// <summary>
    /// Echo this into the next LiveBrokerTickDataRequest only with the same symbol, quote type,
    /// range and page size, since the token belongs to that exact request.
    /// </summary>
    public string? ContinuationToken { get; init; }
    public long? NextFromTimestamp { get; init; }
    /// <summary>
    /// Rows that share a timestamp can straddle a page boundary. If a page ends with 3 rows at time
    /// T and more remain at T, the next request uses FromTimestamp = T and SkipAtFromTimestamp = 3,
    /// so those 3 are not returned twice.
    /// </summary>
    public int NextSkipAtFromTimestamp { get; init; }
}

/// <summary>One tick row payload.</summary>
public sealed class LiveBrokerTickDto
{
    public long Timestamp { get; init; }
    public long Tick { get; init; }
}

public sealed class LiveBrokerAccountPositionDto
{
    public long SymbolId { get; init; }
    /// <summary>
    /// The sign of the volume is part of the value, so do not take its absolute value.
    /// </summary>
    public long SignedVolume { get; init; }
    public DateTime ObservedAtUtc { get; init; }
}

public sealed class LiveBrokerOwnedEntryDto
{
    public long OrderId { get; init; }
    public long FilledVolume { get; init; }
}

public sealed class LiveBrokerFindOwnExitOrdersRequest
{
    public long SymbolId { get; init; }
    public List<long> OrderIds { get; init; } = [];
}

public sealed class LiveBrokerFindOwnExitOrdersResponse
{
    public List<long> ExitOrderIds { get; init; } = [];
}

/// <summary>
/// Unlike the plain amend request, this also carries the entry orders and volumes the caller
/// attributes to the position.
/// </summary>
public sealed class LiveBrokerAmendOwnedPositionProtectionRequest
{
    public long PositionId { get; init; }
    /// <summary>
    /// Defaults to an empty list when no entry ids are supplied.
    /// </summary>
    public List<long> EntryOrderIds { get; init; } = [];
    public double? StopLoss { get; init; }
    public double? TakeProfit { get; init; }
    public bool ClearStopLoss { get; init; }
    public bool ClearTakeProfit { get; init; }

    /// <summary>Holder-inclusive signed volume for current-position attribution matching.</summary>
    public long? HolderVolume { get; init; }

    /// <summary>Per-entry attribution with holder-attributed filled volumes.</summary>
    public List<LiveBrokerOwnedEntryDto>? Entries { get; init; }
}

/// <summary>Policy request for the resize-protection gate.</summary>
public sealed class LiveBrokerSetResizeProtectionPolicyRequest
{
    public bool Enabled { get; init; }
}
