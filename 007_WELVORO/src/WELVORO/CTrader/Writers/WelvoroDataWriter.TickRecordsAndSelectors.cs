/*
 * Declares compact quote and tick records, a set of selectors that take a date or a timestamp key
 * from bars, raw ticks or a binary stream, and an archive job that reads quote records one at a
 * time from an open cache file. The binary key readers pack a date and a millisecond offset into
 * one long, so keys compare in time order. ReadNextQuote advances an offset held by the caller and
 * stops once it reaches the record count in the header.
 */
namespace WELVORO.CTrader.Writers;

public sealed partial class WelvoroDataWriter
{
    // ── quote record ──────────────────────────────────────────────────────
    private readonly record struct QuoteRecord(
        int DateYYYYMMDD,
        int MsFromMidnight,
        int Bid, int Ask,
        int BidSize, int AskSize);

    // ── tick record ───────────────────────────────────────────────────────
    private readonly record struct TickRecord(
        int DateYYYYMMDD,
        int MsFromMidnight,
        int Price, int Size);

    // ── key selectors ─────────────────────────────────────────────────────
    [Serializable]
    private sealed class BarDateSelectors
    {
        /// <summary>
        /// Static delegate slots whose signatures match the instance methods below; Instance gives
        /// a target those methods can be bound from.
        /// </summary>
        public static Func<DailyBar, DateTime> dailyBarDateSelector;
        public static Func<QuoteBar, DateTime> quoteBarTimeSelector;
        public static Func<BinaryReader, long> binaryTimestampKey;
        public static Func<BinaryReader, long> binaryTimestampKeyAlt;
        public static Func<RawTick, long> rawTickTimestampSelector;
        public static Func<List<QuoteRecord>, IEnumerable<QuoteRecord>> quoteListSelector;
        public static Func<List<TickRecord>, IEnumerable<TickRecord>> tradeListSelector;

        public static readonly BarDateSelectors Instance = new BarDateSelectors();

        internal DateTime SelectDate(DailyBar bar) => bar.Date;

        internal DateTime SelectTimestamp(QuoteBar bar) => bar.Timestamp;

        internal long ReadTimestampKey(BinaryReader reader)
        {
            // Reads the date before the milliseconds, so the stream must sit at the start of a
            // record.
            int date = reader.ReadInt32();
            int ms = reader.ReadInt32();
            // The long multiplier keeps the product from overflowing int. Milliseconds in a day
            // stay below 86,400,000, which is under 100,000,000, so a later date always gives a
            // larger key and the same date orders by time.
            return date * 100000000L + ms;
        }

        /// <summary>
        /// Same layout and key arithmetic as ReadTimestampKey.
        /// </summary>
        internal long ReadTimestampKeyAlt(BinaryReader reader)
        {
            int date = reader.ReadInt32();
            int ms = reader.ReadInt32();
            return date * 100000000L + ms;
        }

        internal long SelectTimestampMs(RawTick tick) => tick.TimestampMs;

        internal IEnumerable<QuoteRecord> AsQuoteEnumerable(List<QuoteRecord> list) => list;

        /// <summary>
        /// Overload for tick lists despite its name; it returns the list itself as a sequence.
        /// </summary>
        internal IEnumerable<TickRecord> AsQuoteEnumerable(List<TickRecord> list) => list;
    }

    // ── archive job ───────────────────────────────────────────────────────
    private sealed partial class ArchiveJob
    {
        public string filePath;
        public FileHeader header;
        public uint position;
        public List<QuoteRecord> quotes;

        internal QuoteRecord? ReadNextQuote(ref CacheFileHandles handles)
        {
            // Offset counts the records already read; handles is passed by ref, so the caller sees
            // the advance.
            if (handles.Offset >= header.RecordCount)
                return null;

            handles.Offset++;
            var quote = new QuoteRecord(
                handles.Reader.ReadInt32(), handles.Reader.ReadInt32(),
                handles.Reader.ReadInt32(), handles.Reader.ReadInt32(),
                handles.Reader.ReadInt32(), handles.Reader.ReadInt32());
            // A seventh Int32 in each record is read and dropped, which leaves the reader at the
            // start of the next record.
            handles.Reader.ReadInt32();
            return quote;
        }
    }
}
