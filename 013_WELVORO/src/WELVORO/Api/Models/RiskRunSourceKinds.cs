namespace WELVORO.Api.Models;

/// <summary>
/// The source kinds of a risk run. Each is the name of the <see cref="RiskRunStartRequest"/>
/// member that carries its payload, which is how RiskRunService.ValidateStartRequest matches them.
/// </summary>
public static class RiskRunSourceKinds
{
    public const string Research = nameof(RiskRunStartRequest.FactorResearch);
    public const string Holdings = nameof(RiskRunStartRequest.FactorHoldings);
    public const string Account = nameof(RiskRunStartRequest.FactorPortfolio);
    public const string RecentBars = nameof(RiskRunStartRequest.LiquidityResearch);
    public const string LiquidityHoldings = nameof(RiskRunStartRequest.LiquidityHoldings);
}
