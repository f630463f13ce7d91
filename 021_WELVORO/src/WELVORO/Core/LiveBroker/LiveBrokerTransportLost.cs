/*
 * Immutable value record holding a reason text and the UTC time the transport was lost.
 */
namespace WELVORO.Core.LiveBroker;

public sealed record LiveBrokerTransportLost(
    string Reason,
    DateTime OccurredAtUtc);
