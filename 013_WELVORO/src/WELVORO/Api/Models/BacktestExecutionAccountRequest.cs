using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>
/// An unknown JSON property makes deserialization throw, so a misspelled field fails the request
/// instead of being silently dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record BacktestExecutionAccountRequest(
    string RootResource,
    string GroupResource,
    string MemberResource,
    string CurrencyResource,
    decimal InitialCash,
    string CurrencyScope,
    string SourceCurrency,
    bool LossLimitEnabled,
    decimal? MaximumLossPercent,
    string ReferenceBoundary,
    bool TotalReturnEnabled,
    string TotalReturnTable,
    BacktestPercentageSwapValuationRequest PercentageSwaps)
{
    public string Id { get; init; } = string.Empty;
    public decimal? MaxDrawdownPct { get; init; }
}
