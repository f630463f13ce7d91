/*
 * Immutable size and count figures per dataset: one for the inventory of compressed daily source
 * objects, one for a pilot's persisted output.
 */
namespace WELVORO.Massive;

public sealed record MassiveArchiveInventoryMeasurement(
    string Dataset,
    long CompressedSourceBytes,
    long LargestDailyObjectBytes,
    int DailyObjectCount);

public sealed record MassiveArchivePilotMeasurement(
    string Dataset,
    long MatchedCompressedSourceBytes,
    long PersistedBytes,
    long RecordCount,
    bool IsWholeMarketSample);
