namespace Orders
{
    /// <summary>
    /// Filled volume reported for an order.
    /// </summary>
    internal sealed record OrderFill(
        long OrderId,
        decimal FilledVolume);
}
