/*
 * Turns stored bar data into trendbar messages and drives the simulated venue's background loop.
 * GetTrendbarsAsync walks a time range one bar interval at a time, asks the calendar for each
 * slot's quote and yields it as a low price plus deltas. RunAsync wakes every configured tick
 * interval and advances the shared nextPositionId counter to get the next time window. It queues
 * spot events for that window, raises the execution events found in it and saves state when
 * needed.
 */
using WELVORO.Core;
using App.Memory;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;

namespace WELVORO.Simulation;

public sealed partial class SimulatedTradingVenue : IDisposable
{
    /// <summary>
    /// Streams the stored bars of a symbol between two Unix-millisecond timestamps as trendbars.
    /// </summary>
    public async IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(
        long symbolId,
        ProtoOATrendbarPeriod period,
        long fromTimestamp,
        long toTimestamp,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var symbol = GetSeries(symbolId);
        var barInterval = TimeSpan.FromMilliseconds(GetPeriodMilliseconds(period));
        // Flooring aligns the first bar to an interval boundary: with 5-minute bars, a 10:07 start
        // becomes 10:05. The end time is exclusive.
        var currentBarTime = FloorToInterval(DateTimeOffset.FromUnixTimeMilliseconds(fromTimestamp).UtcDateTime, barInterval);
        var endTime = DateTimeOffset.FromUnixTimeMilliseconds(toTimestamp).UtcDateTime;
        calendar.RefreshQuotes(symbol, currentBarTime, endTime);

        while (currentBarTime < endTime)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bar = calendar.GetTermQuote(symbol, currentBarTime, barInterval);
            // Slots with no stored bar are skipped, and yielding there lets other work run during
            // long empty stretches.
            if (bar.HasValue == false)
            {
                currentBarTime = currentBarTime.Add(barInterval);
                await Task.Yield();
                continue;
            }

            var stored = bar.GetValueOrDefault();
            var low = symbol.ToScaledInteger(stored.Low);
            var open = symbol.ToScaledInteger(stored.Open);
            var high = symbol.ToScaledInteger(stored.High);
            var close = symbol.ToScaledInteger(stored.Close);

            // Prices go out as the low plus non-negative offsets. A low of 1000 and an open of
            // 1012 give DeltaOpen 12, and any value below the low becomes 0.
            yield return new ProtoOATrendbar
            {
                UtcTimestampInMinutes = (uint)(new DateTimeOffset(currentBarTime).ToUnixTimeMilliseconds() / 60000L),
                Low = low,
                DeltaOpen = (ulong)Math.Max(0L, open - low),
                DeltaHigh = (ulong)Math.Max(0L, high - low),
                DeltaClose = (ulong)Math.Max(0L, close - low),
                Volume = stored.Volume
            };

            currentBarTime = currentBarTime.Add(barInterval);
        }
    }

    private async Task RunAsync(CancellationToken stopToken)
    {
        var pollDelay = TimeSpan.FromMilliseconds(connectionOptions.Simulation.LiveTickIntervalMs);

        while (stopToken.IsCancellationRequested == false)
        {
            try
            {
                // Cancelling during the wait ends the loop quietly instead of throwing.
                await Task.Delay(pollDelay, stopToken);
            }
            catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
            {
                return;
            }

            if (HasPendingWork() == false)
                continue;

            var fromOffset = Volatile.Read(ref nextPositionId);
            var fromUtc = OffsetToTime(fromOffset);
            // The read before the increment and the incremented value bound a one-step window, and
            // both ends are converted to times.
            var toOffset = Interlocked.Increment(ref nextPositionId);
            var toUtc = OffsetToTime(toOffset);
            QueueSpotEvents(fromUtc, toUtc);

            List<ProtoOAExecutionEvent> executionEvents;
            // Events are gathered under the lock, but handlers are invoked after it is released,
            // so they never run while holding it.
            lock (syncRoot)
            {
                executionEvents = GetEventsBetween(fromUtc, toUtc);
            }

            foreach (var pendingEvent in executionEvents)
                executionEvent?.Invoke(this, pendingEvent);

            // State is saved when events fired, or once throttleMs has passed between toOffset and
            // activeSpotLoop.
            if (executionEvents.Count > 0 || toOffset - Volatile.Read(ref activeSpotLoop) >= throttleMs)
                SaveState();
        }
    }
}
