using WELVORO.Core.Risk;

namespace WELVORO.Api.Models;

public sealed record LiquidityRiskCatalog(
    LiquidityRiskResearchRequest ResearchRequest,
    LiquidityRiskHoldingsRequest HoldingsRequest,
    string Symbol,
    string Message,
    string Description);

/// <summary>
/// FallbackSettings may be omitted and then stays null; AccountEquity uses decimal so money amounts
/// stay exact.
/// </summary>
public sealed record LiquidityRiskResearchRequest(
    DateTime AsOf,
    int HistoricalBarCount,
    string Timeframe,
    decimal AccountEquity,
    List<LiquidityRiskResearchAsset> Assets,
    LiquidityRiskSettings? FallbackSettings = null);
