/*
 * Records one UTC day of depth-book changes, book clears and trade prints into an append-only file
 * of checksummed blocks, and can resume a file left by an earlier handle. Open creates or
 * validates the header, cuts off a torn tail and returns a writer positioned at the end. Each
 * Write method encodes one record into an in-memory block payload, with timestamps delta-coded
 * against the previous record in the block. WriteBook compares each incoming book with the last
 * recorded one, held in two sorted lists, and writes either a full snapshot or only the changed
 * levels. A block is framed and appended when it reaches MaxBlockBytes, when a snapshot begins, on
 * Tick after FlushInterval, on Flush, on Dispose, and after a clear whose reason is not None.
 */
using App.Collections;

namespace WELVORO.Data.MarketDepth;

/// <summary>
/// Single-threaded .ammdepth writer. Records are buffered into checksummed blocks; a snapshot always starts a new
/// block.
/// </summary>
public sealed class MarketDepthRecordingWriter : IDisposable
{
    /// <summary>
    /// Frame layout: 4 magic bytes, payload length, record count, a flags byte plus three zero
    /// bytes, first and last record timestamps, then a CRC32C at offset 32, for 36 bytes in all.
    /// </summary>
    private const int BlockHeaderBytes = 36;
    /// <summary>
    /// Longer UTF-8 trade ids are cut to their first 64 bytes.
    /// </summary>
    private const int MaxTradeIdBytes = 64;

    private readonly FileStream stream;
    private readonly MarketDepthRecordingWriterOptions options;
    private readonly Func<DateTime> clock;
    private readonly long dayStartUnixMilliseconds;
    private readonly long dayEndUnixMilliseconds;
    private readonly int depthLevels;
    private readonly int priceScale;
    /// <summary>
    /// Payload of the open block, which is emptied after each commit and when a new block opens.
    /// </summary>
    private readonly ByteWriter blockPayload;
    /// <summary>
    /// Number of records in the open block; zero means no block is open.
    /// </summary>
    private int pendingRecords;
    /// <summary>
    /// Bit 1 marks a block that starts with a snapshot; bit 2 marks a block holding a clear whose
    /// reason is not None.
    /// </summary>
    private byte pendingFlags;
    private long blockFirstTimestamp;
    /// <summary>
    /// Base for the next record's timestamp delta, and the value stored as the block's last
    /// timestamp.
    /// </summary>
    private long previousRecordTimestamp;
    /// <summary>
    /// Wall-clock time of the block's first record, which Tick compares against FlushInterval.
    /// </summary>
    private DateTime blockOpenedObservedUtc;
    private DateTime lastDurableFlushObservedUtc;
    private bool bookKnown;
    private bool hasOrderCounts;
    private long sequence;
    /// <summary>
    /// Floor applied by NormalizeTimestamp, so recorded timestamps never go backwards.
    /// </summary>
    private long lastTimestamp;
    private bool disposed;
    private readonly string path;
    private readonly MarketDepthRecordingHeader header;
    private readonly bool createdNew;
    private readonly long truncatedBytes;
    /// <summary>
    /// bids and asks hold the last recorded book, keyed by scaled price with size as the value and
    /// order count (-1 when absent) as the id; the incoming lists are scratch space for the book
    /// being compared.
    /// </summary>
    private readonly SortedKeyList bids = new SortedKeyList(true);
    private readonly SortedKeyList asks = new SortedKeyList(false);
    private readonly SortedKeyList incomingBids = new SortedKeyList(true);
    private readonly SortedKeyList incomingAsks = new SortedKeyList(false);
    /// <summary>
    /// Pending level edits for one Changes record; a size of 0 with order count -1 marks a removed
    /// level.
    /// </summary>
    private readonly List<(MarketDepthSide Side, long Price, long Size, int OrderCount)> sparseUpdates = new(64);
    /// <summary>
    /// Reused frame buffer; CommitPendingBlock grows it when a block is larger.
    /// </summary>
    private byte[] blockBuffer = new byte[BlockHeaderBytes + 65536];
    /// <summary>
    /// Half of long.MinValue, so timestamp minus this value cannot overflow and the first interval
    /// check is always due.
    /// </summary>
    private long lastSnapshotTimestamp = long.MinValue / 2;

    private MarketDepthRecordingWriter(FileStream stream, string path, MarketDepthRecordingHeader header,
        MarketDepthRecordingWriterOptions options, Func<DateTime> clock, bool createdNew,
        long truncatedBytes, long lastTimestamp)
    {
        this.stream = stream;
        this.path = path;
        this.header = header;
        this.options = options;
        this.clock = clock;
        this.createdNew = createdNew;
        this.truncatedBytes = truncatedBytes;
        depthLevels = header.Levels;
        priceScale = header.PriceScale;
        dayStartUnixMilliseconds = MarketDepthRecordingFormat.DayStartUnixMilliseconds(header.Date);
        // Exclusive end of the day: start plus 86,400,000 ms.
        dayEndUnixMilliseconds = dayStartUnixMilliseconds + 24L * 60 * 60 * 1000;
        // A new file passes long.MinValue, so records are floored at the day start; a resumed file
        // continues from its last block timestamp.
        this.lastTimestamp = Math.Max(lastTimestamp, dayStartUnixMilliseconds);
        // Leaves room beyond MaxBlockBytes because a block is committed only after a record has
        // crossed the limit; for example, 65536 gives 66560.
        blockPayload = new ByteWriter(Math.Max(1024, options.MaxBlockBytes + 1024));
        // The durable-flush interval is measured from opening.
        lastDurableFlushObservedUtc = clock();
    }

    /// <summary>Path of the recording file.</summary>
    public string Path => path;

    /// <summary>Header of this file.</summary>
    public MarketDepthRecordingHeader Header => header;

    /// <summary>True when this handle created or empty-recovered the file; false means it resumed existing records.</summary>
    public bool CreatedNew => createdNew;

    /// <summary>Bytes removed when reopening an existing file for writing.</summary>
    public long TruncatedBytesOnOpen => truncatedBytes;

    /// <summary>Current file length.</summary>
    public long CommittedBytes => stream.Length;

    /// <summary>Records encoded by this handle.</summary>
    public long RecordsWritten { get; private set; }

    /// <summary>Completed block frames written by this handle.</summary>
    public long BlocksWritten { get; private set; }

    /// <summary>True once a snapshot has been recorded and no clear has made the book unknown again.</summary>
    public bool IsBookKnown => bookKnown;

    /// <summary>Largest UTC Unix timestamp accepted and either buffered or committed by this handle.</summary>
    public long LastTimestampUnixMilliseconds => lastTimestamp;

    public System.DateOnly Date => Header.Date;

    /// <summary>
    /// Opens or creates a recording. Existing data must use the same symbol, date, provider and size scale; a file
    /// without a readable header is recreated and a torn tail after the last valid block is truncated.
    /// </summary>
    public static MarketDepthRecordingWriter Open(string path, MarketDepthRecordingHeader header,
        MarketDepthRecordingWriterOptions? options = null, Func<DateTime>? clock = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        string? directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        MarketDepthRecordingFormat.ValidateHeader(header);
        options ??= new MarketDepthRecordingWriterOptions();
        clock ??= () => DateTime.UtcNow;

        // Other processes may read while this handle writes; a buffer size of 0 makes the
        // FileStream unbuffered, so each write goes straight to the file.
        var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 0);
        try
        {
            bool createdNew = false;
            long truncatedBytes = 0;
            // Stays long.MinValue when the file has no blocks; the constructor then raises it to
            // the day start.
            long resumedLastTimestamp = long.MinValue;
            MarketDepthRecordingHeader resumedHeader = header;
            if (stream.Length == 0)
            {
                createdNew = true;
                WriteHeader(stream, header);
            }
            else
            {
                // A null result means the header is unreadable, and the whole file is discarded
                // and counted as truncated.
                MarketDepthRecordingHeader existing = MarketDepthRecordingFormat.ReadHeader(stream, path,
                    out int headerLength);
                if (existing is null)
                {
                    truncatedBytes = stream.Length;
                    stream.SetLength(0);
                    createdNew = true;
                    WriteHeader(stream, header);
                }
                else
                {
                    // Price scale and depth levels are not compared; the existing header is kept
                    // below, so its values govern encoding. Symbol and provider are compared
                    // case-insensitively.
                    if (!string.Equals(existing.Symbol, header.Symbol, StringComparison.OrdinalIgnoreCase) ||
                        existing.Date != header.Date ||
                        !string.Equals(existing.Provider, header.Provider, StringComparison.OrdinalIgnoreCase) ||
                        existing.SizeScale != header.SizeScale)
                    {
                        throw new InvalidDataException(
                            $"{path}: track dimensions/source do not match requested symbol='{header.Symbol}' " +
                            $"date={header.Date} provider='{header.Provider}' " +
                            $"(existing symbol='{existing.Symbol}' date={existing.Date} provider='{existing.Provider}').");
                    }

                    resumedHeader = existing;
                    MarketDepthSnapshot scan = MarketDepthRecordingReader.ScanBlocks(stream, path, headerLength,
                        stream.Length, true);
                    // Bytes past the last valid block are treated as a torn tail only if no later
                    // block magic follows; otherwise the damage is mid-file and the open fails.
                    if (scan.ValidLength < stream.Length)
                    {
                        if (MarketDepthRecordingReader.SeekBlockMagic(stream, scan.ValidLength, stream.Length))
                            throw new InvalidDataException(
                                $"{path}: invalid data after offset {scan.ValidLength} is followed by further blocks; " +
                                "refusing to truncate.");

                        truncatedBytes = stream.Length - scan.ValidLength;
                        stream.SetLength(scan.ValidLength);
                        // Makes the truncation durable before new blocks are appended after it.
                        stream.Flush(true);
                    }

                    // Resuming from the last block's timestamp keeps new records from being
                    // stamped earlier than the existing ones.
                    if (scan.Blocks.Count > 0)
                        resumedLastTimestamp = scan.Blocks[scan.Blocks.Count - 1].LastTimestampUnixMilliseconds;

                    stream.Position = stream.Length;
                }
            }

            return new MarketDepthRecordingWriter(stream, path, resumedHeader, options, clock,
                createdNew, truncatedBytes, resumedLastTimestamp);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private static void WriteHeader(FileStream stream, MarketDepthRecordingHeader source)
    {
        // A zero creation time is replaced with the current UTC time; any other value is kept.
        byte[] header = MarketDepthRecordingFormat.EncodeHeader(source with
        {
            CreatedUnixMilliseconds = source.CreatedUnixMilliseconds != 0
                ? source.CreatedUnixMilliseconds
                : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
        // Writes at offset 0 and flushes durably, leaving the position just past the header, where
        // blocks are appended.
        stream.Position = 0;
        stream.Write(header);
        stream.Flush(true);
    }

    /// <summary>
    /// Records a depth book. The first book while the book is unknown, and any book once SnapshotIntervalMilliseconds
    /// has passed since the last snapshot, is written as a full snapshot; otherwise only changed levels are written.
    /// An empty book clears a known non-empty book.
    /// </summary>
    public void WriteBook(WELVORO.Core.MarketData.DepthSnapshot book)
    {
        ArgumentNullException.ThrowIfNull(book);
        // The size scale is checked before disposal, so a mismatch throws even on a disposed
        // writer.
        EnsureSizeScale(book.SizeScale);
        ThrowIfDisposed();

        long timestamp = NormalizeTimestamp(book.TimestampUnixMilliseconds);
        LoadIncoming(book);

        // LoadSide drops levels with non-positive size, so a book whose levels all have zero size
        // counts as empty here.
        if (incomingBids.Count == 0 && incomingAsks.Count == 0)
        {
            // With an unknown book, or a known book that is already empty, there is nothing to
            // clear and no record is written.
            if (!bookKnown) return;
            if (bids.Count == 0 && asks.Count == 0) return;

            // A None clear keeps the book known and empty, so the next non-empty book is written
            // as Changes that add every level.
            sequence = book.Sequence;
            hasOrderCounts = false;
            WriteClearRecord(timestamp, MarketDepthBookClearReason.None);
            bids.Clear();
            asks.Clear();
            return;
        }

        // The first book after opening or after a non-None clear becomes a Resync snapshot,
        // because readers need a full book to decode the changes that follow.
        if (!bookKnown)
        {
            CommitIncoming(book);
            WriteSnapshotRecord(timestamp, MarketDepthSnapshotKind.Resync);
            return;
        }

        // The interval is measured against the book's own normalized timestamp; Tick applies the
        // same rule using the wall clock.
        if (timestamp - lastSnapshotTimestamp >= options.SnapshotIntervalMilliseconds)
        {
            CommitIncoming(book);
            WriteSnapshotRecord(timestamp, MarketDepthSnapshotKind.Periodic);
            return;
        }

        sparseUpdates.Clear();
        AppendLevelChanges(bids, incomingBids, MarketDepthSide.Bid);
        AppendLevelChanges(asks, incomingAsks, MarketDepthSide.Ask);
        bool orderCountAvailabilityChanged = hasOrderCounts != book.HasOrderCounts;
        // Nothing is written when no level changed and order-count availability is the same, so
        // sequence also keeps its earlier value.
        if (sparseUpdates.Count == 0 && !orderCountAvailabilityChanged) return;

        bids.CopyFrom(incomingBids);
        asks.CopyFrom(incomingAsks);
        hasOrderCounts = book.HasOrderCounts;
        sequence = book.Sequence;
        BeginRecord(MarketDepthRecordKind.Changes, timestamp);
        // Negative sequences are stored as 0.
        blockPayload.WriteVarUInt((ulong)Math.Max(0L, sequence));
        blockPayload.WriteByte(hasOrderCounts ? (byte)1 : (byte)0);
        blockPayload.WriteVarUInt((ulong)sparseUpdates.Count);

        // Prices are delta-coded across bids and then asks in one run, so the delta can turn
        // negative at the side switch; bid 1000 then ask 1002 gives deltas 1000 and 2.
        long previousPrice = 0;
        foreach (var update in sparseUpdates)
        {
            blockPayload.WriteByte((byte)update.Side);
            blockPayload.WriteVarInt(update.Price - previousPrice);
            previousPrice = update.Price;
            blockPayload.WriteVarUInt((ulong)update.Size);
            // Adding 1 lets an absent or removed order count (-1) be stored as 0.
            blockPayload.WriteVarUInt((ulong)(update.OrderCount + 1));
        }

        EndRecord();
    }

    /// <summary>Records a trade print with an optional trade id and session volume.</summary>
    public void WriteTrade(WELVORO.Core.MarketData.TradePrint trade)
    {
        ArgumentNullException.ThrowIfNull(trade);
        EnsureSizeScale(trade.SizeScale);
        ThrowIfDisposed();

        if (trade.Size < 0)
            throw new ArgumentOutOfRangeException(nameof(trade), trade.Size,
                "Trade size must be non-negative at scale 1000.");

        byte[]? id = null;
        if (!string.IsNullOrEmpty(trade.TradeId))
        {
            // The id is written only when it is non-empty.
            id = System.Text.Encoding.UTF8.GetBytes(trade.TradeId);
            if (id.Length > MaxTradeIdBytes)
                id = id.AsSpan(0, MaxTradeIdBytes).ToArray();
        }

        // The price is written as an absolute scaled value, not as a delta against earlier
        // records.
        long price = MarketDepthRecordingFormat.ScalePrice(trade.Price, priceScale);
        long timestamp = NormalizeTimestamp(trade.TimestampUnixMilliseconds);
        BeginRecord(MarketDepthRecordKind.Trade, timestamp);
        blockPayload.WriteVarInt(price);
        blockPayload.WriteVarUInt((ulong)trade.Size);
        blockPayload.WriteByte((byte)trade.Aggressor);
        // Bit 1 means an id follows; bit 2 means a session volume follows, clamped at 0.
        byte flags = (byte)((id is null ? 0 : 1) |
                            (trade.SessionVolume.HasValue ? 2 : 0));
        blockPayload.WriteByte(flags);
        if (id is not null)
        {
            blockPayload.WriteVarUInt((ulong)id.Length);
            blockPayload.WriteBytes(id);
        }
        if (trade.SessionVolume.HasValue)
            blockPayload.WriteVarUInt((ulong)Math.Max(0L, trade.SessionVolume.GetValueOrDefault()));
        EndRecord();
    }

    /// <summary>
    /// Records a full-clear marker for a known book. Any reason other than None also makes the book unknown until the
    /// next snapshot and commits the current block.
    /// </summary>
    public void WriteBookClear(long timestampUnixMilliseconds, MarketDepthBookClearReason reason)
    {
        ThrowIfDisposed();
        // Clears are ignored while the book is unknown.
        if (!bookKnown) return;

        long timestamp = NormalizeTimestamp(timestampUnixMilliseconds);
        WriteClearRecord(timestamp, reason);
        bids.Clear();
        asks.Clear();
        // A None clear leaves the book known and empty; any other reason sets flag bit 2 in
        // WriteClearRecord, makes the next WriteBook a Resync snapshot, and commits the block at
        // once.
        if (reason == MarketDepthBookClearReason.None) return;

        bookKnown = false;
        CommitPendingBlock();
    }

    /// <summary>
    /// Writes the carried-over book as a rollover snapshot stamped at the start of the file's UTC day. Ignored once
    /// records have been written or the file has moved past the day start.
    /// </summary>
    public void WriteRolloverSnapshot(WELVORO.Core.MarketData.DepthSnapshot book)
    {
        ArgumentNullException.ThrowIfNull(book);
        EnsureSizeScale(book.SizeScale);
        ThrowIfDisposed();
        // Applies only as this handle's first record and only while nothing is stamped after the
        // day start, so the snapshot is stamped exactly at the day start.
        if (RecordsWritten > 0) return;
        if (lastTimestamp > dayStartUnixMilliseconds) return;

        LoadIncoming(book);
        CommitIncoming(book);
        WriteSnapshotRecord(dayStartUnixMilliseconds, MarketDepthSnapshotKind.Rollover);
    }

    /// <summary>Copy of the current book, or null while the book is unknown.</summary>
    public WELVORO.Core.MarketData.DepthSnapshot? GetBook()
    {
        if (!bookKnown) return null;
        // The timestamp is that of the last record of any kind, trades included; each side is
        // capped at the header's depth levels.
        return new WELVORO.Core.MarketData.DepthSnapshot
        {
            SizeScale = Header.SizeScale,
            SymbolId = 0,
            TimestampUnixMilliseconds = lastTimestamp,
            Sequence = sequence,
            HasOrderCounts = hasOrderCounts,
            Bids = BuildLevels(bids, priceScale, depthLevels),
            Asks = BuildLevels(asks, priceScale, depthLevels)
        };
    }

    private void EnsureSizeScale(long sizeScale)
    {
        if (sizeScale != Header.SizeScale)
            throw new InvalidDataException($"{path}: snapshot sizeScale {sizeScale} does not match header " +
                                           $"{Header.SizeScale}.");
    }

    /// <summary>
    /// Writes a periodic snapshot when one is due, commits the open block once FlushInterval has passed since it was
    /// opened, and makes a durable flush every DurableFlushInterval.
    /// </summary>
    public void Tick()
    {
        ThrowIfDisposed();

        DateTime observedUtc = clock();
        long observedTimestamp = MarketDepthRecordingFormat.ToUnixMilliseconds(observedUtc);
        // A due snapshot is skipped once the clock has passed the day end, because
        // NormalizeTimestamp would throw for that timestamp.
        if (bookKnown && observedTimestamp < dayEndUnixMilliseconds &&
            observedTimestamp - lastSnapshotTimestamp >= options.SnapshotIntervalMilliseconds)
        {
            // If the wall clock is behind the last record, the snapshot takes the last record's
            // timestamp.
            WriteSnapshotRecord(NormalizeTimestamp(observedTimestamp), MarketDepthSnapshotKind.Periodic);
        }

        // The open block is committed once FlushInterval has passed on the wall clock since its
        // first record.
        if (pendingRecords > 0 && observedUtc - blockOpenedObservedUtc >= options.FlushInterval)
            CommitPendingBlock();

        if (observedUtc - lastDurableFlushObservedUtc >= options.DurableFlushInterval)
        {
            stream.Flush(true);
            lastDurableFlushObservedUtc = observedUtc;
        }
    }

    /// <summary>Commits buffered records, optionally forcing a durable file flush.</summary>
    public void Flush(bool durable = false)
    {
        ThrowIfDisposed();
        CommitPendingBlock();
        if (!durable) return;

        stream.Flush(true);
        // A durable flush restarts the interval that Tick uses.
        lastDurableFlushObservedUtc = clock();
    }

    /// <summary>Commits the open block, flushes durably and releases the file.</summary>
    public void Dispose()
    {
        if (disposed) return;

        try
        {
            // If committing or flushing throws, the writer is still marked disposed and the stream
            // released, and later calls to Dispose do nothing.
            CommitPendingBlock();
            stream.Flush(true);
        }
        finally
        {
            disposed = true;
            stream.Dispose();
        }
    }

    internal static IReadOnlyList<WELVORO.Core.MarketData.DepthLevel> BuildLevels(SortedKeyList levels, int priceScale,
        int depthLevels)
    {
        // Stored levels above the header's depth are not reported; for example, 12 levels with a
        // depth of 10 returns 10.
        int reportedLevels = Math.Min(levels.Count, depthLevels);
        if (reportedLevels == 0) return Array.Empty<WELVORO.Core.MarketData.DepthLevel>();

        var built = new WELVORO.Core.MarketData.DepthLevel[reportedLevels];
        for (int i = 0; i < reportedLevels; i++)
        {
            // An id of -1 means the order count is unknown and becomes null.
            int orderCount = levels.IdAt(i);
            built[i] = new WELVORO.Core.MarketData.DepthLevel(
                MarketDepthRecordingFormat.UnscalePrice(levels.KeyAt(i), priceScale),
                levels.ValueAt(i),
                orderCount < 0 ? null : orderCount);
        }

        return built;
    }

    private void LoadIncoming(WELVORO.Core.MarketData.DepthSnapshot book)
    {
        incomingBids.Clear();
        incomingAsks.Clear();
        LoadSide(book.Bids, incomingBids);
        LoadSide(book.Asks, incomingAsks);
    }

    private void LoadSide(IReadOnlyList<WELVORO.Core.MarketData.DepthLevel> levels, SortedKeyList target)
    {
        if (levels is null) return;

        foreach (WELVORO.Core.MarketData.DepthLevel level in levels)
        {
            // Null levels and levels with zero or negative size are dropped.
            if (level is null || level.Size <= 0) continue;

            long price = MarketDepthRecordingFormat.ScalePrice(level.Price, priceScale);
            // A missing or negative order count is stored as -1.
            int orderCount = level.OrderCount.HasValue && level.OrderCount.GetValueOrDefault() >= 0
                ? level.OrderCount.GetValueOrDefault()
                : -1;
            target.TryInsert(price, level.Size, orderCount);
        }

        // Keeps only the first depthLevels entries in the list's order, so both books are compared
        // at the same depth.
        target.Truncate(depthLevels);
    }

    private void CommitIncoming(WELVORO.Core.MarketData.DepthSnapshot book)
    {
        bids.CopyFrom(incomingBids);
        asks.CopyFrom(incomingAsks);
        hasOrderCounts = book.HasOrderCounts;
        sequence = book.Sequence;
        bookKnown = true;
    }

    /// <summary>
    /// Walks both sorted lists together in a single pass, adding removals for prices only in
    /// current, additions for prices only in incoming, and updates where size or order count
    /// differ.
    /// </summary>
    private void AppendLevelChanges(SortedKeyList current, SortedKeyList incoming, MarketDepthSide side)
    {
        int i = 0;
        int j = 0;
        while (i < current.Count || j < incoming.Count)
        {
            if (j >= incoming.Count)
            {
                sparseUpdates.Add((side, current.KeyAt(i), 0L, -1));
                i++;
                continue;
            }

            if (i >= current.Count)
            {
                sparseUpdates.Add((side, incoming.KeyAt(j), incoming.ValueAt(j), incoming.IdAt(j)));
                j++;
                continue;
            }

            long currentPrice = current.KeyAt(i);
            long incomingPrice = incoming.KeyAt(j);
            if (currentPrice == incomingPrice)
            {
                if (current.ValueAt(i) != incoming.ValueAt(j) || current.IdAt(i) != incoming.IdAt(j))
                    sparseUpdates.Add((side, incomingPrice, incoming.ValueAt(j), incoming.IdAt(j)));
                i++;
                j++;
            }
            else if (current.Descending ? currentPrice > incomingPrice : currentPrice < incomingPrice)
            {
                sparseUpdates.Add((side, currentPrice, 0L, -1));
                i++;
            }
            else
            {
                sparseUpdates.Add((side, incomingPrice, incoming.ValueAt(j), incoming.IdAt(j)));
                j++;
            }
        }
    }

    private void WriteSnapshotRecord(long timestamp, MarketDepthSnapshotKind kind)
    {
        // BeginRecord commits any open block first, so this record opens a new block.
        BeginRecord(MarketDepthRecordKind.Snapshot, timestamp);
        blockPayload.WriteByte((byte)kind);
        blockPayload.WriteByte(hasOrderCounts ? (byte)1 : (byte)0);
        blockPayload.WriteVarUInt((ulong)Math.Max(0L, sequence));
        blockPayload.WriteVarUInt((ulong)bids.Count);
        blockPayload.WriteVarUInt((ulong)asks.Count);
        WriteLevels(bids);
        WriteLevels(asks);
        // Set before EndRecord, because EndRecord may commit the block.
        lastSnapshotTimestamp = timestamp;
        EndRecord();
    }

    private void WriteLevels(SortedKeyList levels)
    {
        // Unlike Changes records, the price delta restarts at 0 for each side.
        long previousPrice = 0L;
        for (int i = 0; i < levels.Count; i++)
        {
            long price = levels.KeyAt(i);
            blockPayload.WriteVarInt(price - previousPrice);
            previousPrice = price;
            blockPayload.WriteVarUInt((ulong)levels.ValueAt(i));
            blockPayload.WriteVarUInt((ulong)(levels.IdAt(i) + 1));
        }
    }

    private void WriteClearRecord(long timestamp, MarketDepthBookClearReason reason)
    {
        BeginRecord(MarketDepthRecordKind.BookClear, timestamp);
        blockPayload.WriteByte((byte)reason);
        blockPayload.WriteVarUInt((ulong)Math.Max(0L, sequence));
        // Set after BeginRecord because opening a new block resets pendingFlags.
        if (reason != MarketDepthBookClearReason.None)
            pendingFlags |= 2;
        EndRecord();
    }

    private void BeginRecord(MarketDepthRecordKind kind, long timestamp)
    {
        // A snapshot always opens a fresh block so that readers can start decoding there.
        if (kind == MarketDepthRecordKind.Snapshot && pendingRecords > 0)
            CommitPendingBlock();

        if (pendingRecords == 0)
        {
            blockPayload.Reset();
            blockFirstTimestamp = timestamp;
            // Because snapshots always open a new block, every block that starts with a snapshot
            // gets flag bit 1.
            pendingFlags = (byte)(kind == MarketDepthRecordKind.Snapshot ? 1 : 0);
            blockOpenedObservedUtc = clock();
            // The first record in a block has a delta of 0; the block header carries its absolute
            // timestamp.
            previousRecordTimestamp = timestamp;
        }

        blockPayload.WriteByte((byte)kind);
        blockPayload.WriteVarInt(timestamp - previousRecordTimestamp);
        previousRecordTimestamp = timestamp;
        lastTimestamp = timestamp;
    }

    private void EndRecord()
    {
        pendingRecords++;
        RecordsWritten++;
        // Records are never split across blocks, so a block can overshoot MaxBlockBytes by one
        // record.
        if (blockPayload.Length >= options.MaxBlockBytes)
            CommitPendingBlock();
    }

    private void CommitPendingBlock()
    {
        if (pendingRecords == 0) return;

        ReadOnlySpan<byte> payload = blockPayload.Span;
        int total = BlockHeaderBytes + payload.Length;
        if (blockBuffer.Length < total)
            blockBuffer = new byte[Math.Max(total, blockBuffer.Length * 2)];
        Span<byte> span = blockBuffer.AsSpan(0, total);

        MarketDepthRecordingFormat.BlockMagic.CopyTo(span);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(4), (uint)payload.Length);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(8), (uint)pendingRecords);
        span[12] = pendingFlags;
        span[13] = 0;
        span[14] = 0;
        span[15] = 0;
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(span.Slice(16), blockFirstTimestamp);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(span.Slice(24), previousRecordTimestamp);
        // The CRC covers the first 32 header bytes and then the payload, chained into one checksum
        // stored at offset 32.
        uint checksum = MarketDepthRecordingFormat.ComputeCrc32C(span.Slice(0, 32), 0u);
        payload.CopyTo(span.Slice(BlockHeaderBytes));
        checksum = MarketDepthRecordingFormat.ComputeCrc32C(payload, checksum);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(32), checksum);

        stream.Write(span);
        // Durable flushes are left to Tick, Flush(true) and Dispose.
        stream.Flush(false);
        BlocksWritten++;
        pendingRecords = 0;
        pendingFlags = 0;
        blockPayload.Reset();
    }

    private long NormalizeTimestamp(long timestamp)
    {
        // Earlier timestamps are raised to the last accepted one; for example, 500 ms after the
        // day start following a record at 1000 ms is stored as 1000 ms.
        if (timestamp < lastTimestamp)
            timestamp = lastTimestamp;
        else if (timestamp < dayStartUnixMilliseconds)
            timestamp = dayStartUnixMilliseconds;

        // Timestamps at or after the day end are rejected, not clamped.
        if (timestamp >= dayEndUnixMilliseconds)
            throw new ArgumentOutOfRangeException(nameof(timestamp),
                MarketDepthRecordingFormat.FromUnixMilliseconds(timestamp),
                $"Timestamp is outside the requested UTC day {Header.Date}; open a new segment for rollover.");

        return timestamp;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
    }
}
