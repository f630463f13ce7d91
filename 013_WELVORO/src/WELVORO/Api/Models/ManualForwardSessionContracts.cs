/*
 * Defines the request and response shapes for manual forward sessions: starting and operating a
 * session, reading its status, changing speed and chart settings, placing and closing orders, and
 * fetching bars, indicators and results. Every type is a sealed record with init-only properties,
 * so an instance is set once at creation and changed only by copying it with a with-expression.
 * String properties default to an empty string and lists to empty lists, so a JSON body that omits
 * them deserializes to those values instead of null. Nullable properties let a caller leave a
 * value unset, which is distinct from sending zero or false.
 */
using System.Text.Json.Serialization;
using WELVORO.Core.Trading.Manual;

namespace WELVORO.Api.Models;

/// <summary>
/// Describes one instrument. Digits and Pip carry price precision, and MinLot, MaxLot and LotStep
/// carry volume limits. ContractSize is nullable, so an instrument can report none.
/// </summary>
public sealed record ManualForwardInstrumentDto
{
    public string Symbol { get; init; } = "";
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "";
    public int Digits { get; init; }
    public decimal Pip { get; init; }
    public decimal MinLot { get; init; }
    public decimal MaxLot { get; init; }
    public decimal LotStep { get; init; }
    public decimal? ContractSize { get; init; }
    public bool SupportsDecisionTruth { get; init; }
}

/// <summary>
/// Summarizes a running session and its running totals. CurrentSimTimeUtc and
/// LastBarBoundaryReachedUtc are nullable, so they can be reported as absent. The other timestamps
/// are plain DateTime and read as DateTime.MinValue when never assigned.
/// </summary>
public sealed record ManualForwardSessionDto
{
    public string SessionId { get; init; } = "";
    public long AccountId { get; init; }
    public string BrokerUserId { get; init; } = "";
    /// <summary>
    /// Defaults to "CBot" here and in most other records, so a body that omits it deserializes with
    /// that value.
    /// </summary>
    public string SourcePath { get; init; } = "CBot";
    public string Symbol { get; init; } = "";
    public string Timeframe { get; init; } = "";
    public DateTime WindowStartUtc { get; init; }
    public DateTime WindowEndUtc { get; init; }
    public DateTime? CurrentSimTimeUtc { get; init; }
    public string State { get; init; } = "";
    public decimal StartEquity { get; init; }
    public string Currency { get; init; } = "";
    public int TotalOpenedTrades { get; init; }
    public int TotalClosedTrades { get; init; }
    public decimal ClosedTradesPnl { get; init; }
    public decimal OpenPositionsPnl { get; init; }
    public decimal CurrentEquity { get; init; }
    public decimal GrossProfit { get; init; }
    public decimal GrossLoss { get; init; }
    public decimal Commission { get; init; }
    public decimal Swap { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public DateTime? LastBarBoundaryReachedUtc { get; init; }
    public DateTime LastHeartbeatUtc { get; init; }
}

/// <summary>
/// Every session setting except LookbackBars is nullable, so an omitted value arrives as null
/// rather than zero. LookbackBars instead falls back to 1200.
/// </summary>
public sealed record ManualForwardStartSessionRequest
{
    public long AccountId { get; init; }
    public string Symbol { get; init; } = "";
    public string Timeframe { get; init; } = "";
    public int LookbackBars { get; init; } = 1200;
    public decimal? StartEquity { get; init; }
    public decimal? Duration { get; init; }
    public decimal? ChartHeight { get; init; }
    public decimal? ZoomLevel { get; init; }
    public bool? SoundAlert { get; init; }
    public string? BrokerUserId { get; init; }
    public DateTime? StartUtc { get; init; }
    public DateTime? EndUtc { get; init; }
}

/// <summary>
/// Repeats the start request's settings as non-nullable fields. An omitted value therefore arrives
/// as zero, false or DateTime.MinValue rather than null, and cannot be told apart from one sent
/// explicitly. The operation id, schema version, fingerprint and idempotency key travel alongside
/// them.
/// </summary>
public sealed record ManualForwardOperationRequest
{
    public string OperationId { get; init; } = "";
    public int OperationSchemaVersion { get; init; }
    public string OperationFingerprint { get; init; } = "";
    public string IdempotencyKey { get; init; } = "";
    public string? LogicalSessionId { get; init; }
    public string? AccessSession { get; init; }
    public string Guid { get; init; } = "";
    public string Username { get; init; } = "";
    public long AccountId { get; init; }
    public string BrokerUserId { get; init; } = "";
    public string SourcePath { get; init; } = "CBot";
    /// <summary>
    /// Defaults to "Demo" when the body omits it.
    /// </summary>
    public string Environment { get; init; } = "Demo";
    public string Symbol { get; init; } = "";
    public string Timeframe { get; init; } = "";
    public int LookbackBars { get; init; } = 1200;
    public decimal StartEquity { get; init; }
    public decimal Duration { get; init; }
    public decimal ChartHeight { get; init; }
    public decimal ZoomLevel { get; init; }
    public bool SoundAlert { get; init; }
    public DateTime StartUtc { get; init; }
    public DateTime EndUtc { get; init; }
    /// <summary>
    /// Held as a string rather than a DateTime, so its format is not checked when the body is
    /// deserialized.
    /// </summary>
    public string RequestedAtUtc { get; init; } = "";
}

/// <summary>
/// Names a session by SessionId along with the same account and identity fields the other session
/// requests carry.
/// </summary>
public sealed record ManualForwardSessionStatusRequest
{
    public string SessionId { get; init; } = "";
    public string Guid { get; init; } = "";
    public string Username { get; init; } = "";
    public long AccountId { get; init; }
    public string BrokerUserId { get; init; } = "";
    public string SourcePath { get; init; } = "CBot";
    public string? AccessSession { get; init; }
}

/// <summary>
/// Speed is a free-form string with no enumerated values. StartEquity is nullable, so a speed
/// change can leave it unset.
/// </summary>
public sealed record ManualForwardSpeedRequest
{
    public string SessionId { get; init; } = "";
    public string Speed { get; init; } = "";
    public decimal? StartEquity { get; init; }
    public string RequestOwner { get; init; } = "manual_forward";
    /// <summary>
    /// Defaults to true, as WaitForExecutionSettled does on the order requests.
    /// </summary>
    public bool AcquirePositionSettled { get; init; } = true;
    public long AccountId { get; init; }
    public string BrokerUserId { get; init; } = "";
    public string Guid { get; init; } = "";
    public string Username { get; init; } = "";
    public string SourcePath { get; init; } = "CBot";
    public string? AccessSession { get; init; }
}

/// <summary>
/// Each setting is nullable, so a request can leave any of them unset. A request with only
/// SessionId changes no named setting.
/// </summary>
public sealed record ManualForwardSettingsRequest
{
    public string SessionId { get; init; } = "";
    public decimal? ChartHeight { get; init; }
    public decimal? ZoomLevel { get; init; }
    public bool? SoundAlert { get; init; }
}

/// <summary>
/// Session defaults to a new empty ManualForwardSessionDto, so it is never null even when the
/// sender does not assign it. The operation identity fields are nullable here, unlike in the
/// request.
/// </summary>
public sealed record ManualForwardOperationResponse
{
    public string Status { get; init; } = "";
    public ManualForwardSessionDto Session { get; init; } = new();
    public string? OperationId { get; init; }
    public int OperationSchemaVersion { get; init; }
    public string? OperationFingerprint { get; init; }
    public string? IdempotencyKey { get; init; }
    public string? LogicalSessionId { get; init; }
    public string? AccessSession { get; init; }
    /// <summary>
    /// Nullable, like ReplyAtUtc and ExpiresAfterSeconds, so a reply can omit sequencing and
    /// expiry.
    /// </summary>
    public long? SessionSeq { get; init; }
    public DateTime? ReplyAtUtc { get; init; }
    public int? ExpiresAfterSeconds { get; init; }
}

/// <summary>
/// MaxEquityPoints defaults to 500 when the body omits it.
/// </summary>
public sealed record ManualForwardResultsRequest
{
    public string SessionId { get; init; } = "";
    public int MaxEquityPoints { get; init; } = 500;
}

/// <summary>
/// Account and EquityCurve default to new empty instances, so neither is null on an unset response.
/// </summary>
public sealed record ManualForwardResultsResponse
{
    public string SessionId { get; init; } = "";
    public long AccountId { get; init; }
    public string BrokerUserId { get; init; } = "";
    public DateTime? CurrentSimTimeUtc { get; init; }
    public ManualForwardAccountSnapshot Account { get; init; } = new();
    public decimal TotalRealizedPnl { get; init; }
    public decimal TotalClosedTradesPnl { get; init; }
    public decimal OpenPositionsPnl { get; init; }
    public decimal CurrentEquity { get; init; }
    /// <summary>
    /// Set separately from EquityCurve, so nothing in this type ties it to the list's Count.
    /// </summary>
    public int EquityPointCount { get; init; }
    public List<ManualForwardEquityPointDto> EquityCurve { get; init; } = new();
    public string SourcePath { get; init; } = "CBot";
    public long Sequence { get; init; }
    public string Status { get; init; } = "";
    public decimal TotalReturnPct { get; init; }
    public decimal MaxDrawdownPct { get; init; }
    public decimal ProfitFactor { get; init; }
    /// <summary>A fraction (0.55) or a percentage (55); the report reads values up to 1 as fractions.</summary>
    public decimal WinRate { get; init; }
    public int TotalTrades { get; init; }
}

/// <summary>
/// ThroughUtc is a nullable string, so a request can omit the cutoff entirely. Its date format is
/// not checked at deserialization.
/// </summary>
public sealed record ManualForwardBarsRequest
{
    public string SessionId { get; init; } = "";

    public string? ThroughUtc { get; init; }
}

public sealed record ManualForwardBarsResponse
{
    public string SessionId { get; init; } = "";
    public string Symbol { get; init; } = "";
    public string Timeframe { get; init; } = "";
    /// <summary>
    /// A nullable string, so a response may carry no generation marker.
    /// </summary>
    public string? MonotonicGeneration { get; init; }
    public bool Complete { get; init; }
    public List<ManualForwardBarDto> Bars { get; init; } = new();
}

/// <summary>
/// MaxPoints and Recompute are nullable, so a request can leave either unset instead of sending
/// zero or false.
/// </summary>
public sealed record ManualForwardIndicatorsRequest
{
    public string SessionId { get; init; } = "";
    public string Symbol { get; init; } = "";
    public string Timeframe { get; init; } = "";

    public string? ThroughUtc { get; init; }

    public int? MaxPoints { get; init; }

    public bool? Recompute { get; init; }
}

public sealed record ManualForwardIndicatorsResponse
{
    public string SessionId { get; init; } = "";
    /// <summary>
    /// The initializer reads ManualForwardIndicatorProvider.StrategyId each time an instance is
    /// created without an explicit value.
    /// </summary>
    public string StrategyId { get; init; } = ManualForwardIndicatorProvider.StrategyId;
    public string Timeframe { get; init; } = "";
    public DateTime? ThroughUtc { get; init; }

    /// <summary>
    /// Indicators, Declared and Unavailable each default to an empty list, so a response with
    /// nothing to report still serializes three arrays.
    /// </summary>
    public List<ChartIndicatorSeriesDto> Indicators { get; init; } = new();
    public List<ManualForwardDeclaredIndicatorDto> Declared { get; init; } = new();
    public List<UnavailableChartIndicatorDto> Unavailable { get; init; } = new();
}

/// <summary>
/// Defaults to a market buy of 0.01. Price is non-nullable, so an omitted price arrives as 0.
/// StopLoss and TakeProfit are nullable, so either can be left off.
/// </summary>
public sealed record ManualForwardOrderRequest
{
    public string SessionId { get; init; } = "";
    public BacktestOrderActionType Action { get; init; } = BacktestOrderActionType.MarketBuy;
    public decimal Volume { get; init; } = 0.01m;
    public decimal Price { get; init; }
    public decimal? StopLoss { get; init; }
    public decimal? TakeProfit { get; init; }
    public string Comment { get; init; } = "";
    public bool ClosePosition { get; init; }
    public string RequestOwner { get; init; } = "manual_forward";
    public bool WaitForExecutionSettled { get; init; } = true;
    public long AccountId { get; init; }
    public string BrokerUserId { get; init; } = "";
    public string Guid { get; init; } = "";
    public string Username { get; init; } = "";
    public string SourcePath { get; init; } = "CBot";
    public string? AccessSession { get; init; }
}

/// <summary>
/// Closes by PositionId. That id is non-nullable, so an omitted id arrives as 0.
/// </summary>
public sealed record ManualForwardClosePositionRequest
{
    public string SessionId { get; init; } = "";
    public long PositionId { get; init; }
    public string RequestOwner { get; init; } = "manual_forward";
    public bool WaitForExecutionSettled { get; init; } = true;
    public long AccountId { get; init; }
    public string BrokerUserId { get; init; } = "";
    public string Guid { get; init; } = "";
    public string Username { get; init; } = "";
    public string SourcePath { get; init; } = "CBot";
    public string? AccessSession { get; init; }
}

/// <summary>
/// Order is nullable, so a response can carry Accepted and Action with no order attached. Account
/// defaults to an empty snapshot.
/// </summary>
public sealed record ManualForwardOrderActionResponse
{
    public string SessionId { get; init; } = "";
    public long Seq { get; init; }
    public bool Accepted { get; init; }
    public string Action { get; init; } = "";
    public BacktestOrderDto? Order { get; init; }
    public ManualForwardAccountSnapshot Account { get; init; } = new();
}

/// <summary>
/// Reports one participant change with its sequence number, access state and restart requirement.
/// It can also carry the full session status and an account snapshot.
/// </summary>
public sealed record ManualForwardParticipantChangeResponse
{
    public string SessionId { get; init; } = "";
    public long Seq { get; init; }
    public string ChangeType { get; init; } = "";
    public string ParticipantId { get; init; } = "";
    public DateTime ChangedAtUtc { get; init; }
    public string AccessState { get; init; } = "";
    public string RestartRequirement { get; init; } = "";
    /// <summary>
    /// This nests the whole status response, so on the wire its fields sit under Session.
    /// </summary>
    public ManualForwardSessionStatusResponse? Session { get; init; }
    public ManualForwardAccountSnapshot Account { get; init; } = new();
}

/// <summary>
/// Unlike ManualForwardSessionDto, CurrentSimTimeUtc is non-nullable here, and CreatedAtUtc and
/// LastHeartbeatUtc are strings rather than DateTime values. Their format is not checked on
/// deserialization.
/// </summary>
public sealed record ManualForwardEumBacktestSessionDto
{
    public string SessionId { get; init; } = "";
    public long AccountId { get; init; }
    public string BrokerUserId { get; init; } = "";
    public string Environment { get; init; } = "Demo";
    public string Symbol { get; init; } = "";
    public string Timeframe { get; init; } = "";
    public DateTime WindowStartUtc { get; init; }
    public DateTime WindowEndUtc { get; init; }
    public DateTime CurrentSimTimeUtc { get; init; }
    public string State { get; init; } = "";
    /// <summary>
    /// Balance, Equity, Margin, FreeMargin and LastPrice are plain decimals, so an unset value
    /// reads as 0 rather than absent.
    /// </summary>
    public decimal Balance { get; init; }
    public decimal Equity { get; init; }
    public decimal Margin { get; init; }
    public decimal FreeMargin { get; init; }
    public decimal LastPrice { get; init; }
    public int OpenPositionCount { get; init; }
    public int PendingOrderCount { get; init; }
    /// <summary>
    /// CompletedCommandCount and CompletedQueryCount default to 0 when the body omits them.
    /// </summary>
    public int CompletedCommandCount { get; init; }
    public int CompletedQueryCount { get; init; }
    public string CreatedAtUtc { get; init; } = "";
    public string LastHeartbeatUtc { get; init; } = "";
}
