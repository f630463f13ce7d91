/*
 * Positional record holding one cohort's UTC date range, symbols, manifest and capacity-plan
 * paths, start decision with reason, and byte estimates versus available space.
 */
using System;

namespace WELVORO.Massive;

/// <summary>
/// The rest-trade members are optional and default to null, false or zero, so an entry can be built
/// without them.
/// </summary>
public sealed record MassiveArchiveCohortCatalogEntry(
    string Id,
    string Name,
    DateTime FromUtc,
    DateTime ToUtc,
    string[] Symbols,
    string CohortManifestPath,
    string CapacityPlanPath,
    bool CanStart,
    string Reason,
    long EstimatedPayloadBytes,
    long RequiredFreeBytes,
    long AvailableFreeBytes,
    string[] ProviderLimitations,
    string? RestTradeCapacityPlanPath = null,
    bool CanStartRestTrades = false,
    string? RestTradeReason = null,
    long RestTradeEstimatedPayloadBytes = 0,
    long RestTradeRequiredFreeBytes = 0);
