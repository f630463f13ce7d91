using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// A copy of a result's trades with a liquidity cap: a trade larger than the cap is taken as
/// filled only up to it, and its profit scaled with it.
/// </summary>
public static class ResearchLiquidityCopyService
{
    public static ResearchLiquidityCopyResponse Copy(ResearchLiquidityCopyRequest request)
    {
        if (request.MaxTradeQuantity <= 0)
            throw new ArgumentException("MaxTradeQuantity must be above zero.", nameof(request));
        var trades = request.Trades ?? [];
        var capped = trades.Where(trade => Math.Abs(trade.Quantity) > request.MaxTradeQuantity).ToList();
        var cappedPnl = trades.Sum(trade => Math.Abs(trade.Quantity) > request.MaxTradeQuantity
            ? trade.Pnl * request.MaxTradeQuantity / Math.Abs(trade.Quantity)
            : trade.Pnl);
        return new ResearchLiquidityCopyResponse(trades.Count, capped.Count, trades.Sum(trade => trade.Pnl), cappedPnl);
    }
}

/// <summary>A backtest asked for something its engine cannot do.</summary>
public sealed class BacktestCapabilityException(string message) : Exception(message);
