using System.Runtime.CompilerServices;
using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    public static async IAsyncEnumerable<Tick> ReadAsync(string dataRoot, Symbol instrument,
        DateTime startTime, DateTime endTime,
        [EnumeratorCancellation] CancellationToken cancellationToken = default,
        TickReplayTimestampFilter timestampFilter = TickReplayTimestampFilter.TradeTime)
    {
        // All partitions load before the first tick is yielded.
        var partitions = await LoadPartitionsAsync(dataRoot, instrument.Ticker, startTime, endTime, cancellationToken)
            .ConfigureAwait(false);

        // The callback always yields an empty sequence; marking it static stops it capturing
        // locals.
        await foreach (var tick in ReadPartitionedTicks(partitions, instrument, startTime, endTime,
                           static (_, _) => AsyncEnumerable.Empty<Tick>(), cancellationToken, timestampFilter))
        {
            yield return tick;
        }
    }
}
