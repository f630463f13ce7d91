namespace Orders;

/// <summary>
/// Names the order to cancel for a protection group and every leg in that group.
/// </summary>
internal sealed record CancelGroup(
    string PrimaryCancelAlpacaOrderId,
    long PrimaryCancelOrderId,
    long[] AllLegOrderIdsInGroup);
