/*
 * Replays stored historical data for screener rows as if it were arriving live. GetRecentBarsAsync
 * returns only the older part of a history window, for warming up indicators. SubscribeRow and
 * SubscribeQuoteStream each start a background task that publishes the remaining bars, stored
 * ticks, or trades built from second or minute bars. Each task waits between items for the gap
 * between their stored timestamps. Each subscription owns its own cancellation source, and
 * disposing it stops the task. Cancellation is swallowed, and any other failure is reported
 * through ReplayFaulted instead of escaping the task.
 */
using System.Runtime.CompilerServices;
using WELVORO.Data.Loading;
using WELVORO.Core.Models;
using WELVORO.Screener.Models;

namespace WELVORO.Screener.Data;

/// <summary>
/// Market-mode data feed. Live/market feeds are still separate; selecting
/// Replay loads stored historical symbol bars and, optionally, stored history
/// followed by time-paced stored ticks.
/// </summary>
public sealed class ReplayScreenerDataSource : IScreenerDataSource
{
    /// <summary>
    /// The most recent bars are held back from the seed and streamed later by
    /// ReplayRecentBarsAsync; SeedPrefix and that loop both split the window at this boundary.
    /// </summary>
    public const int StreamTailBars = 16;

    private readonly IDataLoader _loader;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Divides every pause in ComputeDelay; zero or a negative value makes every pause zero, so
    /// playback runs without waiting.
    /// </summary>
    private readonly double _speed;

    public ReplayScreenerDataSource(
        IDataLoader loader,
        double speed = 1.0,
        TimeProvider? timeProvider = null)
    {
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        _speed = speed;
        _clock = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Replay speed multiplier used by packaged captures. A value of 1 preserves
    /// historical pacing; 2 plays twice as fast.
    /// </summary>
    public double ReplaySpeed => _speed;

    public ScreenerRefreshMode Mode => ScreenerRefreshMode.Replay;

    public async Task<IReadOnlyList<Bar>> GetRecentBarsAsync(
        Symbol symbol,
        Timeframe timeframe,
        int count,
        CancellationToken cancellationToken)
    {
        // The whole window is loaded but only the seed prefix is returned: of 100 bars, the first
        // 84 come back here and the last 16 arrive later through the row subscription.
        var recent = await ScreenerHistoryLoader
            .GetRecentBarsAsync(_loader, symbol, timeframe, count, cancellationToken)
            .ConfigureAwait(false);
        return SeedPrefix(recent);
    }


    /// <summary>
    /// Replay intentionally seeds indicators from the immediately preceding bars
    /// rather than the full trailing window. The returned tail remains the normal
    /// visible lookback; this prefix is only consumed before row.OnBar callbacks
    /// start and is never enqueued into the chart snapshot.
    /// </summary>
    public static IReadOnlyList<Bar> SeedPrefix(IReadOnlyList<Bar> recent)
    {
        if (recent.Count == 0)
            return recent;
        // With 100 bars, streamStart is 84 and bars 0 to 83 form the seed; with 10 bars, Math.Max
        // yields 1, so only the first bar seeds and bars 1 to 9 are streamed.
        int streamStart = Math.Max(1, recent.Count - StreamTailBars);
        // A single bar gives streamStart 1, so the list is returned whole and the replay loop then
        // streams nothing.
        if (streamStart >= recent.Count)
            return recent;
        var seed = new List<Bar>(streamStart);
        for (int i = 0; i < streamStart; i++)
            seed.Add(recent[i]);
        return seed;
    }


    public IDisposable SubscribeRow(
        ScreenerRowSpec row,
        Symbol symbol,
        Action<Bar> onBar,
        Action<Tick> onTick,
        Timeframe? effectiveTimeframe = null)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(onBar);

        // A supplied effectiveTimeframe takes precedence over the row's own timeframe string.
        var timeframe = effectiveTimeframe ?? ScreenerTimeframe.Parse(row.Timeframe);
        var subscription = new ReplaySubscription();
        // CancellationToken.None lets the task always start; stopping happens only through the
        // subscription's own token, which the streaming methods observe.
        subscription.Task = Task.Run(
            () => StreamBarsAsync(
                symbol,
                timeframe,
                row.LookbackBars,
                onBar,
                onTick,
                subscription.Cancellation.Token),
            CancellationToken.None);
        return subscription;
    }

    public IDisposable SubscribeQuoteStream(
        ScreenerRowSpec row,
        Symbol symbol,
        Action<Tick> onTick)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(onTick);

        var subscription = new ReplaySubscription();
        subscription.Task = Task.Run(
            () => StreamQuotesAsync(symbol, onTick, subscription.Cancellation.Token),
            CancellationToken.None);
        return subscription;
    }

    private async Task StreamQuotesAsync(Symbol symbol, Action<Tick> onTick, CancellationToken cancellationToken)
    {
        try
        {
            // Uses the finest stored data first: ticks, then second bars, then minute bars; with
            // none stored, the task ends without calling onTick.
            if (HasStoredRange(symbol, Timeframe.Tick))
                await StreamTicksAsync(symbol, onTick, cancellationToken).ConfigureAwait(false);
            else if (HasStoredRange(symbol, Timeframe.Second))
                await StreamTradesFromBarsAsync(symbol, Timeframe.Second, onTick, cancellationToken).ConfigureAwait(false);
            else if (HasStoredRange(symbol, Timeframe.Minute))
                await StreamTradesFromBarsAsync(symbol, Timeframe.Minute, onTick, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Screen closure or selection replacement is expected to cancel feeds.
        }
        catch (Exception ex)
        {
            // Copying the handler into a local means an unsubscribe between the null check and the
            // call cannot cause a null invocation.
            if (ReplayFaulted is { } h) h(symbol, ex);
        }
    }

    private bool HasStoredRange(Symbol symbol, Timeframe timeframe)
    {
        // A range counts as stored only when both its start and end are known.
        var (start, end) = _loader.GetAvailableDateRange(symbol, timeframe);
        return start.HasValue && end.HasValue;
    }

    private async Task StreamTradesFromBarsAsync(
        Symbol symbol,
        Timeframe timeframe,
        Action<Tick> onTick,
        CancellationToken cancellationToken)
    {
        var (start, end) = _loader.GetAvailableDateRange(symbol, timeframe);
        if (!start.HasValue || !end.HasValue)
            return;

        // Only a second timeframe loads second bars; any other value loads minute bars.
        var stream = timeframe.IsSecond
            ? _loader.LoadSecondBarsAsync(
                symbol,
                start.Value,
                end.Value,
                cancellationToken)
            : _loader.LoadMinuteBarsAsync(
                symbol,
                start.Value,
                end.Value,
                cancellationToken);

        Bar? previous = null;
        await foreach (var bar in stream.ConfigureAwait(false))
        {
            // Checked again after the pause as well, so nothing is published once the subscription
            // has been disposed.
            cancellationToken.ThrowIfCancellationRequested();
            if (previous is not null)
            {
                TimeSpan wallGap = ComputeDelay(previous.Timestamp, bar.Timestamp, timeframe);
                if (wallGap > TimeSpan.Zero)
                    await Task.Delay(wallGap, _clock, cancellationToken).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Each bar becomes one trade at its close price and timestamp; negative volume is
            // clamped to zero, and the bar's volume scale is carried as the size scale.
            onTick(Tick.Trade(symbol, bar.Timestamp, bar.Close, Math.Max(0L, bar.Volume), default, 1, null, sizeScale: bar.VolumeScale));
            previous = bar;
        }
    }

    /// <summary>
    /// Links a started replay task to the token that stops it; the caller gets only this object as
    /// an IDisposable.
    /// </summary>
    private sealed class ReplaySubscription : IDisposable
    {
        public Task? Task { get; set; }

        public CancellationTokenSource Cancellation { get; } = new();

        public void Dispose()
        {
            try
            {
                // Cancel is wrapped so that a second Dispose, after the source is already
                // disposed, does not throw.
                Cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            Cancellation.Dispose();
        }
    }

    private async Task StreamBarsAsync(
        Symbol symbol,
        Timeframe timeframe,
        int lookbackBars,
        Action<Bar> onBar,
        Action<Tick> onTick,
        CancellationToken cancellationToken)
    {
        try
        {
            // Tick rows stream raw ticks only when a tick callback exists; every other case
            // replays bars through onBar.
            if (timeframe.IsTick && onTick is not null)
                await StreamTicksAsync(symbol, onTick, cancellationToken).ConfigureAwait(false);
            else
                await ReplayRecentBarsAsync(symbol, timeframe, lookbackBars, onBar, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Screen closure or selection replacement is expected to cancel feeds.
        }
        catch (Exception ex)
        {
            if (ReplayFaulted is { } h) h(symbol, ex);
        }
    }

    public event Action<Symbol, Exception>? ReplayFaulted;

    private async Task ReplayRecentBarsAsync(
        Symbol symbol,
        Timeframe timeframe,
        int lookbackBars,
        Action<Bar> onBar,
        CancellationToken cancellationToken)
    {
        // At least one bar is requested even when the lookback is zero or negative.
        var recent = await ScreenerHistoryLoader
            .GetRecentBarsAsync(_loader, symbol, timeframe, Math.Max(1, lookbackBars), cancellationToken)
            .ConfigureAwait(false);
        if (recent.Count == 0)
            return;

        Bar? previous = null;
        // Starts after the seed prefix, so only the held-back tail is streamed (indices 84 to 99
        // of 100). The first streamed bar goes out without a pause.
        for (int i = SeedPrefix(recent).Count; i < recent.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bar = recent[i];
            if (previous is not null)
            {
                // The two-argument overload applies the minute cap whatever the row's timeframe
                // is.
                TimeSpan wallGap = ComputeDelay(previous.Timestamp, bar.Timestamp);
                if (wallGap > TimeSpan.Zero)
                    await Task.Delay(wallGap, _clock, cancellationToken).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            onBar(bar);
            previous = bar;
        }
    }

    private async Task StreamTicksAsync(Symbol symbol, Action<Tick> onTick, CancellationToken cancellationToken)
    {
        var (start, end) = _loader.GetAvailableDateRange(symbol, Timeframe.Tick);
        if (!start.HasValue || !end.HasValue)
            return;

        // Stays null until the first tick is published, so the first tick goes out immediately.
        DateTime? lastPublished = null;
        await foreach (var tick in _loader
                           .LoadTicksAsync(symbol, start.Value, end.Value, cancellationToken)
                           .ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (lastPublished.HasValue)
            {
                // Tick pacing uses the two-second cap, so even sparse tick data keeps flowing.
                var delay = ComputeDelay(lastPublished.GetValueOrDefault(), tick.Timestamp, Timeframe.Tick);
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay, _clock, cancellationToken).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            onTick(tick);
            lastPublished = tick.Timestamp;
        }
    }

    /// <summary>
    /// Returns the pause between two stored timestamps, scaled by <see cref="_speed"/>.
    /// A non-positive scale collapses the pause to zero (fast-forward).
    /// </summary>
    private TimeSpan ComputeDelay(DateTime earlier, DateTime later)
    {
        // Delegates with Minute, giving bar replays the two-minute cap.
        return ComputeDelay(earlier, later, Timeframe.Minute);
    }

    private TimeSpan ComputeDelay(DateTime earlier, DateTime later, Timeframe timeframe)
    {
        // Checked before any arithmetic so that a non-positive speed never reaches the division.
        if (_speed <= 0.0) return TimeSpan.Zero;

        TimeSpan dataGap = later - earlier;
        // Duplicate or out-of-order timestamps get no pause rather than a negative delay.
        if (dataGap <= TimeSpan.Zero) return TimeSpan.Zero;

        // Stored timestamps are exchange/venue time, not the local wall clock
        // during which they arrived. Compress long market gaps so replay
        // captures do not wait through a full weekend, but retain pacing for
        // short sequences so the widget still receives streamed data.
        TimeSpan cap = timeframe.IsTick || timeframe.IsSecond
            ? TimeSpan.FromSeconds(2.0)
            : TimeSpan.FromMinutes(2.0);
        // A weekend gap between minute bars shrinks to two minutes; a five-second gap between
        // ticks shrinks to two seconds.
        if (dataGap > cap) dataGap = cap;

        // The capped gap is divided by speed: minute bars 60 seconds apart at speed 2 give a
        // 30-second pause, and a two-second tick cap at speed 4 gives 0.5 seconds.
        long scaledTicks = (long)(dataGap.Ticks / _speed);
        // A very large speed can truncate the result to zero ticks, which is treated as no pause.
        if (scaledTicks <= 0L) return TimeSpan.Zero;
        return TimeSpan.FromTicks(scaledTicks);
    }
}
