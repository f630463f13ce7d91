namespace Orders;

/// <summary>
/// Tracks partial fills for an entry order and how much is already closed.
/// </summary>
internal sealed record EntryFillState(
    long EntryOrderId,
    decimal FilledQuantity,
    decimal OwnProtectionFilledQuantity,
    decimal AlreadyClosedQuantity,
    long CreatedTicks = 0);
