/*
 * Immutable records that carry the JSON bodies of a manual forward session: the start request, a
 * single order action, and the status response. The two request records make System.Text.Json
 * reject unknown properties, so a misspelled field fails deserialization instead of being silently
 * ignored; the status response has no such rule.
 */
namespace WELVORO.Api.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Disallow makes deserialization throw a JsonException for any property not mapped here; omitted
/// init properties keep their initializer defaults.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ManualForwardSessionStartRequest(
    string SessionId,
    DateTime ForwardWindowStartUtc,
    DateTime ForwardWindowEndUtc,
    int MaxTimeframeMinutes,
    double FutureDays,
    bool AllowDemoBootstrapFallback,
    int ReplayEndCursor,
    List<ManualForwardStrategyRequest> Strategies,
    List<ManualForwardScreenerRequest> Screeners)
{
    /// <summary>Days of bars before the window that the strategies warm up on.</summary>
    public int WarmupDays { get; init; }

    /// <summary>Replay speed at start: bars of the shortest timeframe a second.</summary>
    public double InitialSpeed { get; init; } = 1;

    /// <summary>How many bars a chart keeps; clamped to 100-20000.</summary>
    public int ChartBarCapacity { get; init; } = 5000;
}

/// <summary>
/// Every parameter after Action defaults to null, so any field missing from the JSON arrives as
/// null.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ManualForwardOrderActionRequest(
    string StrategyId,
    string InstrumentId,
    string Action,
    string? Direction = null,
    decimal? Quantity = null,
    long? OrderId = null,
    long? PositionId = null,
    decimal? StopLoss = null,
    decimal? TakeProfit = null,
    string? ClientOrderId = null,
    decimal? LimitPrice = null);

/// <summary>
/// ForwardWindowEndUtc, CompletedAtUtc and PendingOrders are nullable and may be sent as null.
/// </summary>
public sealed record ManualForwardSessionStatusResponse(
    string SessionId,
    long Cursor,
    string Mode,
    string RunState,
    DateTime SessionStartTimeUtc,
    DateTime CurrentReplayTimeUtc,
    DateTime? ForwardWindowEndUtc,
    double DurationProgress,
    int ElapsedBarCount,
    int RemainingBarCount,
    DateTime StartedAtUtc,
    DateTime? CompletedAtUtc,
    string ErrorMessage,
    int? PendingOrders,
    List<ManualForwardStrategyStatus> Strategies,
    List<ManualForwardScreenerStatus> Screeners);
