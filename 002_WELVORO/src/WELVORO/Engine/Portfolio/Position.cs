using WELVORO.Core.Models;
using WELVORO.Engine.Native;

namespace WELVORO.Engine.Portfolio;

/// <summary>
/// Immutable net position state.
/// </summary>
public sealed record Position
{
    public required Symbol Symbol { get; init; }

    /// <summary>
    /// Positive means long.
    /// Negative means short.
    /// Zero means flat.
    /// </summary>
    public decimal Quantity { get; init; }

    /// <summary>
    /// Volume-weighted average entry price.
    /// </summary>
    public decimal AveragePrice { get; init; }

    /// <summary>
    /// Absolute quantity keeps the basis positive for shorts: -3 at 100 gives 300.
    /// </summary>
    public decimal CostBasis =>
        Math.Abs(Quantity) * AveragePrice;

    public bool IsLong => Quantity > 0;
    public bool IsShort => Quantity < 0;
    public bool IsFlat => Quantity == 0;

    /// <summary>
    /// Unrealized profit before exit fees.
    /// </summary>
    public decimal GetUnrealizedProfit(decimal currentPrice, decimal contractSize = 1m)
    {
        // A flat position has no entry price to measure from, so it yields zero without the native
        // call.
        if (IsFlat)
            return 0m;

        return NativeEngine.CalculateDirectionalPnl(
            AveragePrice,
            currentPrice,
            Math.Abs(Quantity),
            contractSize,
            IsLong);
    }

    public decimal GetUnrealizedProfitPct(decimal currentPrice)
    {
        // Unlike GetUnrealizedProfit, this passes the signed quantity and no direction flag.
        return NativeEngine.CalculatePositionUnrealizedPct(currentPrice, AveragePrice, Quantity);
    }

    public Position Fill(decimal quantity, decimal price)
    {
        // Leverage, commission and contract size do not move quantity or average price, so the
        // neutral 1, 0 and 1 are passed.
        var transition = NativeEngine.CalculateNettingPositionTransition(
            Quantity,
            AveragePrice,
            quantity,
            price,
            1m,
            0m,
            1m);

        // Returns a new record and leaves this one unchanged; Symbol carries over.
        return this with
        {
            Quantity = transition.NewSignedQuantity,
            AveragePrice = transition.NewAveragePrice,
        };
    }

    public static Position Empty(Symbol symbol) => new()
    {
        Symbol = symbol,
        Quantity = 0m,
        AveragePrice = 0m,
    };
}
