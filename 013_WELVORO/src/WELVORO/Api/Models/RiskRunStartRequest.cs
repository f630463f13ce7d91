namespace WELVORO.Api.Models;

/// <summary>
/// Only Method must be non-null; Name may be null and every analysis payload defaults to null.
/// </summary>
public sealed record RiskRunStartRequest(
    string Method,
    string? Name,
    FactorRiskResearchAnalysisRequest? ResearchRequest = null,
    FactorRiskHoldingsAnalysisRequest? HoldingsRequest = null,
    FactorRiskPortfolioAnalysisRequest? PortfolioRequest = null,
    LiquidityRiskResearchRequest? LiquidityResearchRequest = null,
    LiquidityRiskHoldingsRequest? LiquidityHoldingsRequest = null);
