using WELVORO.Core.Models;
using WELVORO.Data.Loading.Binary;

namespace WELVORO.Data.Loading;

public sealed partial class FileDataLoader : IDataLoader, ITickReplayDataLoader, IDataLoaderCacheIdentity, IDataLoaderTimestampRange
{
    // ──────────────────────────────────────────────
    // Binary tick loader implementation
    // ──────────────────────────────────────────────

    private sealed partial class ReadContext
    {
        internal async IAsyncEnumerable<Tick> StreamTicks(DateTime from, DateTime to)
        {
            var selection = Loader.PinnedTrades;
            selection.RequireNativeRevision();
            var path = selection.NativePath;
            // No native file yields an empty stream, not an error.
            if (path is null)
                yield break;

            await foreach (var tick in BinaryBarReader.ReadTicksExactAsync(
                RequestedSymbol, path, from, to, SourceTimeZone, Loader.Logger, Token))
            {
                yield return tick;
            }

            // Checked again after the last tick so a revision change during the read is caught;
            // this runs only if the caller enumerates to the end.
            selection.RequireNativeRevision();
        }
    }
}
