/*
 * Declares private record types the writer uses to hold bar rows and index bookkeeping; every bar
 * field, including date and time, is a plain int.
 */
using System.Buffers.Binary;

namespace WELVORO.CTrader.Writers;

public sealed partial class WelvoroDataWriter
{
    private readonly partial record struct FileHeader;

    /// <summary>
    /// Bundles a data offset, three record counts and three byte buffers into one immutable value.
    /// </summary>
    private sealed record IndexData(long DataOffset, uint ExistingCount, uint KeepCount,
        uint FinalCount, byte[] Header, byte[] Replacement, byte[] Replaced);

    private readonly record struct DailyBar2(
        int DateYYYYMMDD, int Open, int High, int Low, int Close, int Volume);

    private readonly partial record struct QuoteBarRecord(
        int DateYYYYMMDD, int MsFromMidnight,
        int BidOpen, int BidHigh, int BidLow, int BidClose, int BidVolume,
        int AskOpen, int AskHigh, int AskLow, int AskClose, int AskVolume);
}
