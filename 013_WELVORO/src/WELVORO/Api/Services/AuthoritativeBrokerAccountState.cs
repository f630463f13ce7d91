using System;

namespace WELVORO.Api.Services;

/// <summary>
/// Authoritative execution-relevant account state captured from the broker.
/// </summary>
public sealed record AuthoritativeBrokerAccountState(
    string BrokerCapabilityKey,
    string AccountScope,
    string Currency,
    string AccountId,
    long Login,
    decimal Balance,
    DateTime ObservedAtUtc,
    long Leverage,
    byte[] RawPayload);
