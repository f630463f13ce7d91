/*
 * Opens a depth recording for shared reading, checks its header, and indexes its blocks by walking
 * the framed, checksummed sequence until the first bad frame; afterwards only that valid prefix is
 * read. Blocks are decoded on demand. Each record holds a kind byte and a varint timestamp delta,
 * prices in level lists are delta-coded, and the header's scales convert them. ReadEvents filters
 * decoded events by time, while ReadBookRange replays snapshots, changes and clears into a
 * caller-owned DepthState and yields the top levels whenever they change. The reader owns its
 * FileStream until Dispose.
 */
using System.Buffers.Binary;
using App.Collections;
using WELVORO.Core.MarketData;

namespace WELVORO.Data.MarketDepth;

/// <summary>
/// Reads .ammdepth recordings written by <see cref="MarketDepthRecordingWriter"/>. Opening
/// validates the header and every block's checksum up to the first damaged or torn block; records
/// are decoded only when read.
/// </summary>
public sealed class MarketDepthRecordingReader : IDisposable
{
    /// <summary>
    /// Stays open for the reader's lifetime, and every decode moves its Position, so one reader
    /// must not decode on two threads at once.
    /// </summary>
    private readonly FileStream stream;
    private readonly List<MarketDepthBlockInfo> blocks;

    private MarketDepthRecordingReader(FileStream stream, string path, MarketDepthRecordingHeader header,
        MarketDepthSnapshot scan)
    {
        this.stream = stream;
        Path = path;
        Header = header;
        blocks = scan.Blocks;
        ValidLength = scan.ValidLength;
        // Summed as long so that many per-block counts cannot overflow an int.
        RecordCount = blocks.Sum(static block => (long)block.RecordCount);
    }

    public string Path { get; }

    public MarketDepthRecordingHeader Header { get; }

    /// <summary>Checksummed blocks in file order.</summary>
    public IReadOnlyList<MarketDepthBlockInfo> Blocks => blocks;

    /// <summary>End of the last valid block; bytes after it are a torn or damaged tail.</summary>
    public long ValidLength { get; }

    public long RecordCount { get; }

    /// <summary>
    /// ScanBlocks keeps blocks in non-decreasing time order, so the first block's first timestamp
    /// is the earliest one.
    /// </summary>
    public DateTime? FirstTimestampUtc => blocks.Count == 0
        ? null
        : MarketDepthRecordingFormat.FromUnixMilliseconds(blocks[0].FirstTimestampUnixMilliseconds);

    public DateTime? LastTimestampUtc => blocks.Count == 0
        ? null
        : MarketDepthRecordingFormat.FromUnixMilliseconds(blocks[^1].LastTimestampUnixMilliseconds);

    /// <summary>
    /// Opens a recording for reading while a writer may still append to it. Only the first
    /// lengthLimit bytes are considered when a limit is given. Returns null when the file has no
    /// readable header.
    /// </summary>
    public static MarketDepthRecordingReader? Open(string path, long? lengthLimit = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // ReadWrite and Delete sharing let a writer keep appending, and the file be removed, while
        // this reader holds it.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            // headerLength is where the first block frame begins.
            var header = MarketDepthRecordingFormat.ReadHeader(stream, path, out int headerLength);
            if (header is null)
            {
                // No reader will own the stream, so it is closed here.
                stream.Dispose();
                return null;
            }

            // A limit can only shorten the scan. A 10 000-byte file with limit 4 000 is scanned to
            // byte 4 000, and a limit past the end has no effect.
            var length = Math.Min(stream.Length, lengthLimit ?? long.MaxValue);
            return new MarketDepthRecordingReader(stream, path, header,
                ScanBlocks(stream, path, headerLength, length, true));
        }
        catch
        {
            // Any exception from header reading or scanning closes the stream before it is
            // rethrown, so a failed Open leaves no open handle.
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Null when no valid block exists.
    /// </summary>
    public (DateTime Start, DateTime End)? GetTimestampRangeUtc() =>
        FirstTimestampUtc is { } start && LastTimestampUtc is { } end ? (start, end) : null;

    /// <summary>
    /// Walks the block frames from headerLength up to length and stops at the first frame that is
    /// incomplete, out of order, oversized or, when verifyChecksums is set, fails its CRC-32C.
    /// </summary>
    internal static MarketDepthSnapshot ScanBlocks(Stream stream, string path, long headerLength, long length,
        bool verifyChecksums)
    {
        var found = new List<MarketDepthBlockInfo>();
        // Frame layout as read below: bytes 0 to 3 hold the magic, 4 to 7 the payload length, 8 to
        // 11 the record count and byte 12 a flag. Bytes 16 to 23 and 24 to 31 hold the first and
        // last timestamps, and 32 to 35 the CRC.
        Span<byte> frame = stackalloc byte[MarketDepthRecordingFormat.BlockHeaderBytes];
        var offset = headerLength;
        // MinValue lets the first block start at any time; each later block must not start before
        // the previous one ended.
        var previousLast = long.MinValue;
        byte[]? payload = null;
        // The loop stops once a whole block header no longer fits before length.
        while (offset + MarketDepthRecordingFormat.BlockHeaderBytes <= length)
        {
            // Seeks on every pass because, with checksums off, the previous pass did not read past
            // the header.
            stream.Position = offset;
            if (!MarketDepthRecordingFormat.ReadExactly(stream, frame) ||
                !frame[..4].SequenceEqual(MarketDepthRecordingFormat.BlockMagic))
                break;

            var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(frame[4..]);
            var recordCount = BinaryPrimitives.ReadUInt32LittleEndian(frame[8..]);
            var first = BinaryPrimitives.ReadInt64LittleEndian(frame[16..]);
            var last = BinaryPrimitives.ReadInt64LittleEndian(frame[24..]);
            // Stops at a block that is oversized or empty, whose payload runs past length (a torn
            // append), whose times are reversed, or that starts before its predecessor ended. With
            // a previous last of 1 000, a first of 999 ends the scan, while 1 000 is accepted.
            if (payloadLength > MarketDepthRecordingFormat.MaxBlockPayloadBytes || recordCount == 0 ||
                offset + MarketDepthRecordingFormat.BlockHeaderBytes + payloadLength > length ||
                last < first || first < previousLast)
                break;

            if (verifyChecksums)
            {
                // The buffer is reused across blocks and grown only when a larger payload appears,
                // never below 4 096 bytes.
                if (payload is null || payload.Length < payloadLength)
                    payload = new byte[Math.Max(payloadLength, 4096)];
                var body = payload.AsSpan(0, (int)payloadLength);
                if (!MarketDepthRecordingFormat.ReadExactly(stream, body))
                    break;
                // The CRC-32C covers the 32 header bytes before the stored checksum and then the
                // payload, continuing from the header's value.
                var checksum = MarketDepthRecordingFormat.ComputeCrc32C(body,
                    MarketDepthRecordingFormat.ComputeCrc32C(frame[..32]));
                if (checksum != BinaryPrimitives.ReadUInt32LittleEndian(frame[32..]))
                    break;
            }

            // Byte 12 is stored with the block as it is, without parsing.
            found.Add(new MarketDepthBlockInfo(offset, (int)payloadLength, (int)recordCount, frame[12], first, last));
            previousLast = last;
            offset += MarketDepthRecordingFormat.BlockHeaderBytes + payloadLength;
        }

        // offset now marks the end of the last accepted block, or headerLength when none passed;
        // it becomes ValidLength.
        return new MarketDepthSnapshot(found, offset);
    }

    /// <summary>True when a block magic starts anywhere after offset from and before end.</summary>
    internal static bool SeekBlockMagic(Stream stream, long from, long end)
    {
        // Reads 64 KiB windows that overlap by one byte less than the magic, so a magic split
        // across two windows is still found. With the 4-byte magic, each step is 65 533 bytes.
        var magic = MarketDepthRecordingFormat.BlockMagic;
        var buffer = new byte[64 * 1024];
        // Starts one byte after from, so a magic that begins exactly at from is not counted.
        for (var position = from + 1; position + magic.Length <= end; position += buffer.Length - magic.Length + 1)
        {
            stream.Position = position;
            var count = (int)Math.Min(buffer.Length, end - position);
            // A short read ends the search as not found.
            if (!MarketDepthRecordingFormat.ReadExactly(stream, buffer.AsSpan(0, count)))
                return false;
            if (buffer.AsSpan(0, count).IndexOf(magic) >= 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Decoded records whose timestamps lie in [fromUtc, toUtc], both bounds inclusive; a null
    /// bound is open.
    /// </summary>
    public IEnumerable<MarketDepthRecordingEvent> ReadEvents(DateTime? fromUtc, DateTime? toUtc)
    {
        // A null bound becomes the extreme long value, so every timestamp passes on that side.
        var from = fromUtc is { } start ? MarketDepthRecordingFormat.ToUnixMilliseconds(start) : long.MinValue;
        var to = toUtc is { } end ? MarketDepthRecordingFormat.ToUnixMilliseconds(end) : long.MaxValue;
        foreach (var block in blocks)
        {
            // Blocks ending before from are skipped without decoding. Blocks are time-ordered, so
            // the first one starting after to ends the walk.
            if (block.LastTimestampUnixMilliseconds < from) continue;
            if (block.FirstTimestampUnixMilliseconds > to) yield break;
            foreach (var item in DecodeBlock(block))
            {
                // The first record past to ends the whole enumeration; later records are not
                // examined.
                if (item.TimestampUnixMilliseconds > to) yield break;
                if (item.TimestampUnixMilliseconds >= from) yield return item;
            }
        }
    }

    /// <summary>
    /// Replays the book over [from, to] (Unix milliseconds, inclusive) and yields it, cut to
    /// levels per side, whenever that visible part changes. The state carries the book from one
    /// day's file into the next; reading starts at the last snapshot block at or before from.
    /// </summary>
    internal IEnumerable<DepthSnapshot> ReadBookRange(long from, long to, int levels, DepthState state)
    {
        // Picks the last block that starts at or before from and begins with a snapshot, so the
        // book can be rebuilt from there. If there is none, replay starts at block 0.
        var startIndex = 0;
        for (var index = 0; index < blocks.Count && blocks[index].FirstTimestampUnixMilliseconds <= from; index++)
        {
            if (blocks[index].StartsWithSnapshot) startIndex = index;
        }

        for (var index = startIndex; index < blocks.Count; index++)
        {
            // A block starting after to ends the replay without decoding it.
            if (blocks[index].FirstTimestampUnixMilliseconds > to) yield break;
            foreach (var item in DecodeBlock(blocks[index]))
            {
                if (item.TimestampUnixMilliseconds > to) yield break;
                // The book as it stood when the window opened is reported at its start.
                if (item.TimestampUnixMilliseconds > from && state.LastTimestamp < from &&
                    TryTakeChangedBook(state, levels, from) is { } opening)
                    yield return opening;

                // Records before from are applied too; they build the book without being yielded.
                Apply(state, item);
                state.LastTimestamp = item.TimestampUnixMilliseconds;
                // Records at or after from yield the book, stamped with their own time, when its
                // visible part changed. With from 1 000 and records at 900 and 1 005, the book
                // after 900 is yielded stamped 1 000. Then 1 005 is applied, and the book is
                // yielded again if its top levels changed.
                if (item.TimestampUnixMilliseconds >= from &&
                    TryTakeChangedBook(state, levels, item.TimestampUnixMilliseconds) is { } book)
                    yield return book;
            }
        }
    }

    private DepthSnapshot? TryTakeChangedBook(DepthState state, int levels, long timestamp)
    {
        // Nothing is reported until a snapshot, or a clear that leaves a known empty book, has
        // made the book known.
        if (!state.Known) return null;
        // The report is skipped when the order-count flag and the first levels of each side equal
        // the last yielded copy. Changes deeper than levels do not count.
        if (state.HasYielded && state.YieldedHasOrderCounts == state.HasOrderCounts &&
            state.Bids.MatchesPrefix(state.YieldedBids, levels) && state.Asks.MatchesPrefix(state.YieldedAsks, levels))
            return null;

        // The yielded copy is the baseline for the next comparison. It lives in the state, so it
        // carries across files as well.
        state.YieldedBids.CopyFrom(state.Bids);
        state.YieldedAsks.CopyFrom(state.Asks);
        state.YieldedHasOrderCounts = state.HasOrderCounts;
        state.HasYielded = true;
        // Levels are rebuilt from the scaled books through the writer's BuildLevels, cut to levels
        // per side.
        return new DepthSnapshot
        {
            SizeScale = Header.SizeScale,
            SymbolId = 0,
            TimestampUnixMilliseconds = timestamp,
            Sequence = state.Sequence,
            HasOrderCounts = state.HasOrderCounts,
            Bids = MarketDepthRecordingWriter.BuildLevels(state.Bids, Header.PriceScale, levels),
            Asks = MarketDepthRecordingWriter.BuildLevels(state.Asks, Header.PriceScale, levels),
        };
    }

    private void Apply(DepthState state, MarketDepthRecordingEvent item)
    {
        // Snapshots and changes fall through to the level loop below; clears return early, and
        // trades (the default case) leave the book untouched.
        switch (item.Kind)
        {
            case MarketDepthRecordKind.Snapshot:
                // A snapshot replaces the whole book, so both sides are emptied before its levels
                // are inserted.
                state.Bids.Clear();
                state.Asks.Clear();
                state.Known = true;
                break;
            case MarketDepthRecordKind.Changes:
                // Changes before the first snapshot have no book to apply to.
                if (!state.Known) return;
                break;
            case MarketDepthRecordKind.BookClear:
                state.Bids.Clear();
                state.Asks.Clear();
                // An empty venue book, or the writer's own reset, leaves a known empty book; a
                // feed fault or a stopped recording leaves it unknown until the next snapshot.
                state.Known = item.ClearReason is MarketDepthBookClearReason.None or MarketDepthBookClearReason.VenueEmpty;
                // A clear updates Sequence but leaves HasOrderCounts as it was.
                state.Sequence = item.Sequence;
                return;
            default:
                return;
        }

        // Each level goes into its side's book at the header-scaled price, and a missing order
        // count is passed as -1.
        foreach (var level in item.Levels)
        {
            (level.Side == MarketDepthSide.Bid ? state.Bids : state.Asks).TryInsert(
                MarketDepthRecordingFormat.ScalePrice(level.Price, Header.PriceScale), level.Size, level.OrderCount ?? -1);
        }

        state.Sequence = item.Sequence;
        state.HasOrderCounts = item.HasOrderCounts;
    }

    private List<MarketDepthRecordingEvent> DecodeBlock(MarketDepthBlockInfo block)
    {
        // A short read here means the file ended inside a block that passed the scan, and it is
        // raised as InvalidDataException.
        var payload = new byte[block.PayloadLength];
        stream.Position = block.Offset + MarketDepthRecordingFormat.BlockHeaderBytes;
        if (!MarketDepthRecordingFormat.ReadExactly(stream, payload))
            throw new InvalidDataException($"\"{Path}\": depth recording ended inside a block.");

        var events = new List<MarketDepthRecordingEvent>(block.RecordCount);
        var reader = new ByteReader(payload);
        // Each record adds a signed varint to the previous timestamp, starting from the block's
        // first. A first of 1 000 with deltas 0, 5 and 3 gives 1 000, 1 005 and 1 008.
        var timestamp = block.FirstTimestampUnixMilliseconds;
        for (var record = 0; record < block.RecordCount; record++)
        {
            var kind = (MarketDepthRecordKind)reader.ReadByte();
            timestamp += reader.ReadVarInt();
            events.Add(kind switch
            {
                MarketDepthRecordKind.Snapshot => ReadSnapshot(ref reader, timestamp),
                MarketDepthRecordKind.Changes => ReadChanges(ref reader, timestamp),
                MarketDepthRecordKind.BookClear => new MarketDepthRecordingEvent
                {
                    Kind = kind,
                    TimestampUnixMilliseconds = timestamp,
                    ClearReason = (MarketDepthBookClearReason)reader.ReadByte(),
                    Sequence = (long)reader.ReadVarUInt(),
                },
                MarketDepthRecordKind.Trade => ReadTrade(ref reader, timestamp),
                _ => throw new InvalidDataException($"\"{Path}\": unknown depth record kind {(byte)kind}."),
            });
        }

        return events;
    }

    private MarketDepthRecordingEvent ReadSnapshot(ref ByteReader reader, long timestamp)
    {
        var snapshotKind = (MarketDepthSnapshotKind)reader.ReadByte();
        var hasOrderCounts = reader.ReadByte() != 0;
        // The sequence comes first, then the bid and ask counts; all bid levels are read before
        // the ask levels.
        var sequence = (long)reader.ReadVarUInt();
        var bidCount = (int)reader.ReadVarUInt();
        var askCount = (int)reader.ReadVarUInt();
        var levels = new List<MarketDepthLevelChange>(bidCount + askCount);
        ReadLevels(ref reader, MarketDepthSide.Bid, bidCount, levels);
        ReadLevels(ref reader, MarketDepthSide.Ask, askCount, levels);
        return new MarketDepthRecordingEvent
        {
            Kind = MarketDepthRecordKind.Snapshot,
            TimestampUnixMilliseconds = timestamp,
            SnapshotKind = snapshotKind,
            HasOrderCounts = hasOrderCounts,
            Sequence = sequence,
            Levels = levels,
        };
    }

    private void ReadLevels(ref ByteReader reader, MarketDepthSide side, int count, List<MarketDepthLevelChange> levels)
    {
        // The price restarts at 0 for each side, so each side's first delta is an absolute scaled
        // price. Deltas 10 050, -25 and -25 give 10 050, 10 025 and 10 000.
        long price = 0;
        for (var index = 0; index < count; index++)
        {
            price += reader.ReadVarInt();
            levels.Add(ReadLevel(ref reader, side, price));
        }
    }

    private MarketDepthRecordingEvent ReadChanges(ref ByteReader reader, long timestamp)
    {
        // Unlike a snapshot, the sequence comes before the order-count flag here. Each level
        // carries its own side byte, and one price delta chain runs across both sides.
        var sequence = (long)reader.ReadVarUInt();
        var hasOrderCounts = reader.ReadByte() != 0;
        var count = (int)reader.ReadVarUInt();
        var levels = new List<MarketDepthLevelChange>(count);
        long price = 0;
        for (var index = 0; index < count; index++)
        {
            var side = (MarketDepthSide)reader.ReadByte();
            price += reader.ReadVarInt();
            levels.Add(ReadLevel(ref reader, side, price));
        }

        return new MarketDepthRecordingEvent
        {
            Kind = MarketDepthRecordKind.Changes,
            TimestampUnixMilliseconds = timestamp,
            HasOrderCounts = hasOrderCounts,
            Sequence = sequence,
            Levels = levels,
        };
    }

    private MarketDepthLevelChange ReadLevel(ref ByteReader reader, MarketDepthSide side, long price)
    {
        var size = (long)reader.ReadVarUInt();
        // Order counts are stored plus one, so 0 is an unknown count.
        var orderCount = (int)reader.ReadVarUInt() - 1;
        // Stored 0 decodes to -1 and becomes null; stored 4 becomes 3.
        return new MarketDepthLevelChange(side, MarketDepthRecordingFormat.UnscalePrice(price, Header.PriceScale), size,
            orderCount < 0 ? null : orderCount);
    }

    private MarketDepthRecordingEvent ReadTrade(ref ByteReader reader, long timestamp)
    {
        // The trade price is absolute, not a delta, but it is still unscaled with the header's
        // price scale.
        var price = reader.ReadVarInt();
        var size = (long)reader.ReadVarUInt();
        var aggressor = (TradeAggressor)reader.ReadByte();
        // Flag bit 0 marks a length-prefixed UTF-8 trade id and bit 1 a session volume. Each is
        // read only when its bit is set, in that order.
        var flags = reader.ReadByte();
        string? tradeId = (flags & 1) != 0
            ? System.Text.Encoding.UTF8.GetString(reader.ReadBytes((int)reader.ReadVarUInt()))
            : null;
        long? sessionVolume = (flags & 2) != 0 ? (long)reader.ReadVarUInt() : null;
        return new MarketDepthRecordingEvent
        {
            Kind = MarketDepthRecordKind.Trade,
            TimestampUnixMilliseconds = timestamp,
            Trade = new TradePrint
            {
                SizeScale = Header.SizeScale,
                SymbolId = 0,
                TimestampUnixMilliseconds = timestamp,
                Price = MarketDepthRecordingFormat.UnscalePrice(price, Header.PriceScale),
                Size = size,
                Aggressor = aggressor,
                TradeId = tradeId,
                SessionVolume = sessionVolume,
            },
        };
    }

    public void Dispose() => stream.Dispose();
}
