/*
 * Defines a broker-neutral operation that reduces a position made of owned entry orders and
 * returns the broker's execution evidence. A sealed overload unpacks an exit plan into the
 * primitive form.
 */
namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Provider-neutral owned-order reduction capability with typed fill evidence.
/// </summary>
public interface ILiveBrokerOwnedPositionReduction<TExecutionEvent, TTradeSide>
{
    Task<TExecutionEvent> ReduceOwnedPositionAsync(
        long symbolId,
        TTradeSide closingSide,
        long volume,
        IReadOnlyList<long> entryOrderIds,
        string? label = null,
        string? comment = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Because this overload is sealed, implementers supply only the primitive overload. The plan's
    /// holder volume, opposite held volume and extended-hours flag are not passed on. Entries are
    /// reduced to their order ids, kept in plan order.
    /// </summary>
    sealed Task<TExecutionEvent> ReduceOwnedPositionAsync(
        LiveBrokerOwnedExitPlan<TTradeSide> plan,
        CancellationToken cancellationToken = default) =>
        ReduceOwnedPositionAsync(
            plan.SymbolId,
            plan.ClosingSide,
            plan.CloseVolume,
            plan.Entries.Select(static entry => entry.OrderId).ToArray(),
            plan.Label,
            plan.Comment,
            cancellationToken);
}
