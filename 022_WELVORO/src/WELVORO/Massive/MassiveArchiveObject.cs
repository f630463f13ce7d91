/*
 * Immutable record identifying one stored archive object by dataset and UTC day.
 */
namespace WELVORO.Massive;

public sealed record MassiveArchiveObject(string Dataset, DateTime DayUtc, string ObjectKey, long StoredBytes);
