namespace WELVORO.Api.Services.AccountFigures;

public sealed record AccountFill(long SymbolId, string Side, DateTime TimeUtc, decimal SignedQuantity, decimal DeltaEquityUsd, decimal? Fee = null);

public sealed record AccountFillContract(long PositionId, string Side, decimal? Fee, long SymbolId, string Symbol, string Currency)
{
    /// <summary>Transport volume units per native unit (the account figures divide positions by it).</summary>
    public long TransportUnitsPerNative { get; init; } = 1;
}

public static class FillHistoryPeriodCalculator
{
    // Converts a window of broker fills into the quantity held at its open:
    // quantity now minus the quantity acquired after the window began.
    public static IReadOnlyDictionary<long, decimal> QuantitiesAtStart(
        IReadOnlyList<AccountFill> fills,
        IReadOnlyList<AccountFillPosition> positionsNow,
        DateTime startUtc)
    {
        ArgumentNullException.ThrowIfNull(fills);
        ArgumentNullException.ThrowIfNull(positionsNow);

        var byPosition = new Dictionary<long, decimal>();
        foreach (var position in positionsNow)
            byPosition[position.SymbolId] = byPosition.GetValueOrDefault(position.SymbolId) + position.SignedQuantity;

        foreach (var fill in fills)
        {
            // A fill at exactly startUtc counts as held at the start.
            if (fill.TimeUtc <= startUtc) continue;
            // Symbols with fills but no current position appear too: now 0 after selling 5 gives 5
            // at start, and now 10 after buying 4 gives 6.
            byPosition[fill.SymbolId] = byPosition.GetValueOrDefault(fill.SymbolId) - fill.SignedQuantity;
        }

        return byPosition;
    }
}
