namespace Orders;

/// <summary>
/// Represents an action to close all or part of a position.
/// </summary>
internal sealed record CloseFillState(
    long EntryOrderId,
    decimal RemainingBeforeClose,
    decimal CloseQuantity,
    bool IsFullClose);
