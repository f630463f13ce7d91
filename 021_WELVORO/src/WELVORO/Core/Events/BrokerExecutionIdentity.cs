namespace WELVORO.Core.Events;

/// <summary>
/// Durable broker identity facts that can be matched to later OS execution
/// closure or reconciliation evidence. This does not normalize or reinterpret
/// broker-specific values and does not prove execution, fill, or reconciliation
/// truth by itself.
/// </summary>
public sealed record BrokerExecutionIdentity(
    string Source,
    string AccountIdentity,
    long? OrderId,
    long? PositionId,
    string DealId,
    string Label);
