namespace Trading
{
    /// <summary>
    /// Wire-format projection of one bracket leg that is already placed at the
    /// broker and is therefore the target of a modify rather than a fresh
    /// placement. Carries the order id, the id of the entry order it belongs
    /// to, its bracket role, price and total volume.
    /// </summary>
    internal readonly record struct ModifyLeg(
        long OrderId,
        long EntryOrderId,
        string Role,
        double Price,
        long TotalVolume);

    /// <summary>
    /// Wire payload for a new leg added to an existing bracket.
    /// <c>ExistingOcaGroup</c> names the OCA group of the leg the new sibling
    /// joins, if any.
    /// </summary>
    internal readonly record struct AddLeg(
        long EntryOrderId,
        string Role,
        double Price,
        long Volume,
        string ExistingOcaGroup);

    /// <summary>
    /// Wire-format projection of a mixed bracket change made of
    /// <see cref="CancelOrderIds"/>, <see cref="ModifyLegs"/> and
    /// <see cref="AddLegs"/>.
    /// </summary>
    internal readonly record struct BulkOrderRequest(
        long[] CancelOrderIds,
        ModifyLeg[] ModifyLegs,
        AddLeg[] AddLegs);
}
