/*
 * Backtest margin schedule request whose JSON deserialization rejects unknown properties; the
 * tiers and three text options may be null.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record BacktestMarginScheduleRequest(
    string Symbol,
    int FromExchangeTimeZoneOffsetHours,
    string? CurrentTier,
    string? OversizedPolicy,
    decimal BaseEquityForBypass,
    string? QuoteCurrency,
    List<BacktestLeverageTierRequest>? Tiers);
