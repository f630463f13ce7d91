namespace Orders;

/// <summary>Alpaca implementation of one close allocation inside one open order.</summary>
/// <param name="CloseOrderId">Alpaca parent close order id.</param>
/// <param name="Volume">Closed volume allocated from this order.</param>
internal sealed record CloseAllocation(long CloseOrderId, decimal Volume);
