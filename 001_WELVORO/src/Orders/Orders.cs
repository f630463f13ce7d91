/*
 * Immutable value-equality records hold remaining entry quantities, order price details and exit
 * plans, each linked by an entry order id.
 */
#pragma warning disable

namespace Orders {
    internal sealed record RemainingEntry(long EntryOrderId, decimal RemainingQuantity, long CreatedTicks = 0L);

    internal sealed record OrderDetails(long OrderId, string AlpacaOrderId, long EntryOrderId, decimal? StopPrice, decimal? LimitPrice);

    internal sealed record ExitPlan(long EntryOrderId, decimal Quantity, decimal? StopLoss, decimal? TakeProfit);
}
