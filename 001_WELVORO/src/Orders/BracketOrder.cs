namespace Orders;

/// <summary>Alpaca implementation of one WELVORO/cBot order.</summary>
/// <param name="EntryOrderId">WELVORO/cBot entry order id.</param>
/// <param name="EntryAlpacaOrderId">Alpaca parent order id.</param>
/// <param name="SymbolId">WELVORO/cBot symbol id.</param>
/// <param name="Symbol">Broker symbol.</param>
/// <param name="Side">Order side.</param>
/// <param name="Label">Order label.</param>
/// <param name="Comment">Order comment.</param>
/// <param name="ProtectionOrderIds">Protective order ids.</param>
/// <param name="CloseOrderIds">Close order ids.</param>
/// <param name="CreatedTicks">Order creation ticks.</param>
/// <param name="CloseAllocations">Close order volume allocations.</param>
internal sealed record BracketOrder(long EntryOrderId, string EntryAlpacaOrderId, long SymbolId, string Symbol, int Side, string Label, string Comment, long[] ProtectionOrderIds, long[] CloseOrderIds, long CreatedTicks, CloseAllocation[]? CloseAllocations = null);
