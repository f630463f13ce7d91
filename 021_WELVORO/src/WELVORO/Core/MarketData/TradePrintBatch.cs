namespace WELVORO.Core.MarketData;

/// <summary>
/// Prints are kept as given, with no check that each print's SymbolId matches. Equality compares
/// Prints by reference.
/// </summary>
public sealed record TradePrintBatch(long SymbolId, IReadOnlyList<TradePrint> Prints)
{
    /// <summary>
    /// Identifier of the <see cref="MarketInfo"/> whose prints are packaged here.
    /// </summary>
    public long SymbolId { get; init; } = SymbolId;

    /// <summary>
    /// Ordered trade prints for <see cref="SymbolId"/>.
    /// </summary>
    public IReadOnlyList<TradePrint> Prints { get; init; } = Prints;

    /// <summary>
    /// End of the time window covered by this batch, as Unix milliseconds UTC, or
    /// <c>null</c> when no coverage end time was supplied.
    /// </summary>
    public long? CoveredThroughUnixMilliseconds { get; init; }
}
