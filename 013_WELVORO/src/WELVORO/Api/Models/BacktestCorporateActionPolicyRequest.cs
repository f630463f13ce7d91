/*
 * Carries a backtest's corporate-action settings as a JSON request body. Most fields are strings
 * that default to a constant from the simulation's corporate-action types, so a field left out of
 * the body keeps the simulation's default.
 */
using System.Text.Json.Serialization;
using WELVORO.Simulation.Corporate;

namespace WELVORO.Api.Models;

/// <summary>
/// Any JSON property this record does not declare makes deserialization fail instead of being
/// dropped silently.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record BacktestCorporateActionPolicyRequest
{
    public string Version { get; init; } = WELVORO.Simulation.Corporate.BacktestCorporateActionPolicy.CurrentVersion;
    public string FractionalSharePolicy { get; init; } = CorporateActionFractionalSharePolicy.LinearAdjustment;
    public string ShortDividendPolicy { get; init; } = CorporateActionShortDividendPolicy.AutomaticContinuation;
    public string OpenOrderPolicy { get; init; } = CorporateActionOpenOrderPolicy.Ignore;
    public string OpenOrderBrokerId { get; init; } = BacktestCorporateActionPolicy.IbkrPaperBroker;
    /// <summary>
    /// Unlike the other fields, this has no simulation constant to fall back on and starts empty.
    /// </summary>
    public string OpenOrderBrokerAccountId { get; init; } = string.Empty;
    public string WithholdingPolicy { get; init; } = DividendWithholdingPolicy.GrossIncome;
}
