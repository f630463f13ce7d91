/*
 * Carries descriptive metadata for an index universe: its identity, sector, processing time,
 * available date range and counts.
 */
using System;

namespace WELVORO.Api.Models;
public sealed record IndexUniverseDescription(
    string Symbol, string IndexName, string? Constituent, string? GicsSector, DateTime ProcessedUtc,
    DateOnly EarliestAvailableDate, DateOnly LatestAvailableDate, int ConstituentCount, int SnapshotCount);
