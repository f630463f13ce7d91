using System.Text;
using WELVORO.Data.Loading;

namespace Orders;

internal sealed partial class AlpacaQuoteArchive
{
    /// <summary>
    /// The price scale being checked and whether any encoded value has left the Int32 range.
    /// </summary>
    private struct FlushState
    {
        public int Position;
        public bool IsComplete;
    }

    private struct CancellationHolder
    {
        public CancellationToken Token;
    }

    /// <summary>
    /// Trade records grouped by exchange-time key, and the identities already added.
    /// </summary>
    private struct IndexCache
    {
        public SortedDictionary<long, List<TickRecord>> ByTimestamp;
        public Dictionary<(int, int, long, long), TickRecord> ByKey;
    }

    /// <summary>
    /// Writes a version 2 bar file: the header with the owner's raw-bar data basis in the reserved
    /// bytes, the timezone id, then the encoded bars.
    /// </summary>
    private sealed class ByteChunkListWriter
    {
        public IReadOnlyList<byte[]> Chunks;
        public uint Flags;
        public byte Tag;
        public byte trailer;
        public AlpacaQuoteArchive Owner;
        public byte[] Header;

        internal Task WriteAsync(Stream stream, CancellationToken cancellationToken)
        {
            using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
            writer.Write("AMMB"u8);
            writer.Write((ushort)2);
            writer.Write(checked((uint)Chunks.Count));
            writer.Write(Flags);
            writer.Write(checked((ushort)Header.Length));
            writer.Write(Tag);
            writer.Write(trailer);
            AmmbEmbeddedDataBasis.Write(writer, Owner.rawBarDataBasis, 14);
            writer.Write(Header);
            foreach (byte[] chunk in Chunks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                writer.Write(chunk);
            }
            return Task.CompletedTask;
        }
    }

    private sealed class ByteBlockWriter
    {
        public byte[] Payload;

        internal Task WriteAsync(Stream stream, CancellationToken cancellationToken)
            => stream.WriteAsync(Payload, cancellationToken).AsTask();
    }

    private sealed class PrimaryBlockSerializer
    {
        public int BlockIndex;
        public bool Compressed;

        internal byte[] Serialize(QuoteBar bar) => bar.ToBytes(BlockIndex, Compressed);
    }

    /// <summary>
    /// Writes a whole quote-tick file in the layout TryReadValidRecordRegion accepts.
    /// </summary>
    private sealed class TradeListWriter
    {
        public IReadOnlyList<Quote2> Trades;

        internal Task WriteTradesAsync(Stream stream, CancellationToken cancellationToken)
        {
            using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
            byte[] reserved = new byte[14];
            Encoding.ASCII.GetBytes(ProviderName).CopyTo(reserved, 0);
            WriteTickHeader(writer, 2, Trades.Count, 3, reserved);
            foreach (Quote2 quote in Trades)
            {
                cancellationToken.ThrowIfCancellationRequested();
                WriteTick(writer, quote);
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Merges the stored trade records of a file with new trades and writes them back in
    /// exchange-time order, counting the records written.
    /// </summary>
    private sealed class SymbolExportWriter
    {
        public string Symbol;
        public IEnumerable<Trade2> Records;
        public uint RecordCount;

        internal Task WriteAsync(Stream stream, CancellationToken cancellationToken)
        {
            var cancellation = new CancellationHolder { Token = cancellationToken };
            var cache = new IndexCache { ByTimestamp = new(), ByKey = new() };
            foreach (TickRecord stored in ReadQuotes(Symbol, cancellationToken))
                WriteRecord(stored, ref cancellation, ref cache);
            foreach (Trade2 trade in Records)
                WriteRecord(ToTickRecord(trade), ref cancellation, ref cache);

            using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
            byte[] reserved = new byte[14];
            BitConverter.GetBytes((ushort)112).CopyTo(reserved, 0);
            WriteTickHeader(writer, 3, cache.ByKey.Count, 5, reserved);
            foreach (List<TickRecord> group in cache.ByTimestamp.Values)
            {
                foreach (TickRecord record in group)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    record.WriteTo(writer);
                    RecordCount++;
                }
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The header of a tick file: four-decimal prices, tick timeframe, and the exchange time zone
    /// the records' dates and times are in.
    /// </summary>
    private static void WriteTickHeader(BinaryWriter writer, ushort version, int recordCount, byte recordType, byte[] reserved)
    {
        byte[] timezone = Encoding.UTF8.GetBytes(Resources.Messages.Er());
        writer.Write("AMMB"u8);
        writer.Write(version);
        writer.Write(checked((uint)recordCount));
        writer.Write(PriceDivisor);
        writer.Write(checked((ushort)timezone.Length));
        writer.Write(recordType);
        writer.Write((byte)2);
        writer.Write(reserved);
        writer.Write(timezone);
    }

    /// <summary>Loads the bars of an existing bar file into rows keyed by trading date.</summary>
    private static Task WriteBarsByDateAsync(string path, string dataBasis, SortedDictionary<int, QuoteBar> rows, CancellationToken cancellationToken)
    {
        foreach (QuoteBar bar in ReadBars(path, dataBasis, cancellationToken))
            rows[bar.DateYmd] = bar;
        return Task.CompletedTask;
    }

    /// <summary>Loads the bars of an existing bar file into rows keyed by date and time.</summary>
    private static Task WriteBarsByDateAsync(string path, string dataBasis, SortedDictionary<long, QuoteBar> rows, CancellationToken cancellationToken)
    {
        foreach (QuoteBar bar in ReadBars(path, dataBasis, cancellationToken))
            rows[bar.DateYmd * 100000000L + bar.MsFromMidnight] = bar;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads a bar file written by ByteChunkListWriter: narrow records (record type 0) hold 32-bit
    /// fields, wide ones (6) 64-bit prices and volume, all scaled by the header's divisor.
    /// </summary>
    private static List<QuoteBar> ReadBars(string path, string dataBasis, CancellationToken cancellationToken)
    {
        AmmbEmbeddedDataBasis.Require(path, dataBasis);
        using var stream = OpenFileWithRetry(path, cancellationToken);
        using var reader = new BinaryReader(stream);
        AmmbStreamHeader header = ReadHeader(reader, path);
        if (header.RecordType != 0 && header.RecordType != 6)
            throw CreateFormatException(path, $"{Resources.Messages.ft()}{header.RecordType}");
        decimal divisor = header.PriceDivisor;
        bool wide = header.RecordType == 6;
        var bars = new List<QuoteBar>(checked((int)header.RecordCount));
        for (long index = 0; index < header.RecordCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int date = reader.ReadInt32();
            int ms = reader.ReadInt32();
            decimal open = (wide ? reader.ReadInt64() : reader.ReadInt32()) / divisor;
            decimal high = (wide ? reader.ReadInt64() : reader.ReadInt32()) / divisor;
            decimal low = (wide ? reader.ReadInt64() : reader.ReadInt32()) / divisor;
            decimal close = (wide ? reader.ReadInt64() : reader.ReadInt32()) / divisor;
            long volume = wide ? reader.ReadInt64() : reader.ReadInt32();
            bars.Add(new QuoteBar(date, ms, open, high, low, close, volume));
        }
        return bars;
    }

    /// <summary>Puts the finished temporary file in place of the archive.</summary>
    private static Task WriteTextAsync(string temporaryPath, string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        File.Move(temporaryPath, path, overwrite: true);
        return Task.CompletedTask;
    }
}
