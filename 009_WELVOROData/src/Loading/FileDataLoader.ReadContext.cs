/*
 * Holds the per-read state for one tick request and streams ticks over a time range, either
 * through the loader's file reader or from the native path of the pinned trades selection.
 */
using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

public sealed partial class FileDataLoader : IDataLoader, ITickReplayDataLoader, IDataLoaderCacheIdentity, IDataLoaderTimestampRange
{
    // ──────────────────────────────────────────────
    // Binary tick loader implementation
    // ──────────────────────────────────────────────

    private sealed partial class ReadContext
    {
        /// <summary>
        /// These fields start empty or null-forgiven, so the caller must set them before calling
        /// either stream method.
        /// </summary>
        internal FileDataLoader Loader = null!;
        internal Symbol RequestedSymbol = null!;
        internal CancellationToken Token;
        internal string FilePath = string.Empty;
        internal TimeZoneInfo SourceTimeZone = TimeZoneInfo.Utc;

        /// <summary>Reads the binary tick file over [from, to) for the ranges no archive partition covers.</summary>
        internal IAsyncEnumerable<Tick> StreamTicksInRange(DateTime from, DateTime to) =>
            Loader.StreamTicksFromFile(RequestedSymbol, FilePath, from, to, SourceTimeZone, Token);

        internal async IAsyncEnumerable<Tick> StreamTicks(DateTime from, DateTime to)
        {
            var selection = Loader.PinnedTrades;
            selection.RequireNativeRevision();
            var path = selection.NativePath;
            // With no native path the stream ends empty, after only the first revision check.
            if (path is null)
                yield break;

            await foreach (var tick in BinaryBarReader.ReadTicksExactAsync(
                RequestedSymbol, path, from, to, SourceTimeZone, Loader.Logger, Token))
            {
                yield return tick;
            }

            // This repeat check runs only after the reader is exhausted, not when the consumer
            // stops early.
            selection.RequireNativeRevision();
        }
    }
}
