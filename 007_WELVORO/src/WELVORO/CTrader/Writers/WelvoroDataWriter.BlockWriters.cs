/*
 * Serializes market data into binary blocks that share a 32-byte header: the ASCII tag AMMB, a
 * 16-bit version 2, two 32-bit values, a 16-bit length of a trailing byte array, two flag bytes
 * and 14 zero bytes. The byte array and then fixed-layout records follow the header. Each nested
 * writer takes its data from public fields, which must be assigned before Serialize is called.
 * Writers built on sorted dictionaries emit records in ascending key order, while the headerless
 * writer keeps list order. AsyncFlushHost puts a UTF-8 BinaryWriter over a stream, runs
 * WriteAction, then flushes.
 */
namespace WELVORO.CTrader.Writers;

public sealed partial class WelvoroDataWriter
{
    // ── Asynchrones Schreiben mit anschließendem Flush ────────────────────

    private sealed partial class AsyncFlushHost
    {
        /// <summary>
        /// The token reaches only the final flush; the writes made through WriteAction run
        /// synchronously and cannot be cancelled.
        /// </summary>
        internal async Task WriteAsync(Stream output, CancellationToken cancellationToken)
        {
            // leaveOpen keeps the caller's stream usable after the writer is disposed at the end
            // of this method.
            await using var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, leaveOpen: true);
            WriteAction(writer);
            // The stream is flushed before the writer is disposed, so written bytes reach the
            // stream's target before the task completes.
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    // ── Tages-Bars ("AMMB", Version 2) ────────────────────────────────────

    private sealed class BlockSetWriter
    {
        public SortedDictionary<int, DailyBar2> Bars;
        public uint DataStamp;
        public byte[] Payload;

        /// <summary>
        /// Bars, Payload and DataStamp must be non-null or set before this runs.
        /// </summary>
        internal void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)'A');
            writer.Write((byte)'M');
            writer.Write((byte)'M');
            writer.Write((byte)'B');
            writer.Write((ushort)2);
            // The first header value is the number of bars, which equals the number of records
            // written below.
            writer.Write((uint)Bars.Count);
            writer.Write(DataStamp);
            // The length is stored as 16 bits. With a 10-byte payload, the first bar starts at
            // offset 32 + 10 = 42.
            writer.Write((ushort)Payload.Length);
            writer.Write((byte)0);
            writer.Write((byte)1);
            // Fourteen zero bytes pad the fixed header to 32 bytes.
            writer.Write(new byte[14]);
            writer.Write(Payload);

            // SortedDictionary yields values in ascending key order, so bars come out sorted by
            // their int key.
            foreach (var bar in Bars.Values)
            {
                writer.Write(bar.DateYYYYMMDD);
                // The literal 0 is an int, so it writes four zero bytes between the date and the
                // prices.
                writer.Write(0);
                writer.Write(bar.Open);
                writer.Write(bar.High);
                writer.Write(bar.Low);
                writer.Write(bar.Close);
                writer.Write(bar.Volume);
            }
        }
    }

    // ── Quotes, gruppiert nach Zeitschlüssel ──────────────────────────────

    private sealed class GroupedBlockWriter
    {
        public uint BaseDate;
        public uint SymbolId;
        public byte[] Extra;
        public SortedDictionary<long, List<QuoteRecord>> TicksByTime;

        internal void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)'A');
            writer.Write((byte)'M');
            writer.Write((byte)'M');
            writer.Write((byte)'B');
            writer.Write((ushort)2);
            // Unlike the bar blocks, this header carries no record count, so a reader must work it
            // out from the stream length.
            writer.Write(BaseDate);
            writer.Write(SymbolId);
            writer.Write((ushort)Extra.Length);
            writer.Write((byte)3);
            writer.Write((byte)2);
            writer.Write(new byte[14]);
            writer.Write(Extra);

            // SelectMany flattens the per-key lists. Keys come in ascending order, and records
            // sharing a key stay in list order.
            foreach (var record in TicksByTime.Values.SelectMany(static list => list))
            {
                writer.Write(record.DateYYYYMMDD);
                writer.Write(record.MsFromMidnight);
                writer.Write(record.Bid);
                writer.Write(record.Ask);
                writer.Write(record.BidSize);
                writer.Write(record.AskSize);
                // Each quote record ends with a four-byte zero int.
                writer.Write(0);
            }
        }
    }

    // ── Trades, gruppiert nach Zeitschlüssel ──────────────────────────────

    private sealed class ListGroupWriter
    {
        public uint StartDate;
        public uint Channel;
        public byte[] Metadata;
        public SortedDictionary<long, List<TickRecord>> TradesByTime;

        internal void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)'A');
            writer.Write((byte)'M');
            writer.Write((byte)'M');
            writer.Write((byte)'B');
            writer.Write((ushort)2);
            writer.Write(StartDate);
            writer.Write(Channel);
            writer.Write((ushort)Metadata.Length);
            writer.Write((byte)2);
            writer.Write((byte)2);
            writer.Write(new byte[14]);
            writer.Write(Metadata);

            // Trades are flattened in the same way as the quotes: ascending time key first, then
            // list order within a key.
            foreach (var trade in TradesByTime.Values.SelectMany(static list => list))
            {
                writer.Write(trade.DateYYYYMMDD);
                writer.Write(trade.MsFromMidnight);
                writer.Write(trade.Price);
                writer.Write(trade.Size);
                writer.Write(0);
            }
        }
    }

    // ── Quote-Bars (Bid & Ask) ────────────────────────────────────────────

    private sealed class BarBlockWriter
    {
        public SortedDictionary<long, QuoteBarRecord> BarsByTime;
        public uint StartTime;
        public byte[] Header;

        internal void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)'A');
            writer.Write((byte)'M');
            writer.Write((byte)'M');
            writer.Write((byte)'B');
            writer.Write((ushort)2);
            // Here the first header value is the bar count and the second is StartTime, unlike the
            // tick blocks.
            writer.Write((uint)BarsByTime.Count);
            writer.Write(StartTime);
            writer.Write((ushort)Header.Length);
            writer.Write((byte)1);
            writer.Write((byte)0);
            writer.Write(new byte[14]);
            writer.Write(Header);

            // Each entry writes the bid series and then the ask series, in ascending time-key
            // order.
            foreach (var bar in BarsByTime.Values)
            {
                writer.Write(bar.DateYYYYMMDD);
                writer.Write(bar.MsFromMidnight);
                writer.Write(bar.BidOpen);
                writer.Write(bar.BidHigh);
                writer.Write(bar.BidLow);
                writer.Write(bar.BidClose);
                writer.Write(bar.BidVolume);
                writer.Write(bar.AskOpen);
                writer.Write(bar.AskHigh);
                writer.Write(bar.AskLow);
                writer.Write(bar.AskClose);
                writer.Write(bar.AskVolume);
            }
        }
    }

    // ── Quote-Records ohne Header ─────────────────────────────────────────

    private sealed class TickExportContext
    {
        public List<QuoteRecord> Ticks;

        internal void Serialize(BinaryWriter writer)
        {
            // No header is written, and records are emitted in the list's own order without
            // sorting. Their layout matches GroupedBlockWriter's records, including the trailing
            // zero int.
            foreach (var record in Ticks)
            {
                writer.Write(record.DateYYYYMMDD);
                writer.Write(record.MsFromMidnight);
                writer.Write(record.Bid);
                writer.Write(record.Ask);
                writer.Write(record.BidSize);
                writer.Write(record.AskSize);
                writer.Write(0);
            }
        }
    }
}
