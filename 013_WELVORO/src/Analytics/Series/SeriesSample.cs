/*
 * Immutable record holding payload bytes tagged with an encoding name, plus kind, index, tick
 * range and count.
 */
namespace Analytics.Series;

internal sealed record SeriesSample(
    int Kind,
    int Index,
    long StartTicks,
    long EndTicks,
    int Count,
    string Encoding,
    byte[] Payload);
