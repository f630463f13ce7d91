/*
 * Replays a tick stream and gives price ticks a synthetic quote. When aggregation is on, it merges
 * runs of consecutive same-price ticks before emitting them. When gaps are ignored, non-price
 * ticks are dropped unless skipInvalid is also set and they update volume. On the aggregating
 * path, volume ticks from the same minute as the held price tick are buffered and emitted right
 * after it.
 */
using System.Runtime.CompilerServices;
using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

public sealed partial class FileDataLoader : IDataLoader, ITickReplayDataLoader, IDataLoaderCacheIdentity, IDataLoaderTimestampRange
{
    private async IAsyncEnumerable<Tick> AdjustTicks(
        IAsyncEnumerable<Tick> source,
        bool skipInvalid,
        bool ignoreGaps,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // skipInvalid only takes effect together with ignoreGaps, so with ignoreGaps false every
        // tick gets WithSyntheticQuote with skipInvalid false.
        skipInvalid &= ignoreGaps;

        if (!TickAggregation.Enabled)
        {
            await foreach (var tick in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                if (!ignoreGaps || MassiveTradeUpdateRules.ShouldReplayAsPriceTick(tick))
                {
                    yield return WithSyntheticQuote(tick, skipInvalid);
                }
                else if (skipInvalid && tick.UpdatesVolume)
                {
                    // Volume-only ticks pass through unchanged, with no synthetic quote.
                    yield return tick;
                }
            }

            yield break;
        }

        // lastTick is the held, possibly merged, price tick, and buffer holds volume ticks
        // deferred until that tick is emitted.
        Tick? lastTick = null;
        List<Tick>? buffer = null;

        await foreach (var tick in source.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            if (ignoreGaps && !MassiveTradeUpdateRules.ShouldReplayAsPriceTick(tick))
            {
                if (!skipInvalid || !tick.UpdatesVolume)
                {
                    continue;
                }

                if (lastTick is null)
                {
                    // With no held price tick there is nothing to wait for, so the tick goes out
                    // at once.
                    yield return tick;
                    continue;
                }

                // Integer division gives whole minutes, so 10:00:59 and 10:01:00 differ and the
                // second tick flushes instead of buffering.
                if (tick.Timestamp.Ticks / TimeSpan.TicksPerMinute == lastTick.Timestamp.Ticks / TimeSpan.TicksPerMinute)
                {
                    (buffer ??= new List<Tick>()).Add(tick);
                    continue;
                }

                yield return lastTick;
                // Clearing it makes the next price tick start a fresh run instead of merging
                // across this volume tick.
                lastTick = null;

                if (buffer is not null)
                {
                    foreach (var deferredTick in buffer)
                    {
                        yield return deferredTick;
                    }

                    buffer.Clear();
                }

                yield return tick;
                continue;
            }

            var adjustedTick = WithSyntheticQuote(tick, skipInvalid);

            if (lastTick is null)
            {
                lastTick = adjustedTick;
                continue;
            }

            // The merged result replaces the held tick, so a run grows for as long as each new
            // tick is accepted.
            if (Tick.CanAggregateConsecutiveSamePrice(lastTick, adjustedTick))
            {
                lastTick = Tick.AggregateConsecutiveSamePrice(lastTick, adjustedTick);
                continue;
            }

            yield return lastTick;

            if (buffer is not null)
            {
                foreach (var deferredTick in buffer)
                {
                    yield return deferredTick;
                }

                buffer.Clear();
            }

            lastTick = adjustedTick;
        }

        // The held tick is emitted before the deferred ticks, the same order used mid-stream.
        if (lastTick is not null)
        {
            yield return lastTick;
        }

        if (buffer is not null)
        {
            foreach (var deferredTick in buffer)
            {
                yield return deferredTick;
            }
        }
    }
}
