/*
 * Immutable record tying an entry order to its protection and close order ids; close allocations
 * default to null.
 */
namespace Trading;

internal sealed record OrderBracket(
    long EntryOrderId,
    long Conid,
    int Side,
    string Label,
    string Comment,
    long[] ProtectionOrderIds,
    long[] CloseOrderIds,
    long CreatedUtcTicks,
    CloseOrderAllocation[]? CloseAllocations = null);
