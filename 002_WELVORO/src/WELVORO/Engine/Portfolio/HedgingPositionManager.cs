/*
 * Keeps any number of independent positions (legs) per symbol, each with its own id, direction,
 * entry price and quantity, and also reports them as one net position per symbol. Two indexes hold
 * the same leg records, one keyed by id and one list per symbol, and opening, reducing, replacing
 * and closing update both so they stay in step. Net views sum signed quantities and take a
 * quantity-weighted average entry over the legs on the side the net points to. Unrealized profit
 * is summed leg by leg rather than from the net. The netting-style Fill and SetPosition throw, so
 * callers must work with legs by id.
 */
using System.Runtime.CompilerServices;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;

namespace WELVORO.Engine.Portfolio;

/// <summary>
/// Manages positions in hedging mode where multiple independent positions can exist per symbol.
/// </summary>
public sealed class HedgingPositionManager : IPositionManager
{
    /// <summary>
    /// Primary index by leg id; it holds the same record instances as the per-symbol lists, so
    /// every write must reach both.
    /// </summary>
    private readonly Dictionary<long, HedgePosition> _hedgePositions = new();
    /// <summary>
    /// Legs per symbol in opening order; a symbol's entry is dropped when its last leg closes.
    /// </summary>
    private readonly Dictionary<Symbol, List<HedgePosition>> _positionsBySymbol = new();
    /// <summary>
    /// Last id issued; ids start at 1 because the increment happens before use, and Reset sets this
    /// back to 0, so ids repeat after a reset.
    /// </summary>
    private long _nextPositionId;

    /// <inheritdoc />
    public PositionAccountingMode Mode => PositionAccountingMode.Hedging;

    /// <inheritdoc />
    public bool HasOpenPositions => _hedgePositions.Count > 0;

    /// <inheritdoc />
    public Position GetPosition(Symbol symbol)
    {
        if (!_positionsBySymbol.TryGetValue(symbol, out var positions))
        {
            return Position.Empty(symbol);
        }

        if (positions.Count == 0)
        {
            return Position.Empty(symbol);
        }

        // Aggregate into net position for compatibility
        decimal netQuantity = positions.Sum(p => p.SignedQuantity);
        // Equal long and short legs cancel out, so the symbol reports flat while legs are still
        // open.
        if (netQuantity == 0)
        {
            return Position.Empty(symbol);
        }

        decimal avgPrice = 0;

        var longPositions = positions.Where(p => p.IsLong).ToList();
        var shortPositions = positions.Where(p => p.IsShort).ToList();

        if (netQuantity > 0 && longPositions.Count > 0)
        {
            // Only the side the net points to sets the price: long 2 @ 100, long 1 @ 110 and short
            // 1 @ 105 give net +2 and average (200 + 110) / 3 ≈ 103.33, with the short leg
            // ignored.
            avgPrice = longPositions.Sum(p => p.Quantity * p.EntryPrice) / longPositions.Sum(p => p.Quantity);
        }
        else if (netQuantity < 0 && shortPositions.Count > 0)
        {
            avgPrice = shortPositions.Sum(p => p.Quantity * p.EntryPrice) / shortPositions.Sum(p => p.Quantity);
        }

        return new Position
        {
            Symbol = symbol,
            Quantity = netQuantity,
            AveragePrice = avgPrice
        };
    }

    /// <inheritdoc />
    public bool TryGetOpenPosition(Symbol symbol, out Position position)
    {
        if (_positionsBySymbol.TryGetValue(symbol, out var positions) && positions.Count > 0)
        {
            position = GetPosition(symbol);
            // When the legs cancel, this returns false but the out value is a flat Position rather
            // than null.
            return !position.IsFlat;
        }

        position = null!;
        return false;
    }

    /// <inheritdoc />
    public IReadOnlyCollection<Position> GetOpenPositions()
    {
        if (_positionsBySymbol.Count == 0) return Array.Empty<Position>();

        return _positionsBySymbol
            .Where(kv => kv.Value.Count > 0)
            .Select(kv =>
            {
                decimal netQuantity = kv.Value.Sum(p => p.SignedQuantity);
                // A null here marks a fully hedged symbol; the later filter drops it from the
                // result.
                if (netQuantity == 0) return null;

                var relevantPositions = netQuantity > 0
                    ? kv.Value.Where(p => p.IsLong).ToList()
                    : kv.Value.Where(p => p.IsShort).ToList();

                decimal avgPrice = relevantPositions.Count > 0
                    ? relevantPositions.Sum(p => p.Quantity * p.EntryPrice) / relevantPositions.Sum(p => p.Quantity)
                    : 0;

                return new Position
                {
                    Symbol = kv.Key,
                    Quantity = netQuantity,
                    AveragePrice = avgPrice
                };
            })
            .Where(p => p != null)
            .ToList();
    }

    /// <inheritdoc />
    public decimal GetTotalUnrealizedProfit(Func<Symbol, decimal> priceProvider, Func<Symbol, decimal>? contractSizeProvider = null)
    {
        // Each leg is priced with its own entry and direction, so opposite legs on one symbol each
        // contribute their own profit or loss.
        if (_hedgePositions.Count == 0) return 0;

        decimal totalPnl = 0;
        foreach (var hedgePosition in _hedgePositions.Values)
        {
            var currentPrice = priceProvider(hedgePosition.Symbol);
            // Without a provider, or when it returns null, the contract size defaults to 1.
            var contractSize = contractSizeProvider?.Invoke(hedgePosition.Symbol) ?? 1m;
            totalPnl += NativeEngine.CalculateDirectionalPnl(
                hedgePosition.EntryPrice,
                currentPrice,
                hedgePosition.Quantity,
                contractSize,
                hedgePosition.IsLong);
        }

        return totalPnl;
    }

    /// <inheritdoc />
    public decimal GetTotalUnrealizedProfitUsingClosePrices(
        Func<Position, decimal> priceProvider,
        Func<Symbol, decimal>? contractSizeProvider = null)
    {
        if (_hedgePositions.Count == 0) return 0;

        decimal totalPnl = 0;
        foreach (var hedgePosition in _hedgePositions.Values)
        {
            // Create temporary position to use close price semantics
            var position = new Position
            {
                Symbol = hedgePosition.Symbol,
                Quantity = hedgePosition.SignedQuantity,
                AveragePrice = hedgePosition.EntryPrice
            };

            var contractSize = contractSizeProvider?.Invoke(hedgePosition.Symbol) ?? 1m;
            // The price provider is called once per leg with a temporary signed position, so it
            // can pick a price from that leg's side.
            totalPnl += position.GetUnrealizedProfit(priceProvider(position), contractSize);
        }

        return totalPnl;
    }

    /// <inheritdoc />
    public void Reset()
    {
        _hedgePositions.Clear();
        _positionsBySymbol.Clear();
        // Clearing both indexes together keeps them consistent.
        _nextPositionId = 0;
    }

    /// <inheritdoc />
    public Position Fill(Symbol symbol, decimal signedQuantity, decimal price)
    {
        // A signed quantity alone cannot say whether to add a leg or cut an opposite one, so fills
        // must name a direction.
        throw new NotSupportedException(
            "HedgingPositionManager requires direction information. Use OpenHedgePosition instead.");
    }

    /// <inheritdoc />
    public void SetPosition(Symbol symbol, decimal quantity, decimal averagePrice)
    {
        throw new NotSupportedException(
            "HedgingPositionManager does not support direct position setting.");
    }

    /// <inheritdoc />
    public HedgePosition? GetHedgePosition(long positionId)
    {
        return _hedgePositions.GetValueOrDefault(positionId);
    }

    /// <inheritdoc />
    public IReadOnlyCollection<HedgePosition> GetHedgePositions(Symbol? symbol = null)
    {
        if (symbol is null)
        {
            // This returns the dictionary's live value view, which reflects later changes; the
            // per-symbol branch returns a copy.
            return _hedgePositions.Values;
        }

        if (!_positionsBySymbol.TryGetValue(symbol, out var positions))
        {
            return new List<HedgePosition>();
        }

        return positions.ToList();
    }

    /// <inheritdoc />
    public IReadOnlyCollection<HedgePosition> GetHedgePositionsByLabel(string label)
    {
        // Plain string equality, so a null label matches every leg opened without one.
        return _hedgePositions.Values.Where(c => c.Label == label).ToList();
    }

    /// <inheritdoc />
    public HedgePosition OpenHedgePosition(
        Symbol symbol,
        decimal quantity,
        decimal price,
        DateTime time,
        TradeDirection direction,
        long entryOrderId,
        string? label = null)
    {
        var positionId = Interlocked.Increment(ref _nextPositionId);

        var hedgePosition = new HedgePosition
        {
            Id = positionId,
            Symbol = symbol,
            Quantity = quantity,
            Direction = direction,
            EntryPrice = price,
            EntryTime = time,
            EntryOrderId = entryOrderId,
            Label = label
        };

        // Quantity and price are stored as given, without validation.
        _hedgePositions[positionId] = hedgePosition;

        // Add to symbol collection
        if (!_positionsBySymbol.TryGetValue(symbol, out var positions))
        {
            positions = new List<HedgePosition>();
            _positionsBySymbol[symbol] = positions;
        }
        positions.Add(hedgePosition);

        return hedgePosition;
    }

    /// <inheritdoc />
    public HedgePosition ReduceHedgePosition(long positionId, decimal reductionQuantity)
    {
        if (!_hedgePositions.TryGetValue(positionId, out var hedgePosition))
        {
            throw new KeyNotFoundException($"Position ID {positionId} not found.");
        }

        // A reduction equal to the whole quantity is rejected, so full exits must use
        // CloseHedgePosition: with quantity 5, reducing by 2 leaves 3, while reducing by 5 throws.
        if (reductionQuantity <= 0 || reductionQuantity >= hedgePosition.Quantity)
        {
            throw new ArgumentOutOfRangeException(nameof(reductionQuantity),
                "Reduction quantity must be positive and less than the position quantity.");
        }

        if (!_positionsBySymbol.TryGetValue(hedgePosition.Symbol, out var positions))
        {
            throw new InvalidDataException($"Position ID {positionId} not found in symbol index.");
        }
        // The leg is found by id because the list is in opening order, not indexed by id.
        int index = positions.FindIndex(c => c.Id == positionId);
        if (index < 0)
        {
            throw new InvalidDataException($"Position ID {positionId} not found in symbol index.");
        }

        // Create a copy with reduced quantity
        var updated = hedgePosition with { Quantity = hedgePosition.Quantity - reductionQuantity };
        // The record is copied rather than changed in place, so both the dictionary and the symbol
        // list must receive the new instance; otherwise one would keep the old quantity.
        _hedgePositions[positionId] = updated;
        positions[index] = updated;

        return updated;
    }

    /// <inheritdoc />
    /// <summary>Replaces an existing hedge position with updated values.</summary>
    public void ReplaceHedgePosition(HedgePosition position)
    {
        ArgumentNullException.ThrowIfNull(position);

        if (!_hedgePositions.TryGetValue(position.Id, out var existing))
        {
            throw new KeyNotFoundException($"Position ID {position.Id} not found.");
        }

        // Symbol, entry order id, direction and entry time must match the stored leg; entry price
        // and quantity may change but must stay positive, and the id is fixed by the lookup.
        if (position.Symbol != existing.Symbol
            || position.EntryOrderId != existing.EntryOrderId
            || position.Direction != existing.Direction
            || position.EntryPrice <= 0
            || position.EntryTime != existing.EntryTime
            || position.Quantity <= 0)
        {
            throw new InvalidDataException(
                $"Invalid replacement for position ID {position.Id}: immutable fields changed or values not positive.");
        }

        if (!_positionsBySymbol.TryGetValue(position.Symbol, out var positions))
        {
            throw new InvalidDataException($"Position ID {position.Id} not found in symbol index.");
        }

        var index = positions.FindIndex(c => c.Id == position.Id);
        if (index < 0)
        {
            throw new InvalidDataException($"Position ID {position.Id} not found in symbol index.");
        }

        // Both indexes are written only after every check passes, so a call that throws leaves
        // them unchanged.
        _hedgePositions[position.Id] = position;
        positions[index] = position;
    }

    /// <inheritdoc />
    public void CloseHedgePosition(long positionId)
    {
        // An unknown id is ignored rather than treated as an error.
        if (_hedgePositions.Remove(positionId, out var hedgePosition))
        {
            if (_positionsBySymbol.TryGetValue(hedgePosition.Symbol, out var positions))
            {
                positions.RemoveAll(c => c.Id == positionId);

                if (positions.Count == 0)
                {
                    // Dropping the empty list means the symbol index only keeps symbols that still
                    // have legs.
                    _positionsBySymbol.Remove(hedgePosition.Symbol);
                }
            }
        }
    }
}
