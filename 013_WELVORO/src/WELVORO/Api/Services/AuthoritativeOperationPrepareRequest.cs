using System;

namespace WELVORO.Api.Services;

/// <summary>
/// Prepared authoritative operation request.
/// </summary>
public sealed record AuthoritativeOperationPrepareRequest(
    string DispatchIdempotencyKey,
    byte[] SignalHmacSha256,
    string PortfolioId,
    string SessionId,
    string StrategyKey,
    string AccountId,
    string Algorithm,
    long? ExternalPositionId,
    decimal? StopLossPricePips,
    DateTime? FirstAdmissionCreatedAtUtc,
    DateTime FirstOwnerHeartbeatAtUtc,
    long LeaseGenerationA,
    long LeaseGenerationB,
    byte[] LeaseEpochBeforeA,
    byte[] LeaseEpochBeforeB,
    string OwnerProcessId)
{
}
