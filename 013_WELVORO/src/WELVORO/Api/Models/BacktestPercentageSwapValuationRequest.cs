namespace WELVORO.Api.Models;

/// <summary>How an execution account values percentage swaps; its settings are read where the engine applies them.</summary>
public sealed record BacktestPercentageSwapValuationRequest
{
    /// <summary>The engine's valuation; the request names no other, so it is the legacy one.</summary>
    public WELVORO.Core.Models.PercentageSwapValuation ToCore() => WELVORO.Core.Models.PercentageSwapValuation.Legacy;
}
