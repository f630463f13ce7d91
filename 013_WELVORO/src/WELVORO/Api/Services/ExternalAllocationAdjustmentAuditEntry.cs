using System;

namespace WELVORO.Api.Services;

/// <summary>
/// Immutable position-sizing audit row.
/// </summary>
public sealed record ExternalAllocationAdjustmentAuditEntry(
    string IdempotencyKey,
    string DispatchIdempotencyKey,
    string Operation,
    string TraceId,
    string PortfolioId,
    long TargetEntryId,
    string RequestArtifactId,
    decimal NetActivePortfolioHeatPercent,
    long? ActivePortfolioSnapshotVersion,
    decimal? ActivePortfolioHeatPercentAfterAdoption,
    DateTime AdoptedAtUtc,
    decimal? EntryPricePips,
    decimal? StopLossPricePips,
    decimal? RawRiskCapacityPips,
    string MaximumTradeRiskAmountText,
    string ResolvedSnapshotDecimalString,
    long? ResolvedSnapshotPositionVolume)
{
}
