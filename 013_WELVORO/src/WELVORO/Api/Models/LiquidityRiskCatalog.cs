/*
 * Records describe a liquidity risk catalog entry pairing a research request and a holdings
 * request with a symbol and text. The research request adds alias properties over its positional
 * values that System.Text.Json skips, so they are neither written nor read.
 */
using WELVORO.Core.Risk;

namespace WELVORO.Api.Models;

public sealed record LiquidityRiskCatalog(
    LiquidityRiskResearchRequest ResearchRequest,
    LiquidityRiskHoldingsRequest HoldingsRequest,
    string Symbol,
    string Message,
    string Description);

public sealed record LiquidityRiskResearchRequest(
    DateTime AsOf,
    int HistoricalBarCount,
    string Timeframe,
    decimal AccountEquity,
    List<LiquidityRiskResearchAsset> Assets,
    LiquidityRiskSettings? FallbackSettings = null)
{
    /// <summary>The names the liquidity analysis reads the as-of date, lookback, settings and value under.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime AsOfUtc => AsOf;
    [System.Text.Json.Serialization.JsonIgnore]
    public int LookbackSessions => HistoricalBarCount;
    [System.Text.Json.Serialization.JsonIgnore]
    public LiquidityRiskSettings? Settings => FallbackSettings;
    [System.Text.Json.Serialization.JsonIgnore]
    public decimal PortfolioValue => AccountEquity;

    /// <summary>
    /// Falls back to USD when JSON or an initializer omits it.
    /// </summary>
    public string ReportingCurrency { get; init; } = "USD";
}
