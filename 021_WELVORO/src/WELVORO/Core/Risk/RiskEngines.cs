namespace WELVORO.Core.Risk;

/// <summary>Model versions stamped on risk results.</summary>
public static class RiskEngines
{
    public const string LiquidityVersion = "welvoro-liquidity-risk-v1";
}
