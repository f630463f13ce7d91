/*
 * Appends validated quote ticks to per-symbol, per-day archive blocks, and opens loaders under a
 * cross-process lock. OpenAsync checks its arguments, orders the tickers and their selection
 * windows, takes the lock, builds the loader and runs checkpoint processing before returning it.
 * AppendTickAsync then takes ticks by sequence number and buffers them for one block at a time. It
 * flushes when the target block changes or the buffer reaches 50000 ticks. Per-symbol counts and
 * last timestamps sit in dictionaries that later calls read back.
 */
using System.Globalization;
using System.IO.Compression;
using WELVORO.Core.Concurrency;
using WELVORO.Massive;
using WELVORO.Massive.Models;
namespace Archive;

internal sealed partial class ArchiveLoader : IAsyncDisposable
{
    internal async Task AppendTickAsync(string symbol, MassiveQuoteTick tick, long sequence, CancellationToken cancellationToken)
    {
        if (isComplete)
            throw new InvalidOperationException(Resources.Messages.@or());
        if (IsAlreadyComplete)
            return;
        if (!selectedCounts.ContainsKey(symbol) || tick.Ticker != symbol)
            throw new InvalidDataException(Resources.Messages.oS());
        // A sequence at or below the last written index is a replay of a tick already handled, so
        // it returns without writing.
        if (sequence <= lastWrittenIndex)
            return;

        long nanos = tick.SipTimestampNanoseconds.Value;
        // Coverage is half-open: a timestamp equal to firstCoverageTicks is accepted, one equal to
        // lastCoverageTicks is rejected.
        if (nanos < firstCoverageTicks || nanos >= lastCoverageTicks)
            throw new InvalidDataException(Resources.Messages.os());
        // Within a symbol, timestamps may repeat but never go backwards relative to the last
        // accepted tick.
        if (writtenCounts.TryGetValue(symbol, out long previousNanos) && nanos < previousNanos)
            throw new InvalidDataException(Resources.Messages.os());
        if (selectionBounds != null && !IsInWindows(selectionBounds[symbol], nanos))
            throw new InvalidDataException(Resources.Messages.os());

        // Dividing nanoseconds by 100 gives .NET ticks, so 86,400,000,000,000 ns maps to
        // 1970-01-02; the block for that symbol and date must already exist in retainedBlocks.
        ArchiveBlock block = retainedBlocks[(symbol, DateTime.UnixEpoch.AddTicks(nanos / 100L).Date)];
        // The buffer is flushed before switching blocks, so one flush never mixes ticks from two
        // blocks.
        if (!ReferenceEquals(currentBlock, block) && pendingTicks.Count > 0)
            await FlushAsync(cancellationToken).ConfigureAwait(false);
        if (pendingTicks.Count == 0)
            currentBlock = block;

        pendingTicks.Add(tick);
        selectedCounts[symbol]++;
        writtenCounts[symbol] = nanos;
        // The index advances only on a contiguous sequence: with lastWrittenIndex 5, sequence 6
        // moves it to 6, but sequence 8 leaves it at 5; blockCount takes the sequence either way.
        if (sequence == lastWrittenIndex + 1)
            lastWrittenIndex = sequence;
        blockCount = sequence;
        if (pendingTicks.Count == 50000)
            await FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<ArchiveLoader> OpenAsync(string archiveDirectory,
        string logicalFilteredKey,
        string filteredKeyDirectoryName,
        DateTime sessionDateUtc,
        IReadOnlyCollection<string> tickers,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, IReadOnlyList<MassiveQuoteArchive.SelectionWindow>>? searchIntervalsByTicker,
        CompressionLevel compressionLevel,
        Action<string>? onEphemeralFilteredRetention,
        MassiveFilteredSourceReceipt sourceReceipt,
        Action<string, IReadOnlyList<MassiveQuoteTick>>? observeEmission)
    {
        if (string.IsNullOrWhiteSpace(logicalFilteredKey)
            || string.IsNullOrWhiteSpace(filteredKeyDirectoryName)
            || logicalFilteredKey.Length > 4096
            || filteredKeyDirectoryName.Length > 4096
            || sessionDateUtc.Kind != DateTimeKind.Utc
            || sessionDateUtc.TimeOfDay != TimeSpan.Zero)
            throw new ArgumentException(Resources.Messages.oT());

        // Duplicates are removed and the rest sorted with ordinal comparison, so the same input
        // set always gives the same order.
        string[] normalizedTickers = [.. tickers.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)];
        if (normalizedTickers.Length == 0)
            throw new ArgumentException(Resources.Messages.ot());
        // Tickers that differ only by case, such as "abc" and "ABC", are rejected.
        if (normalizedTickers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != normalizedTickers.Length)
            throw new ArgumentException(Resources.Messages.ot());
        for (int iteratorIndex = 0; iteratorIndex < normalizedTickers.Length; iteratorIndex++)
            MassiveQuoteArchive.BuildArchivePath(archiveDirectory, normalizedTickers[iteratorIndex], sessionDateUtc);

        Dictionary<string, List<MassiveQuoteArchive.SelectionWindow>>? normalizedIntervals = null;
        if (searchIntervalsByTicker != null)
        {
            normalizedIntervals = new(StringComparer.Ordinal);
            for (int iteratorIndex = 0; iteratorIndex < normalizedTickers.Length; iteratorIndex++)
            {
                string ticker = normalizedTickers[iteratorIndex];
                // Each ticker must have an entry. A window whose start is after its end fails,
                // while an empty window with equal bounds passes.
                if (!searchIntervalsByTicker.TryGetValue(ticker, out IReadOnlyList<MassiveQuoteArchive.SelectionWindow>? windows)
                    || windows.Any(window => window.StartUtc > window.EndUtc))
                    throw new ArgumentException(Resources.Messages.oU());
                normalizedIntervals.Add(ticker, [.. windows.OrderBy(window => window.StartUtc)]);
            }
        }

        // The lock name combines a hash of the logical key with the formatted session date.
        CrossProcessFileLock filteredLock = await CrossProcessFileLock.AcquireUntilAvailableAsync(Path.Combine(archiveDirectory, Resources.Messages.bQ()), Resources.Messages.ou() + HashText(logicalFilteredKey) + Resources.Messages.BR() + sessionDateUtc.ToString(Resources.Messages.fF(), CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
        try
        {
            ArchiveLoader archive = new ArchiveLoader(archiveDirectory, logicalFilteredKey, filteredKeyDirectoryName, sessionDateUtc, normalizedTickers, filteredLock, normalizedIntervals, compressionLevel, onEphemeralFilteredRetention);
            await archive.ProcessCheckpointAsync(sourceReceipt, observeEmission, cancellationToken).ConfigureAwait(false);
            return archive;
        }
        catch
        {
            // The lock is released only on failure; on success the returned loader keeps holding
            // it.
            filteredLock.Dispose();
            throw;
        }
    }
}
