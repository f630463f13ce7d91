/*
 * An immutable record bound from JSON that describes one commission component of a backtest
 * request, with its rate, bounds, rounding and optional tiers.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record BacktestCommissionComponentRequest(
    string AssessmentScope,
    string Basis,
    string Side,
    decimal Rate,
    decimal Minimum,
    decimal Maximum,
    decimal MaximumPercentNotional,
    string Rounding,
    decimal RoundingIncrement,
    List<BacktestCommissionTierRequest>? Tiers);
