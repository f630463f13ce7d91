namespace Orders
{
    /// <summary>
    /// Immutable Alpaca order snapshot.
    /// </summary>
    /// <param name="OrderId">Order id.</param>
    /// <param name="AlpacaOrderId">Alpaca order id.</param>
    /// <param name="GroupKey">Order group key.</param>
    /// <param name="EntryOrderId">Entry order id.</param>
    /// <param name="IsBuy">Whether the venue side is buy.</param>
    /// <param name="Quantity">Requested order quantity.</param>
    /// <param name="FilledQuantity">Cumulative filled quantity from Alpaca.</param>
    /// <param name="StopPrice">Optional stop trigger.</param>
    /// <param name="LimitPrice">Optional limit price.</param>
    /// <param name="IsStop">Whether this is a stop-family order.</param>
    /// <param name="IsStandard">Whether this is a standard order.</param>
    /// <param name="IsOcoPaired">Whether the order is part of an OCO pair.</param>
    /// <param name="IsFractional">Whether quantity is fractional rather than whole share.</param>
    /// <param name="IsManaged">Whether the order is managed.</param>
    /// <param name="CanPatchInPlace">Whether the order can be modified in place.</param>
    internal sealed record BrokerOrder(
        long OrderId,
        string AlpacaOrderId,
        string? GroupKey,
        long? EntryOrderId,
        bool IsBuy,
        decimal Quantity,
        decimal FilledQuantity,
        decimal? StopPrice,
        decimal? LimitPrice,
        bool IsStop,
        bool IsStandard,
        bool IsOcoPaired,
        bool IsFractional,
        bool IsManaged,
        bool CanPatchInPlace = true)
    {
        /// <summary>Remaining quantity clamped to non-negative.</summary>
        public decimal RemainingQuantity =>
            Math.Max(0m, Quantity - FilledQuantity);
    }
}
