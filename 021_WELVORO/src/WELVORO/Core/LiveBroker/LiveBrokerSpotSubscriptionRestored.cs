/*
 * Immutable value record holding a symbol id and the UTC time of the restore event.
 */
namespace WELVORO.Core.LiveBroker;

public sealed record LiveBrokerSpotSubscriptionRestored(
    long SymbolId,
    DateTime OccurredAtUtc);
