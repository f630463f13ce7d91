namespace WELVORO.Api.Models;

/// <summary>How the positions of a research run were valued for a factor-risk analysis.</summary>
public sealed record FactorRiskResearchValuation;
