namespace Orders
{
    /// <summary>
    /// Immutable snapshot of a broker order as tracked by the connector.
    /// </summary>
    internal sealed record OrderRecord(
        long NumericOrderId,
        string AlpacaOrderId,
        long SymbolId,
        string Symbol,
        string ParentAlpacaOrderId,
        long? LinkedEntryOrderId,
        string ReplacesAlpacaOrderId,
        string ReplacedByAlpacaOrderId,
        string Label,
        string Comment,
        bool IsClosingOrder,
        bool IsProtectiveOrder,
        long UpdatedTicks,
        string OcoGroupKey = null,
        decimal FilledQuantity = 0m,
        bool IsTerminal = false);
}
