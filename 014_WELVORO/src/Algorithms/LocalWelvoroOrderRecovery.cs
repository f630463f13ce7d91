using WELVORO.Core.Events;

namespace WELVORO.Algorithms;

/// <summary>Host-recovered WELVORO local-order pending exposure.</summary>
public sealed record LocalWelvoroOrderRecoveryState(
    long LocalOrderId,
    LocalWelvoroOrderType OrderType,
    LocalWelvoroOrderStatus Status,
    decimal TriggerPrice,
    decimal QuantityLots,
    DateTime CreatedAtUtc,
    long? TargetPositionId,
    bool? TargetIsLong,
    decimal? TargetQuantityLots,
    string? Reason);

/// <summary>Optional algorithm extension for restoring WELVORO-local pending exposure.</summary>
public interface ILocalWelvoroOrderRecoveryAlgorithm
{
    void RestoreLocalWelvoroOrders(IReadOnlyList<LocalWelvoroOrderRecoveryState> orders);
}

/// <summary>Optional listener for resolved live local orders.</summary>
public interface ILocalWelvoroOrderBrokerOutcomeAlgorithm
{
    /// <summary>
    /// Keyed by the broker-managed order id, not the LocalOrderId carried in recovery state.
    /// </summary>
    void ResolveLocalWelvoroOrderBrokerOutcome(long brokerManagedOrderId, LocalWelvoroOrderStatus status, string? reason);
}
