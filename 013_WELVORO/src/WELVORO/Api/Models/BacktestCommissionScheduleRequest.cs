/*
 * An immutable record bound from JSON that carries a backtest commission schedule: its currency,
 * effective window, accumulation and settlement settings, and its components.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>
/// Any JSON property that matches no member makes deserialization fail rather than being silently
/// ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record BacktestCommissionScheduleRequest(
    string Currency,
    string Version,
    DateTime EffectiveFromUtc,
    DateTime? EffectiveToUtc,
    string AccumulationPeriod,
    string AccumulationTimeZoneId,
    string AccumulationGroupId,
    string AccumulationScope,
    string SettlementMode,
    string SettlementRounding,
    decimal SettlementRoundingIncrement,
    string OrderAssessmentLifecycle,
    List<BacktestCommissionComponentRequest> Components);
