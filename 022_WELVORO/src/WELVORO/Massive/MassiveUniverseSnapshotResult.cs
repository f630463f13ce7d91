/*
 * Immutable record holding a snapshot's date, file path and its record and ticker counts.
 */
namespace WELVORO.Massive;

public sealed record MassiveUniverseSnapshotResult(
    DateOnly AsOfDate,
    string SnapshotPath,
    int TotalRecords,
    int ActiveRecords,
    int InactiveRecords,
    int DistinctTickers,
    int AmbiguousTickerCount);
