/*
 * Imports one part of an export by merging an L1 events CSV with an optional L2 tick CSV in order
 * of their first-column sequence numbers. Each row is routed through SelectContract to a
 * per-contract state, then AdvanceTo moves that contract's clock before ApplyL1 records trades or
 * ApplyL2 edits the depth book. Trades go to a tick staging file, and books and trades go to one
 * depth recording per event day. Running totals and byte progress are shared across parts through
 * the ImportContext. Call ImportEvents first, then CloseContracts to flush and close writers.
 * Dispose only releases any streams still open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using WELVORO.Core.Futures;
using WELVORO.Core.MarketData;
using WELVORO.Data.Loading;
using WELVORO.Data.MarketDepth;
using WELVORO.Data.OrderFlow;
using WELVORO.Data.OrderFlow.Import;
using App.Text;
using ImportContext = WELVORO.Data.OrderFlow.Import.NinjaTraderExportImporter.ImportContext;
using ContractImportState = WELVORO.Data.OrderFlow.Import.NinjaTraderExportImporter.ContractImportState;

namespace App.Collections;

internal sealed class PartImportSession : IDisposable
{
    /// <summary>
    /// A flushed book stays valid for 60,000 ms after its last L2 change; an event later than that
    /// makes ExpireBook write a feed-fault clear.
    /// </summary>
    internal const long BookLifetimeMs = 60_000;
    /// <summary>
    /// Negative size marks a padding level: it fills gaps when a position lies past the list end,
    /// is trimmed from the tail and is filtered out of snapshots.
    /// </summary>
    private static readonly (decimal Price, long Size) EmptyBookLevel = (0m, -1L);

    private readonly ImportContext context;
    private readonly NinjaTraderExportPart part;
    private readonly int partIndex;
    private readonly NinjaTraderExportManifest manifest;
    private readonly int levels;
    private readonly string stagingRoot;
    /// <summary>
    /// Maps raw instrument text to state, caching null for names that fail to map so the mapping is
    /// not retried; contracts is keyed by mapped contract, so two names mapping to one contract
    /// share one state.
    /// </summary>
    private readonly Dictionary<string, ContractImportState?> byName = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ContractImportState> contracts = new(StringComparer.Ordinal);

    /// <summary>
    /// Last instrument text and its state, so runs of rows for the same instrument skip the
    /// dictionary lookup and string allocation.
    /// </summary>
    private string? previousContract;
    private ContractImportState? previous;
    private long l1Rows;
    private long l2Rows;
    private long backwardSequences;
    private long skippedRows;
    /// <summary>
    /// Reused for every encoded trade tick, and all 112 bytes are written per trade.
    /// </summary>
    private readonly byte[] buffer = new byte[112];

    public PartImportSession(
        ImportContext context,
        NinjaTraderExportPart part,
        int index,
        NinjaTraderExportManifest manifest,
        int levels,
        string stagingRoot)
    {
        this.context = context;
        this.part = part;
        partIndex = index;
        this.manifest = manifest;
        this.levels = levels;
        this.stagingRoot = stagingRoot;
    }

    public Dictionary<string, ContractImportState> Contracts => contracts;
    private bool DryRun => context.Options.DryRun;

    public void ImportEvents(CancellationToken cancellationToken)
    {
        // Part numbers in the context and in warnings are 1-based.
        context.Part = partIndex + 1;
        // Column 0 is read as the sequence, 1 as the timestamp and 2 as the instrument by the code
        // below.
        using var l1 = new CsvRecordReader(part.L1EventsPath, new[]
        {
            StringTable.Literal194(), StringTable.Literal172(), StringTable.Literal195(), StringTable.Literal196(),
            StringTable.Literal197(), StringTable.Literal198(), StringTable.Literal199(), StringTable.Literal200()
        });
        using var l2 = part.L2TickPath is null ? null : new CsvRecordReader(part.L2TickPath, new[]
        {
            StringTable.Literal194(), StringTable.Literal172(), StringTable.Literal195(), StringTable.Literal201(),
            StringTable.Literal202(), StringTable.Literal203(), StringTable.Literal204(), StringTable.Literal197(),
            StringTable.Literal205()
        });

        // Each reader is primed with its first row; the loop then always consumes whichever
        // current row has the lower sequence.
        bool leftExists = l1.ReadRow();
        bool rightExists = l2 is not null && l2.ReadRow();
        long previousL1Sequence = long.MinValue;
        long previousL2Sequence = long.MinValue;
        long processed = 0;
        while (leftExists | rightExists)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // L2 is taken only on a strictly lower sequence, so ties go to L1 first: L1 sequence
            // 10 and L2 sequence 10 apply L1, then L2.
            if (rightExists && (!leftExists || l2!.GetLong(0) < l1.GetLong(0)))
            {
                long sequence = l2!.GetLong(0);
                // Out-of-order sequences are counted per stream and reported as a warning instead
                // of stopping; starting at long.MinValue means the first row never counts.
                if (sequence < previousL2Sequence) backwardSequences++;
                previousL2Sequence = sequence;
                ApplyL2(l2, sequence);
                l2Rows++;
                rightExists = l2.ReadRow();
            }
            else
            {
                long sequence = l1.GetLong(0);
                if (sequence < previousL1Sequence) backwardSequences++;
                previousL1Sequence = sequence;
                ApplyL1(l1);
                l1Rows++;
                leftExists = l1.ReadRow();
            }

            // Progress is reported every 65,536 rows (low 16 bits zero), with bytes read as
            // earlier parts plus both readers' positions.
            if ((++processed & 0xFFFF) == 0)
            {
                context.BytesRead = context.BytesBefore + l1.Position + (l2?.Position ?? 0L);
                NinjaTraderExportImporter.ReportProgress(context.Options, StringTable.Literal206(), context.BytesRead, context.TotalBytes, context.Result.Rows + l1Rows + l2Rows, context.Part, context.Parts, previous?.Contract);
            }
        }

        // Counts join the shared result only after the loop, so a cancelled part adds no rows.
        context.Result.L1Rows += l1Rows;
        context.Result.L2Rows += l2Rows;
        // The next part's progress starts from this part's declared size, not from the reader
        // positions.
        context.BytesBefore += part.Bytes;
        context.BytesRead = context.BytesBefore;
        if (backwardSequences > 0)
            context.Result.Warnings.Add($"{StringTable.Literal207()}{partIndex + 1}{StringTable.Literal208()}{backwardSequences.ToString(StringTable.Literal38())}{StringTable.Literal209()}");
        if (skippedRows > 0)
            context.Result.Warnings.Add($"{StringTable.Literal207()}{partIndex + 1}{StringTable.Literal208()}{skippedRows.ToString(StringTable.Literal38())}{StringTable.Literal210()}");
    }

    /// <summary>
    /// For each contract, a pending book is flushed, an overdue book is expired at the window's
    /// last millisecond, and the depth writer gets a stop clear before closing. The stop time is
    /// the smaller of WindowToMs - 1 and the last millisecond of the current depth day (day start +
    /// 86,399,999). Outside a dry run, a contract without a staging file gets an empty one.
    /// </summary>
    public void CloseContracts()
    {
        foreach (var state in Contracts.Values)
        {
            if (state.BookDirty) FlushBook(state);
            ExpireBook(state, state.WindowToMs - 1);
            var writer = state.Depth;
            if (writer is not null)
            {
                long stop = Math.Min(state.WindowToMs - 1,
                    MarketDepthRecordingFormat.DayStartUnixMilliseconds(state.DepthDay!.Value) + 86_399_999L);
                writer.WriteBookClear(stop, MarketDepthBookClearReason.RecordingStopped);
                writer.Dispose();
                state.Depth = null;
            }
            state.TickStaging?.Dispose();
            state.TickStaging = null;
            if (!DryRun && !File.Exists(state.TickStagingPath))
                File.WriteAllBytes(state.TickStagingPath, ReadOnlySpan<byte>.Empty);
        }
    }

    /// <summary>
    /// Writes no clear records; after CloseContracts the stream fields are null, so nothing is
    /// disposed twice.
    /// </summary>
    public void Dispose()
    {
        foreach (var state in Contracts.Values)
        {
            state.TickStaging?.Dispose();
            state.Depth?.Dispose();
        }
    }

    /// <summary>
    /// The instrument field is compared as a span against the cached name, and a string is built
    /// only when it changes; a null return means the instrument did not map, and the caller counts
    /// the row as skipped.
    /// </summary>
    private ContractImportState? SelectContract(CsvRecordReader reader)
    {
        var span = reader.GetField(2);
        if (previousContract is null || !span.SequenceEqual(previousContract.AsSpan()))
        {
            var key = span.ToString();
            if (!byName.TryGetValue(key, out ContractImportState? state))
            {
                state = NinjaTraderInstrumentNames.TryMapContract(key, out string? contract) ? Create(contract!, key) : null;
                byName[key] = state;
            }
            previousContract = key;
            previous = state;
        }
        return previous;
    }

    /// <summary>
    /// The tick size comes from the manifest when positive, otherwise from the catalog for the
    /// current UTC date; neither yields an InvalidDataException. Digits are at least 1 and at most
    /// 9, because TickDivisor is a uint power of ten and 10^9 fits in a uint while 10^10 does not;
    /// if DigitsForTick gives 2, the divisor is 100.
    /// </summary>
    private ContractImportState Create(string contract, string instrument)
    {
        if (Contracts.TryGetValue(contract, out ContractImportState? existing)) return existing;
        decimal? tick = manifest.TickSize > 0m ? manifest.TickSize : null;
        if (tick is null && FuturesProductCatalog.TryResolveSymbol(
            contract, DateOnly.FromDateTime(DateTime.UtcNow), out var product, out _))
            tick = product.TickSize;
        if (tick is null)
            throw new InvalidDataException(StringTable.Literal211() + contract + StringTable.Literal212());
        int digits = Math.Max(1, FuturesSymbology.DigitsForTick(tick.Value));
        if (digits > 9) throw new InvalidDataException($"{StringTable.Literal49()}{contract}{StringTable.Literal213()}{tick}{StringTable.Literal214()}");
        string staging = Path.Combine(stagingRoot, contract.ToLowerInvariant());
        if (!DryRun) Directory.CreateDirectory(staging);
        var state = new ContractImportState
        {
            Contract = contract,
            StagingDirectory = staging,
            TickSize = tick,
            TickDivisor = (uint)MarketDepthRecordingFormat.PowerOfTen(digits),
            Result = new NinjaTraderImportContractResult { Contract = contract, Instrument = instrument }
        };
        // FileMode.CreateNew throws if the staging file already exists instead of appending to it.
        if (!DryRun) state.TickStaging = new FileStream(state.TickStagingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1_048_576);
        Contracts[contract] = state;
        return state;
    }

    private void ApplyL1(CsvRecordReader reader)
    {
        var state = SelectContract(reader);
        if (state is null)
        {
            skippedRows++;
            return;
        }
        // The contract clock advances before the kind is checked, so quote rows can also flush or
        // expire the book.
        long ms = reader.GetUnixMilliseconds(1);
        AdvanceTo(state, ms);
        var kind = reader.GetField(3);
        decimal price = reader.GetDecimal(4);

        // Rows of this kind set L1Bid, the next kind sets L1Ask, and only the third kind goes on
        // as a trade; any other kind is ignored without counting.
        if (kind.SequenceEqual(StringTable.Literal215().AsSpan()))
        {
            state.L1Bid = price;
            return;
        }
        if (kind.SequenceEqual(StringTable.Literal216().AsSpan()))
        {
            state.L1Ask = price;
            return;
        }
        if (!kind.SequenceEqual(StringTable.Literal217().AsSpan())) return;

        long size = reader.GetLong(5);
        // Trades with a non-positive size or price are dropped without being counted.
        if (size <= 0 || price <= 0m) return;

        // Quote fallback order is the row's own column, then the last L1 quote, then the top depth
        // level unless it is padding.
        decimal? bid = reader.GetNullableDecimal(6) ?? state.L1Bid
            ?? (state.Bids.Count > 0 && state.Bids[0].Size >= 0 ? (decimal?)state.Bids[0].Price : null);
        decimal? ask = reader.GetNullableDecimal(7) ?? state.L1Ask
            ?? (state.Asks.Count > 0 && state.Asks[0].Size >= 0 ? (decimal?)state.Asks[0].Price : null);
        // At or above the ask is a buy, at or below the bid is a sell, and both or neither is
        // unknown. With bid 100 and ask 100.25, 100.25 buys and 100.10 is unknown; with both at
        // 100.25, 100.25 is unknown.
        bool atAsk = ask.HasValue && price >= ask.Value;
        bool atBid = bid.HasValue && price <= bid.Value;
        TradeAggressor aggressor = atAsk == atBid
            ? TradeAggressor.Unknown
            : atAsk ? TradeAggressor.Buy : TradeAggressor.Sell;

        // Tick rule: the side changes only on an up or down move, so an unchanged price keeps the
        // previous side; it updates on every trade, whatever the quote result.
        if (state.LastTradePrice is decimal lastPrice)
        {
            if (price > lastPrice) state.LastTickSide = TradeAggressor.Buy;
            else if (price < lastPrice) state.LastTickSide = TradeAggressor.Sell;
        }
        state.LastTradePrice = price;
        // The tick-rule side replaces Unknown only when the option is on and a side exists, and
        // each such replacement is counted.
        if (aggressor == TradeAggressor.Unknown && context.Options.TickRuleFallback && state.LastTickSide != TradeAggressor.Unknown)
        {
            aggressor = state.LastTickSide;
            state.Result.TickRuleTrades++;
        }

        var result = state.Result;
        result.Trades++;
        result.Volume += size;
        if (aggressor == TradeAggressor.Buy)
        {
            result.BuyTrades++;
            result.BuyVolume += size;
        }
        else if (aggressor == TradeAggressor.Sell)
        {
            result.SellTrades++;
            result.SellVolume += size;
        }
        else
        {
            result.UnknownTrades++;
            result.UnknownVolume += size;
        }

        // Trade timestamps never go backwards within a contract, even when row times do.
        long timestamp = Math.Max(ms, state.LastTradeMs);
        state.LastTradeMs = timestamp;
        // The price is encoded as an integer at TickDivisor's scale, and the encoder requires that
        // divisor to be a power of ten.
        int priceTicks = AmmbPriceEncoding.EncodeExactInt32(price,
            AmmbPriceEncoding.RequirePowerOfTenDigits(state.TickDivisor, StringTable.Literal218()), StringTable.Literal218());
        if (!DryRun)
        {
            // Staging writes happen only outside a dry run; in a dry run Depth is never opened, so
            // no trade reaches a recording.
            RichTradeTickFile.Encode(buffer, timestamp, priceTicks, size, aggressor, null);
            state.TickStaging!.Write(buffer);
        }
        state.Depth?.WriteTrade(new TradePrint
        {
            SymbolId = 0,
            TimestampUnixMilliseconds = timestamp,
            Price = price,
            Size = size,
            Aggressor = aggressor
        });
    }

    private void ApplyL2(CsvRecordReader reader, long sequence)
    {
        var state = SelectContract(reader);
        if (state is null)
        {
            skippedRows++;
            return;
        }
        long ms = reader.GetUnixMilliseconds(1);
        AdvanceTo(state, ms);
        // Counted for every routed L2 row, including kinds ignored below.
        state.Result.DepthEvents++;

        var kind = reader.GetField(3);
        // This kind empties both sides and marks the book dirty, so the next flush writes an empty
        // snapshot.
        if (kind.SequenceEqual(StringTable.Literal219().AsSpan()))
        {
            state.Bids.Clear();
            state.Asks.Clear();
            state.Result.BookResets++;
            AccumulateL2(state, ms, sequence);
            return;
        }
        if (!kind.SequenceEqual(StringTable.Literal220().AsSpan())) return;

        var side = reader.GetField(4);
        // The side field is matched against the same literals that select L1Bid and L1Ask; any
        // other side is counted as an inconsistency.
        List<(decimal Price, long Size)>? book = side.SequenceEqual(StringTable.Literal215().AsSpan())
            ? state.Bids
            : side.SequenceEqual(StringTable.Literal216().AsSpan()) ? state.Asks : null;
        if (book is null)
        {
            state.Result.BookInconsistencies++;
            return;
        }

        var operation = reader.GetField(5);
        int position = (int)reader.GetLong(6);
        // Insert: an out-of-range position is counted and clamped to 0..Count, then gaps are
        // padded. With 10 levels and 3 entries, inserting at 5 adds two padding levels and gives
        // Count 6; inserting at 12 clamps to 3 and appends. Trailing padding is then trimmed, and
        // the list is cut back to the level limit.
        if (operation.SequenceEqual(StringTable.Literal221().AsSpan()))
        {
            (decimal Price, long Size) level = (MarketDepthPrice.Normalize(reader.GetDecimal(7)), reader.GetLong(8));
            if (position < 0 || position >= levels)
            {
                state.Result.BookInconsistencies++;
                position = Math.Clamp(position, 0, book.Count);
            }
            while (book.Count < position) book.Add(EmptyBookLevel);
            book.Insert(position, level);
            TrimHiddenLevels(book);
            if (book.Count > levels) book.RemoveRange(levels, book.Count - levels);
        }
        else if (operation.SequenceEqual(StringTable.Literal222().AsSpan()))
        {
            // Updates outside 0..levels-1 are ignored silently; positions past the end are padded
            // first so the index exists.
            if (position < 0 || position >= levels) return;
            while (book.Count <= position) book.Add(EmptyBookLevel);
            book[position] = (MarketDepthPrice.Normalize(reader.GetDecimal(7)), reader.GetLong(8));
        }
        else if (operation.SequenceEqual(StringTable.Literal223().AsSpan()))
        {
            // Deleting past the current end is ignored; a removal can expose padding at the tail,
            // which is then trimmed.
            if (position < 0 || position >= book.Count) return;
            book.RemoveAt(position);
            TrimHiddenLevels(book);
        }
        else
        {
            state.Result.BookInconsistencies++;
            return;
        }
        // Only applied operations reach this point and mark the book dirty.
        AccumulateL2(state, ms, sequence);
    }

    /// <summary>
    /// Only trailing padding is removed; interior padding stays and is filtered out by FlushBook.
    /// </summary>
    private static void TrimHiddenLevels(List<(decimal Price, long Size)> book)
    {
        while (book.Count > 0 && book[^1].Size < 0) book.RemoveAt(book.Count - 1);
    }

    /// <summary>
    /// Nothing is written here; FlushBook runs once time moves past LastL2Ms, so several L2 rows at
    /// one millisecond become one snapshot. For example, three rows at 1000 and an L1 row at 1000
    /// flush nothing, and the next row at 1001 flushes once.
    /// </summary>
    private static void AccumulateL2(ContractImportState state, long ms, long sequence)
    {
        state.BookDirty = true;
        state.LastL2Ms = ms;
        state.LastL2Sequence = sequence;
    }

    private void AdvanceTo(ContractImportState state, long ms)
    {
        // Within this method, time is clamped so each contract's clock never runs backwards.
        if (ms < state.LastMs) ms = state.LastMs;
        // Flushing before ExpireBook gives a just-flushed book a fresh expiry instead of expiring
        // it.
        if (state.BookDirty && ms > state.LastL2Ms) FlushBook(state);
        ExpireBook(state, ms);
        state.FirstMs = Math.Min(state.FirstMs, ms);
        state.LastMs = Math.Max(state.LastMs, ms);
        state.Result.FirstEventUtc ??= NinjaTraderExportImporter.FromUnixMilliseconds(ms);
        state.Result.LastEventUtc = NinjaTraderExportImporter.FromUnixMilliseconds(ms);
        // In a dry run, statistics and book state are still kept, but no depth recording is opened
        // or ticked.
        if (DryRun) return;

        DateOnly day = DateOnly.FromDateTime(NinjaTraderExportImporter.FromUnixMilliseconds(ms));
        state.Now = NinjaTraderExportImporter.FromUnixMilliseconds(ms);
        // On a new day, the old writer's book is taken before disposal, a new file named by the
        // day is opened, and the book is replayed as a rollover snapshot if it has entries.
        if (state.DepthDay != day)
        {
            var book = state.Depth?.GetBook();
            state.Depth?.Dispose();
            string path = Path.Combine(state.StagingDirectory,
                day.ToString(StringTable.Literal224(), CultureInfo.InvariantCulture) + StringTable.Literal225());
            var header = new MarketDepthRecordingHeader
            {
                Provider = context.Provider,
                Symbol = state.Contract,
                PriceScale = MarketDepthRecordingFormat.PriceScaleForTick(state.TickSize),
                TickSize = state.TickSize,
                Levels = levels,
                Date = day,
                CreatedUnixMilliseconds = ms
            };
            state.Depth = MarketDepthRecordingWriter.Open(path, header, RecordingImporter.ImportWriterOptions, () => state.Now);
            state.DepthDay = day;
            state.DepthDays.Add((day, path));
            if (book is not null && !book.IsEmpty) state.Depth.WriteRolloverSnapshot(book);
        }

        // Tick is called once for each new whole second of event time; Depth is non-null here
        // because the day branch opened it.
        long second = ms / 1000;
        if (second != state.LastTickSecond)
        {
            state.LastTickSecond = second;
            state.Depth.Tick();
        }
    }

    /// <summary>
    /// Nothing happens unless a flushed book has an expiry and the event is later than it. With
    /// LastL2Ms 1,000 the expiry is 61,000, and an event at 61,001 writes a clear at 61,000, capped
    /// at the end of the depth day. The gap is counted even when no writer exists.
    /// </summary>
    private static void ExpireBook(ContractImportState state, long eventMs)
    {
        long? expires = state.BookExpiresMs;
        if (!expires.HasValue) return;
        long expiresMs = expires.GetValueOrDefault();
        if (eventMs <= expiresMs) return;
        var writer = state.Depth;
        if (writer is not null && writer.IsBookKnown)
        {
            long dayEnd = MarketDepthRecordingFormat.DayStartUnixMilliseconds(state.DepthDay!.Value) + 86_399_999L;
            writer.WriteBookClear(Math.Min(expiresMs, dayEnd), MarketDepthBookClearReason.FeedFault);
        }
        state.BookExpiresMs = null;
        state.Result.DepthGaps++;
    }

    /// <summary>
    /// The expiry is measured from the last L2 change, not the flush time, and Books is counted in
    /// a dry run too; padding levels are filtered out of the snapshot.
    /// </summary>
    private void FlushBook(ContractImportState state)
    {
        state.BookDirty = false;
        state.BookExpiresMs = state.LastL2Ms + BookLifetimeMs;
        state.Result.Books++;
        if (DryRun || state.Depth is null) return;
        state.Depth.WriteBook(new DepthSnapshot
        {
            SymbolId = 0,
            TimestampUnixMilliseconds = state.LastL2Ms,
            Sequence = state.LastL2Sequence,
            Bids = state.Bids
                .Where(level => level.Size >= 0)
                .Select(level => new DepthLevel(level.Price, level.Size, null))
                .ToList(),
            Asks = state.Asks
                .Where(level => level.Size >= 0)
                .Select(level => new DepthLevel(level.Price, level.Size, null))
                .ToList()
        });
    }
}
