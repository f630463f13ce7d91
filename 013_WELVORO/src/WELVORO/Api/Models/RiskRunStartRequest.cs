namespace WELVORO.Api.Models;

/// <summary>
/// Only SourceKind must be non-null; Name may be null and every analysis payload defaults to null.
/// </summary>
public sealed record RiskRunStartRequest(
    string SourceKind,
    string? Name,
    FactorRiskResearchAnalysisRequest? FactorResearch = null,
    FactorRiskHoldingsAnalysisRequest? FactorHoldings = null,
    FactorRiskPortfolioAnalysisRequest? FactorPortfolio = null,
    LiquidityRiskResearchRequest? LiquidityResearch = null,
    LiquidityRiskHoldingsRequest? LiquidityHoldings = null)
{
    public RiskRunStartRequest() : this(null!, null) { }
}
