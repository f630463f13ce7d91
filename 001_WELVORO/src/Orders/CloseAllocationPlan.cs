namespace Orders;

/// <summary>
/// A close shrink's remaining quantity to send, its scaled allocations,
/// and the protections that can be restored.
/// </summary>
internal sealed record CloseAllocationPlan(
    decimal RemainingCloseToSend,
    (long AllocationBrokerLegId, decimal Scaled)[] ScaledAllocations,
    PositionCloseRecord[] RestorableProtections);
