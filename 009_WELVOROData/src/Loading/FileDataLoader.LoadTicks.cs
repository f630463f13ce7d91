/*
 * Streams the ticks for one instrument from a file, first checking that the file can be read, then
 * yielding each tick the binary reader produces, in its order.
 */
namespace WELVORO.Data.Loading;

using System.Runtime.CompilerServices;
using WELVORO.Core.Models;

/// <summary>
/// Unified file-based data loader.
/// Handles both bar and tick data.
/// </summary>
public sealed partial class FileDataLoader : IDataLoader, ITickReplayDataLoader, IDataLoaderCacheIdentity, IDataLoaderTimestampRange
{
    /// <summary>
    /// The EnumeratorCancellation attribute lets a token given through WithCancellation on the
    /// returned sequence reach this method and the reader.
    /// </summary>
    public async IAsyncEnumerable<Tick> LoadTicksAsync(
        Symbol instrument,
        string filePath,
        DateTime startTime,
        DateTime endTime,
        System.TimeZoneInfo exchangeZone,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // When this check returns false, callers get an empty sequence.
        if (!AmmbFileIntegrity.RequireUsableForRead(filePath, Logger))
        {
            yield break;
        }

        // The time window, exchange zone, logger and token are passed on unchanged, and each tick
        // is relayed as soon as it arrives.
        await foreach (var tick in BinaryBarReader.ReadTicksExactAsync(
                           instrument,
                           filePath,
                           startTime,
                           endTime,
                           exchangeZone,
                           Logger,
                           cancellationToken))
        {
            yield return tick;
        }
    }
}
