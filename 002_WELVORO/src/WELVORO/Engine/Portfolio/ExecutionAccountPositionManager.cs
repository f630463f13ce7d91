/*
 * Routes one execution account's position operations to one of two books, a netting manager or a
 * hedging manager, according to the accounting mode recorded for each symbol. A symbol must go
 * through RegisterSymbol before any per-symbol call, because GetMode throws for unknown symbols
 * and Selected depends on it. Per-symbol reads, fills and SetPosition go through Selected.
 * Aggregate queries and Reset combine both books, while hedge operations keyed by position id go
 * straight to the hedging book without a mode check.
 */
using WELVORO.Core.Models;

namespace WELVORO.Engine.Portfolio;

/// <summary>
/// Dispatches account-level position state between the netting and hedging engines.
/// </summary>
public sealed class ExecutionAccountPositionManager : IPositionManager
{
    private readonly PositionManager _netting = new();
    private readonly HedgingPositionManager _hedging = new();
    /// <summary>
    /// Registration is one-shot per symbol, so changing a symbol's mode requires Unregister
    /// followed by RegisterSymbol.
    /// </summary>
    private readonly Dictionary<Symbol, PositionAccountingMode> _modes = new();

    /// <inheritdoc />
    public PositionAccountingMode Mode
    {
        get
        {
            // An empty table has no mode to report, so this throws instead of returning a default.
            if (_modes.Count == 0)
                throw new InvalidOperationException("Position mode is unavailable until a symbol is registered.");

            var mode = _modes.Values.First();
            // Any disagreement throws; for example, A registered as Netting and B as Hedging makes
            // this property throw whichever value comes first.
            if (_modes.Values.Any(candidate => candidate != mode))
                throw new InvalidOperationException("One execution account cannot mix netting and hedging symbol accounting.");

            return mode;
        }
    }

    /// <inheritdoc />
    public bool HasOpenPositions => _netting.HasOpenPositions || _hedging.HasOpenPositions;

    /// <summary>
    /// Registers the accounting mode for a symbol before orders can fill.
    /// </summary>
    public void RegisterSymbol(Symbol symbol, PositionAccountingMode mode)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        // TryAdd returns false for an existing key, so registering a symbol again throws even when
        // the mode is the same.
        if (!_modes.TryAdd(symbol, mode))
            throw new InvalidOperationException($"Symbol {symbol} is already configured for position accounting" + " and cannot be registered again.");
    }

    /// <summary>
    /// Only the mode entry is removed; positions already held in either book are not touched, and
    /// later per-symbol calls for this symbol throw in GetMode.
    /// </summary>
    internal void Unregister(Symbol symbol) => _modes.Remove(symbol);

    /// <summary>
    /// Returns the configured accounting mode for one symbol.
    /// </summary>
    public PositionAccountingMode GetMode(Symbol symbol)
    {
        if (!_modes.TryGetValue(symbol, out var mode))
            throw new InvalidOperationException($"Symbol {symbol} is not registered with position accounting.");
        return mode;
    }

    /// <inheritdoc />
    public Position GetPosition(Symbol symbol) => Selected(symbol).GetPosition(symbol);

    /// <inheritdoc />
    public bool TryGetOpenPosition(Symbol symbol, out Position position) => Selected(symbol).TryGetOpenPosition(symbol, out position);

    /// <inheritdoc />
    public IReadOnlyCollection<Position> GetOpenPositions()
    {
        var netting = _netting.GetOpenPositions();
        var hedging = _hedging.GetOpenPositions();
        // When one book is empty the other book's collection is returned as is; only when both
        // have positions is a new combined list built.
        return netting.Count == 0 ? hedging : hedging.Count == 0 ? netting : netting.Concat(hedging).ToList();
    }

    /// <inheritdoc />
    public decimal GetTotalUnrealizedProfit(Func<Symbol, decimal> priceProvider, Func<Symbol, decimal>? contractSizeProvider = null) =>
        _netting.GetTotalUnrealizedProfit(priceProvider, contractSizeProvider) +
        _hedging.GetTotalUnrealizedProfit(priceProvider, contractSizeProvider);

    /// <inheritdoc />
    public decimal GetTotalUnrealizedProfitUsingClosePrices(Func<Position, decimal> priceProvider, Func<Symbol, decimal>? contractSizeProvider = null) =>
        _netting.GetTotalUnrealizedProfitUsingClosePrices(priceProvider, contractSizeProvider) +
        _hedging.GetTotalUnrealizedProfitUsingClosePrices(priceProvider, contractSizeProvider);

    /// <inheritdoc />
    public Position Fill(Symbol symbol, decimal signedQuantity, decimal price) =>
        Selected(symbol).Fill(symbol, signedQuantity, price);

    /// <inheritdoc />
    public void SetPosition(Symbol symbol, decimal quantity, decimal averagePrice) =>
        Selected(symbol).SetPosition(symbol, quantity, averagePrice);

    /// <inheritdoc />
    public HedgePosition? GetHedgePosition(long positionId) => _hedging.GetHedgePosition(positionId);

    /// <inheritdoc />
    public IReadOnlyCollection<HedgePosition> GetHedgePositions(Symbol? symbol = null)
    {
        // A registered non-hedging symbol yields an empty result, an unregistered symbol throws
        // via GetMode, and a null symbol is passed to the hedging book unchanged.
        if (symbol != null && GetMode(symbol) != PositionAccountingMode.Hedging)
            return Array.Empty<HedgePosition>();
        return _hedging.GetHedgePositions(symbol);
    }

    /// <inheritdoc />
    public IReadOnlyCollection<HedgePosition> GetHedgePositionsByLabel(string label) => _hedging.GetHedgePositionsByLabel(label);

    /// <inheritdoc />
    public HedgePosition OpenHedgePosition(Symbol symbol, decimal quantity, decimal price, DateTime time,
        TradeDirection direction, long entryOrderId, string? label = null)
    {
        // This check is explicit because opening a hedge position does not go through Selected.
        if (GetMode(symbol) != PositionAccountingMode.Hedging)
            throw new InvalidOperationException($"Symbol {symbol} is not registered for hedging position accounting.");
        return _hedging.OpenHedgePosition(symbol, quantity, price, time, direction, entryOrderId, label);
    }

    /// <inheritdoc />
    public void CloseHedgePosition(long positionId) => _hedging.CloseHedgePosition(positionId);

    /// <inheritdoc />
    public HedgePosition ReduceHedgePosition(long positionId, decimal reductionQuantity) =>
        _hedging.ReduceHedgePosition(positionId, reductionQuantity);

    /// <inheritdoc />
    public void ReplaceHedgePosition(HedgePosition position) => _hedging.ReplaceHedgePosition(position);

    /// <inheritdoc />
    public void Reset()
    {
        // Only the position books are cleared; symbol registrations in _modes remain in place.
        _netting.Reset();
        _hedging.Reset();
    }

    /// <summary>
    /// Throws for unregistered symbols through GetMode, and for any enum value other than Netting
    /// or Hedging.
    /// </summary>
    private IPositionManager Selected(Symbol symbol)
    {
        var mode = GetMode(symbol);
        return mode switch
        {
            PositionAccountingMode.Netting => _netting,
            PositionAccountingMode.Hedging => _hedging,
            _ => throw new InvalidOperationException($"Unsupported position accounting mode for {symbol}.")
        };
    }
}
