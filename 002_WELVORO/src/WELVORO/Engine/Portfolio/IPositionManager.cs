/*
 * Defines a per-symbol position store that works either with net positions or with hedge positions
 * keyed by id. Default members build totals and the mode from the required ones. Hedge reduction
 * and replacement throw NotSupportedException unless an implementation overrides them.
 */
using WELVORO.Core.Models;

namespace WELVORO.Engine.Portfolio;

public interface IPositionManager
{
    PositionAccountingMode Mode { get; }

    Position GetPosition(Symbol symbol);

    bool TryGetOpenPosition(Symbol symbol, out Position position);

    IReadOnlyCollection<Position> GetOpenPositions();

    /// <summary>
    /// Calls GetOpenPositions on every access.
    /// </summary>
    bool HasOpenPositions => GetOpenPositions().Count > 0;

    decimal GetTotalUnrealizedProfit(Func<Symbol, decimal> priceProvider, Func<Symbol, decimal>? contractSizeProvider = null);

    decimal GetTotalUnrealizedProfitUsingClosePrices(Func<Position, decimal> priceProvider, Func<Symbol, decimal>? contractSizeProvider = null)
    {
        decimal totalUnrealized = decimal.Zero;

        foreach (var position in GetOpenPositions())
        {
            // Flat positions add nothing, even if they are returned as open.
            if (position.IsFlat)
            {
                continue;
            }

            // The price is picked per position rather than per symbol.
            var closePrice = priceProvider(position);
            // Without a contract-size provider, each position uses a size of one.
            totalUnrealized += position.GetUnrealizedProfit(closePrice, contractSizeProvider?.Invoke(position.Symbol) ?? decimal.One);
        }

        return totalUnrealized;
    }

    void Reset();

    /// <summary>
    /// The symbol is ignored here, so every symbol reports the manager-wide Mode.
    /// </summary>
    PositionAccountingMode GetMode(Symbol symbol)
    {
        return Mode;
    }

    Position Fill(Symbol symbol, decimal signedQuantity, decimal price);

    void SetPosition(Symbol symbol, decimal quantity, decimal averagePrice);

    HedgePosition? GetHedgePosition(long positionId);

    IReadOnlyCollection<HedgePosition> GetHedgePositions(Symbol? symbol = null);

    IReadOnlyCollection<HedgePosition> GetHedgePositionsByLabel(string label);

    HedgePosition OpenHedgePosition(Symbol symbol, decimal quantity, decimal price, DateTime time, TradeDirection direction, long entryOrderId, string? label = null);

    void CloseHedgePosition(long positionId);

    HedgePosition? ReduceHedgePosition(long positionId, decimal reductionQuantity)
    {
        throw new NotSupportedException("ReduceHedgePosition is not implemented by this position manager.");
    }

    void ReplaceHedgePosition(HedgePosition position)
    {
        throw new NotSupportedException("ReplaceHedgePosition is not implemented by this position manager.");
    }
}
