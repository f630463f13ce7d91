/*
 * An immutable record bound from JSON that holds the execution-account settings of a backtest
 * request, such as resource names, cash, currency, loss-limit, total-return and percentage-swap
 * options. Beside the positional constructor values sits a set of init-only properties. Each is
 * set on its own and takes no value from any constructor parameter.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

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
    /// <summary>
    /// Id defaults to an empty string rather than null. ExecutionAccountId only reads Id back, so
    /// the two always match.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string ExecutionAccountId => Id;
    public decimal? MaxDrawdownPct { get; init; }
    public string BrokerId { get; init; } = string.Empty;
    public string BrokerAccountId { get; init; } = string.Empty;
    public string AccountCurrency { get; init; } = string.Empty;
    public decimal StartingCash { get; init; }
    public string AccountingMode { get; init; } = string.Empty;
    public string TotalMarginCalculationMode { get; init; } = string.Empty;
    public bool EnforceMargin { get; init; }
    public decimal StopOutLevelPct { get; init; }
    public string MarginLiquidationPolicy { get; init; } = string.Empty;
    public bool EnableSwaps { get; init; }
    public string? SwapRatesPath { get; init; }
    /// <summary>
    /// This is separate from the constructor's PercentageSwaps. It may be null even when
    /// PercentageSwaps is given, and setting one leaves the other unchanged.
    /// </summary>
    public BacktestPercentageSwapValuationRequest? PercentageSwapValuation { get; init; }
}
