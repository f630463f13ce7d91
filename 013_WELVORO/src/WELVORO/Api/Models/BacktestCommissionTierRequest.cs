using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>
/// One tier of a commission component: the per-million rate that applies from a notional upward.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record BacktestCommissionTierRequest(
    decimal Notional,
    decimal PerMillion);
