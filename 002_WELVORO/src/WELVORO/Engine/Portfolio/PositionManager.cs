/*
 * Keeps one net position per symbol in a dictionary and stores only non-flat positions, so a
 * non-empty dictionary means something is open. Fill delegates the averaging arithmetic to
 * Position.Fill, then drops the entry when the result is flat; SetPosition overwrites an entry
 * directly. The unrealised-profit totals sum each stored position's profit at prices and contract
 * sizes supplied by the caller. Hedge-position members return empty results or throw, because this
 * manager only does netting.
 */
using System.Collections.Concurrent;
using WELVORO.Core.Models;

namespace WELVORO.Engine.Portfolio;

public sealed class PositionManager : IPositionManager
{
    public PositionAccountingMode Mode => PositionAccountingMode.Netting;

    private readonly Dictionary<Symbol, Position> _positions = new();

    /// <summary>
    /// This count is accurate only because Fill and SetPosition never store flat positions.
    /// </summary>
    public bool HasOpenPositions => _positions.Count > 0;

    public Position GetPosition(Symbol symbol)
    {
        // A missing symbol yields a new flat position, which is not added to the dictionary.
        return _positions.TryGetValue(symbol, out var position)
            ? position
            : Position.Empty(symbol);
    }

    public bool TryGetOpenPosition(Symbol symbol, out Position position)
    {
        // On false, position is left as its default null despite the non-nullable type, so callers
        // must check the return value.
        return _positions.TryGetValue(symbol, out position!);
    }

    public IReadOnlyCollection<Position> GetOpenPositions()
    {
        if (_positions.Count == 0)
            return Array.Empty<Position>();

        // Returns the live value collection, so later fills change what a caller holding it sees.
        return _positions.Values;
    }

    public Position Fill(Symbol symbol, decimal quantity, decimal price)
    {
        var current = GetPosition(symbol);
        var updated = current.Fill(quantity, price);

        // Long 2 filled with -2 removes the entry, yet the flat position is still returned.
        if (updated.IsFlat)
            _positions.Remove(symbol);
        else
            _positions[symbol] = updated;

        return updated;
    }

    public void SetPosition(
        Symbol symbol,
        decimal quantity,
        decimal averagePrice)
    {
        // A zero quantity clears the entry, and averagePrice is then ignored.
        if (quantity == 0)
        {
            _positions.Remove(symbol);
            return;
        }

        _positions[symbol] = new Position
        {
            Symbol = symbol,
            Quantity = quantity,
            AveragePrice = averagePrice,
        };
    }

    public decimal GetTotalUnrealizedProfit(Func<Symbol, decimal> priceProvider, Func<Symbol, decimal>? contractSizeProvider = null)
    {
        if (_positions.Count == 0)
            return 0m;

        decimal total = 0m;

        foreach (var position in _positions.Values)
        {
            if (position.IsFlat)
                continue;

            // Contract size falls back to 1 only when no provider is given.
            total += position.GetUnrealizedProfit(priceProvider(position.Symbol), contractSizeProvider?.Invoke(position.Symbol) ?? 1m);
        }

        return total;
    }

    public decimal GetTotalUnrealizedProfitUsingClosePrices(Func<Position, decimal> priceProvider, Func<Symbol, decimal>? contractSizeProvider = null)
    {
        if (_positions.Count == 0)
            return 0m;

        decimal total = 0m;

        foreach (var position in _positions.Values)
        {
            if (position.IsFlat)
                continue;

            // Here the price callback receives the whole position, so it can use direction or
            // average price to choose a price.
            total += position.GetUnrealizedProfit(priceProvider(position), contractSizeProvider?.Invoke(position.Symbol) ?? 1m);
        }

        return total;
    }

    public void Reset()
    {
        _positions.Clear();
    }

    /// <summary>
    /// Queries answer as if no hedge positions exist, while the mutating hedge members below throw
    /// NotSupportedException.
    /// </summary>
    public HedgePosition? GetHedgePosition(long positionId) => null;
    public IReadOnlyCollection<HedgePosition> GetHedgePositions(Symbol? symbol = null) => Array.Empty<HedgePosition>();
    public IReadOnlyCollection<HedgePosition> GetHedgePositionsByLabel(string label) => Array.Empty<HedgePosition>();
    public HedgePosition OpenHedgePosition(Symbol symbol, decimal quantity, decimal price, DateTime time, TradeDirection direction, long entryOrderId, string? label = null)
        => throw new NotSupportedException("Hedge positions are not supported by netting PositionManager. Use HedgedPositionManager.");
    public HedgePosition ReduceHedgePosition(long positionId, decimal reductionQuantity)
        => throw new NotSupportedException("Hedge positions are not supported by netting PositionManager. Use HedgedPositionManager.");
    public void CloseHedgePosition(long positionId)
        => throw new NotSupportedException("Hedge positions are not supported by netting PositionManager. Use HedgedPositionManager.");
    public void ReplaceHedgePosition(HedgePosition position)
        => throw new NotSupportedException("Hedge positions are not supported by netting PositionManager. Use HedgedPositionManager.");
}
