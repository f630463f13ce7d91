/*
 * Merges an imported market-depth recording into an existing recording of the same day by
 * replaying both through a writer into a temporary file. Existing events before the import window
 * are copied. Existing events inside the window only update a shadow book. Imported events are
 * written in their place, and existing events after the window then resume behind a full snapshot
 * of that shadow book. The writer's clock is a captured local that moves with each written event's
 * timestamp. The temporary file is reopened as a check before it replaces the target.
 */
using WELVORO.Core.MarketData;
using WELVORO.Data.MarketDepth;
using App.Text;

namespace App.Collections;

/// <summary>
/// Merges an imported market-depth recording segment into an existing recording of the same day.
/// </summary>
internal static class RecordingImporter
{
    // 60s snapshots, 10s batches, no daily durable flush.
    public static MarketDepthRecordingWriterOptions ImportWriterOptions { get; } = new()
    {
        SnapshotIntervalMilliseconds = 60000,
        FlushInterval = TimeSpan.FromSeconds(10),
        DurableFlushInterval = TimeSpan.FromDays(36500),
    };

    /// <summary>
    /// Existing events with timestamps in the half-open window [fromUnixMilliseconds,
    /// toUnixMilliseconds) are replaced. When the target does not exist yet, the source file is
    /// simply moved there and the window is ignored.
    /// </summary>
    public static void ImportRecording(
        string targetPath,
        string sourcePath,
        long fromUnixMilliseconds,
        long toUnixMilliseconds)
    {
        // Captured by the writer's clock delegate and by AdvanceClock, so the writer always sees
        // the timestamp of the event being written.
        var currentTime = default(DateTime);

        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        if (!File.Exists(targetPath))
        {
            File.Move(sourcePath, targetPath);
            return;
        }

        using var existing = MarketDepthRecordingReader.Open(targetPath, null)
            ?? throw new InvalidDataException(StringTable.Literal72() + Path.GetFileName(targetPath) + StringTable.Literal109());
        using var imported = MarketDepthRecordingReader.Open(sourcePath, null)
            ?? throw new InvalidDataException(StringTable.Literal110());

        // Both inputs must describe the same day and share SizeScale, because both books and the
        // merged header use one SizeScale.
        if (existing.Header.Date != imported.Header.Date || existing.Header.SizeScale != imported.Header.SizeScale)
        {
            throw new InvalidDataException(StringTable.Literal72() + Path.GetFileName(targetPath) + StringTable.Literal111());
        }

        // The larger Levels and PriceScale are taken so that data from either input fits the
        // merged file.
        var header = existing.Header with
        {
            Levels = Math.Max(existing.Header.Levels, imported.Header.Levels),
            PriceScale = Math.Max(existing.Header.PriceScale, imported.Header.PriceScale),
        };

        // The clock starts at the day's start so that anything the writer does on open has a time
        // within the day.
        currentTime = MarketDepthRecordingFormat.FromUnixMilliseconds(
            MarketDepthRecordingFormat.DayStartUnixMilliseconds(header.Date));
        var tempPath = OrderFlowFileHelpers.CreateTempName(targetPath);
        try
        {
            using (var writer = MarketDepthRecordingWriter.Open(tempPath, header, ImportWriterOptions, () => currentTime))
            {
                var existingBook = new BookAccumulator(header.SizeScale);
                var importedBook = new BookAccumulator(header.SizeScale);
                // Starts at long.MinValue so the first AdvanceClock call always ticks.
                var lastSecond = long.MinValue;

                void AdvanceClock(long timestampUnixMilliseconds)
                {
                    currentTime = MarketDepthRecordingFormat.FromUnixMilliseconds(timestampUnixMilliseconds);
                    // Tick runs once per whole second. For example, timestamps 1500 and 1999 share
                    // second 1 and give one tick, and 2000 gives a second tick.
                    if (timestampUnixMilliseconds / 1000 != lastSecond)
                    {
                        lastSecond = timestampUnixMilliseconds / 1000;
                        writer.Tick();
                    }
                }

                using (var existingEvents = existing.ReadEvents(null, null).GetEnumerator())
                {
                    var hasExisting = existingEvents.MoveNext();
                    // Existing events strictly before the window are written unchanged through the
                    // existing book.
                    while (hasExisting && existingEvents.Current.TimestampUnixMilliseconds < fromUnixMilliseconds)
                    {
                        AdvanceClock(existingEvents.Current.TimestampUnixMilliseconds);
                        WriteEvent(writer, existingBook, existingEvents.Current);
                        hasExisting = existingEvents.MoveNext();
                    }

                    // Events replaced by the import only keep the existing book up to date.
                    while (hasExisting && existingEvents.Current.TimestampUnixMilliseconds < toUnixMilliseconds)
                    {
                        // Apply is called without WriteEvent or AdvanceClock, so these events
                        // produce no output.
                        existingBook.Apply(existingEvents.Current);
                        hasExisting = existingEvents.MoveNext();
                    }

                    // Existing events can only resume when some remain and the shadow book is
                    // known, because a full snapshot must be written at the seam.
                    var resumeExisting = hasExisting && existingBook.Known;
                    // Holds an imported RecordingStopped clear until it is known whether the
                    // recording ends there.
                    MarketDepthRecordingEvent? pendingStop = null;

                    foreach (var importedEvent in imported.ReadEvents(null, null))
                    {
                        // The held stop is written before the clock advances, so it keeps its own
                        // timestamp.
                        if (pendingStop is not null)
                        {
                            WriteEvent(writer, importedBook, pendingStop);
                            pendingStop = null;
                        }

                        AdvanceClock(importedEvent.TimestampUnixMilliseconds);
                        if (importedEvent.ClearReason == MarketDepthBookClearReason.RecordingStopped &&
                            importedEvent.Kind == MarketDepthRecordKind.BookClear)
                        {
                            pendingStop = importedEvent;
                            continue;
                        }

                        WriteEvent(writer, importedBook, importedEvent);
                    }

                    // A trailing stop is dropped when the existing recording carries on after the import.
                    if (pendingStop is not null && !resumeExisting)
                    {
                        WriteEvent(writer, importedBook, pendingStop);
                    }

                    if (resumeExisting)
                    {
                        // The seam snapshot is stamped with toUnixMilliseconds. It carries the
                        // existing book as left by every existing event before the window end.
                        AdvanceClock(toUnixMilliseconds);
                        writer.WriteBook(existingBook.ToSnapshot(toUnixMilliseconds));
                    }

                    // Copies the remaining existing events, whose timestamps are at or after
                    // toUnixMilliseconds.
                    while (hasExisting)
                    {
                        var existingEvent = existingEvents.Current;
                        AdvanceClock(existingEvent.TimestampUnixMilliseconds);
                        WriteEvent(writer, existingBook, existingEvent);
                        hasExisting = existingEvents.MoveNext();
                    }

                    writer.Flush(true);
                }
            }

            // The readers are released before the temporary file replaces the target. The using
            // declarations dispose them again when the method returns.
            existing.Dispose();
            imported.Dispose();

            // A null reader here means the merged file cannot be read back. The throw then reaches
            // the catch, which deletes the temporary file.
            using (var merged = MarketDepthRecordingReader.Open(tempPath, null))
            {
                if (merged is null)
                {
                    throw new InvalidDataException(StringTable.Literal112());
                }
            }

            // Overwrites the existing target only after the merged file has opened successfully.
            File.Move(tempPath, targetPath, true);
        }
        catch
        {
            // On any failure the temporary file is removed and the original exception is rethrown,
            // so the target stays untouched.
            OrderFlowFileHelpers.DeleteFileIfExists(tempPath);
            throw;
        }
    }

    /// <summary>
    /// Writes one event through the given book. Snapshot and Changes events are written as full
    /// book snapshots rather than as deltas.
    /// </summary>
    private static void WriteEvent(
        MarketDepthRecordingWriter writer,
        BookAccumulator book,
        MarketDepthRecordingEvent recordingEvent)
    {
        switch (recordingEvent.Kind)
        {
            case MarketDepthRecordKind.Snapshot:
            case MarketDepthRecordKind.Changes:
                book.Apply(recordingEvent);
                // Until a snapshot or a VenueEmpty clear has made the book known, Changes events
                // update the book but write nothing.
                if (book.Known)
                {
                    writer.WriteBook(book.ToSnapshot(recordingEvent.TimestampUnixMilliseconds));
                }

                break;
            case MarketDepthRecordKind.BookClear:
                book.Apply(recordingEvent);
                writer.WriteBookClear(recordingEvent.TimestampUnixMilliseconds, recordingEvent.ClearReason);
                break;
            case MarketDepthRecordKind.Trade:
                if (recordingEvent.Trade is not null)
                {
                    // The trade is written with SymbolId 0 and the event's own timestamp.
                    writer.WriteTrade(recordingEvent.Trade with
                    {
                        SymbolId = 0,
                        TimestampUnixMilliseconds = recordingEvent.TimestampUnixMilliseconds,
                    });
                }

                break;
        }
    }

    /// <summary>
    /// Rebuilds a full order book from recorded events, so that any point in a stream can be
    /// written as a complete snapshot.
    /// </summary>
    private sealed class BookAccumulator
    {
        private long sizeScale;
        private readonly SortedDictionary<decimal, (long Size, int? OrderCount)> bids;
        private readonly SortedDictionary<decimal, (long Size, int? OrderCount)> asks;
        private long sequence;
        private bool hasOrderCounts;

        public BookAccumulator(long sizeScale)
        {
            this.sizeScale = sizeScale;
            // The reversed comparer keeps bids in descending price order, so the best bid comes
            // first. Asks use the default ascending order.
            bids = new SortedDictionary<decimal, (long Size, int? OrderCount)>(
                Comparer<decimal>.Create((left, right) => right.CompareTo(left)));
            asks = new SortedDictionary<decimal, (long Size, int? OrderCount)>();
        }

        public bool Known { get; private set; }

        public void Apply(MarketDepthRecordingEvent recordingEvent)
        {
            switch (recordingEvent.Kind)
            {
                case MarketDepthRecordKind.Snapshot:
                    bids.Clear();
                    asks.Clear();
                    foreach (var level in recordingEvent.Levels)
                    {
                        // A level whose Side is the default value goes to bids; any other value
                        // goes to asks.
                        var side = level.Side == default ? bids : asks;
                        side[level.Price] = (level.Size, level.OrderCount);
                    }

                    Known = true;
                    break;
                case MarketDepthRecordKind.Changes:
                    foreach (var level in recordingEvent.Levels)
                    {
                        var side = level.Side == default ? bids : asks;
                        // A size of zero or less removes the price level instead of storing it.
                        if (level.Size <= 0)
                        {
                            side.Remove(level.Price);
                        }
                        else
                        {
                            side[level.Price] = (level.Size, level.OrderCount);
                        }
                    }

                    break;
                case MarketDepthRecordKind.BookClear:
                    bids.Clear();
                    asks.Clear();
                    // Only a VenueEmpty clear leaves the book known, as an empty book. Any other
                    // reason leaves it unknown until the next snapshot. The early return keeps the
                    // last sequence.
                    Known = recordingEvent.ClearReason == MarketDepthBookClearReason.VenueEmpty;
                    return;
                // Other kinds, such as Trade, leave the book and its sequence unchanged.
                default:
                    return;
            }

            // Sequence and HasOrderCounts come from the most recent Snapshot or Changes event.
            sequence = recordingEvent.Sequence;
            hasOrderCounts = recordingEvent.HasOrderCounts;
        }

        /// <summary>
        /// Builds new level lists on each call, with bids best-first and asks lowest-first, at the
        /// given timestamp.
        /// </summary>
        public DepthSnapshot ToSnapshot(long timestampUnixMilliseconds)
            => new()
            {
                SymbolId = 0,
                TimestampUnixMilliseconds = timestampUnixMilliseconds,
                Sequence = sequence,
                HasOrderCounts = hasOrderCounts,
                SizeScale = sizeScale,
                Bids = bids.Select(pair => new DepthLevel(pair.Key, pair.Value.Size, pair.Value.OrderCount)).ToList(),
                Asks = asks.Select(pair => new DepthLevel(pair.Key, pair.Value.Size, pair.Value.OrderCount)).ToList(),
            };
    }
}
