/*
 * Wraps a native backtest-core handle and exposes its clock, warmup state, per-symbol prices,
 * timers and drawdown checks to managed code. Every public call first checks that the object is
 * not disposed and that any DateTime argument has the same Kind as the clock, then converts
 * decimals with CompactDecimal.FromDecimal and forwards to a BacktestCoreInterop entry point.
 * Native status codes go through NativeEngine.ThrowOnError. An optional managed read cache holds
 * last prices and quotes per symbol, and every price write clears that symbol's entries. Timer
 * fires come back either as a batch array in a shared, lazily allocated buffer or one at a time
 * through a callback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Layouts;

namespace WELVORO.Engine.Native;

public sealed partial class NativeBacktestCore : IDisposable
{
    /// <summary>
    /// Library name that every LibraryImport entry point below binds to.
    /// </summary>
    private const string Library = "WELVORO.NativeEngine";

    // 每次输出 16384 条
    private const int TimerFireBufferCapacity = 16384;

    /// <summary>
    /// Guards only the first allocation of timerFireBuffer. Reads after that go through
    /// Volatile.Read without taking the lock.
    /// </summary>
    private readonly object timerFireBufferLock = new();
    /// <summary>
    /// Scratch buffer for the batch drains, created on first use and reused by every batch drain on
    /// this instance. Only the first count entries of each native call are read.
    /// </summary>
    private RawTimerFire[] timerFireBuffer;
    /// <summary>
    /// Counts buffer allocations made inside the lock, so it stays at 0 or 1 for the life of the
    /// instance.
    /// </summary>
    private int timerFireBufferAllocationCount;
    /// <summary>
    /// Clock Kind taken from startTime in Create. Every DateTime passed in must match it, and every
    /// DateTime returned is built with it.
    /// </summary>
    private readonly DateTimeKind timeKind;
    /// <summary>
    /// Native core pointer. IntPtr.Zero marks the object as disposed, and ThrowIfDisposed and
    /// Dispose both test for it.
    /// </summary>
    private IntPtr handle;
    /// <summary>
    /// Cached (Bid, Ask) per symbol id. It is null until EnablePriceStateReadCache runs, and that
    /// null doubles as the "cache off" flag.
    /// </summary>
    private Dictionary<int, (decimal? Bid, decimal? Ask)> priceStateReadCache;
    /// <summary>
    /// Cached last price per symbol id, including a cached null for symbols the native side reports
    /// as having no price.
    /// </summary>
    private Dictionary<int, decimal?> lastPriceCache;
    /// <summary>
    /// Per-symbol stamp taken from nextPriceStateVersion at the symbol's most recent invalidation.
    /// A symbol never written reads as 0.
    /// </summary>
    private Dictionary<int, long> priceStateVersions;
    /// <summary>
    /// Shared counter across all symbols, pre-incremented, so the first invalidation stamps 1.
    /// Example: writes to symbol 5, then 7, then 5 give 5→3 and 7→2.
    /// </summary>
    private long nextPriceStateVersion;

    /// <summary>
    /// Private so that the only way to get an instance is through Create, which already holds a
    /// valid native handle.
    /// </summary>
    private NativeBacktestCore(IntPtr handle, DateTimeKind timeKind) {
        this.handle = handle;
        this.timeKind = timeKind;
    }

    /// <summary>
    /// Checks that the loaded native library supports the backtest core, then creates the native
    /// state. The returned wrapper adopts startTime's Kind as its clock Kind.
    /// </summary>
    public static unsafe NativeBacktestCore Create(
        DateTime startTime,
        DateTime warmupEndTime,
        bool isWarmingUp,
        decimal startingCash,
        bool capTimerGapsAtMidnight
    ) {
        // Uses the static overload because timeKind does not exist yet. warmupEndTime must share
        // startTime's Kind.
        RequireSameKind(warmupEndTime, startTime.Kind, nameof(warmupEndTime));
        // Both the minimum capability level and the BacktestCoreState flag must pass before any
        // backtest-core entry point is called.
        NativeEngine.EnsureCapabilityLevel(1);
        if (!NativeEngine.GetInfo().Capabilities.HasFlag(NativeEngineCapabilities.BacktestCoreState)) {
            throw new NativeEngineException(
                "The loaded native engine does not implement BacktestCore. " +
                "Build the WELVORO.NativeEngine library from native/WELVORO.NativeEngine."
            );
        }

        // Converted into a local so that its address can be passed to native code.
        var cash = CompactDecimal.FromDecimal(startingCash);
        IntPtr handle;
        // Native code writes the new core pointer into handle. ThrowOnError throws before any
        // wrapper is built, so a failed create leaves no object to dispose.
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreCreate(
            startTime.Ticks,
            warmupEndTime.Ticks,
            isWarmingUp ? 1 : 0,
            &cash,
            capTimerGapsAtMidnight ? 1 : 0,
            &handle
        ));
        return new NativeBacktestCore(handle, startTime.Kind);
    }

    /// <summary>
    /// Reads the native clock on every access; nothing is cached. The ticks are rewrapped with the
    /// stored Kind.
    /// </summary>
    public unsafe DateTime CurrentTime {
        get {
            long ticks = 0;
            ThrowIfDisposed();
            NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreGetCurrentTime(handle, &ticks));
            return new DateTime(ticks, timeKind);
        }
    }

    /// <summary>
    /// Forwards the raw ticks. Any ordering rule between successive times is left to the native
    /// side.
    /// </summary>
    public void AdvanceTime(DateTime currentTime) {
        ThrowIfDisposed();
        RequireSameKind(currentTime, nameof(currentTime));
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreAdvanceTime(handle, currentTime.Ticks));
    }

    /// <summary>
    /// Returns true only when the native call reports a nonzero completed flag for this observation
    /// time.
    /// </summary>
    public unsafe bool CompleteWarmupIfNeeded(DateTime observationTime) {
        ThrowIfDisposed();
        RequireSameKind(observationTime, nameof(observationTime));
        int completed = 0;
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreCompleteWarmupIfNeeded(handle, observationTime.Ticks, &completed));
        return completed != 0;
    }

    /// <summary>
    /// Unlike CompleteWarmupIfNeeded, this reports no result back to the caller.
    /// </summary>
    public void MarkWarmupComplete(DateTime completionTime) {
        ThrowIfDisposed();
        RequireSameKind(completionTime, nameof(completionTime));
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreMarkWarmupComplete(handle, completionTime.Ticks));
    }

    /// <summary>
    /// The ??= operators make repeated calls keep the existing dictionaries and their entries
    /// instead of clearing them. Once enabled, the cache stays on until Dispose.
    /// </summary>
    public void EnablePriceStateReadCache() {
        ThrowIfDisposed();
        priceStateReadCache ??= [];
        priceStateVersions ??= [];
        lastPriceCache ??= [];
    }

    /// <summary>
    /// Checks only the quote dictionary, which is created together with the other two in
    /// EnablePriceStateReadCache.
    /// </summary>
    public bool PriceStateReadCacheEnabled => priceStateReadCache is not null;

    /// <summary>
    /// Returns 0 for a symbol never invalidated since the cache was enabled. It throws if the cache
    /// is off, because versions are only recorded while the cache exists.
    /// </summary>
    public long GetPriceStateVersion(int symbolId) {
        ThrowIfDisposed();
        if (priceStateVersions is null) {
            throw new InvalidOperationException(
                "Price-state version cache is not initialized. Call EnablePriceStateReadCache() first.");
        }
        return priceStateVersions.GetValueOrDefault(symbolId);
    }

    /// <summary>
    /// A no-op when the cache is off, so version stamps are not kept then. When the cache is on,
    /// the cached quote and last price are dropped and the symbol gets a fresh, higher stamp.
    /// </summary>
    private void InvalidatePriceState(int symbolId) {
        if (priceStateReadCache is null) {
            return;
        }
        priceStateReadCache.Remove(symbolId);
        lastPriceCache.Remove(symbolId);
        // Pre-increment keeps the stamps strictly increasing across all symbols, so a caller
        // holding an older stamp can tell that the symbol was written since.
        priceStateVersions[symbolId] = ++nextPriceStateVersion;
    }

    /// <summary>
    /// Converts both prices and clears the symbol's cached reads before the native write.
    /// </summary>
    public unsafe void UpdateBarPrice(int symbolId, decimal open, decimal close, int timeframeMinutes) {
        ThrowIfDisposed();
        var nativeOpen = CompactDecimal.FromDecimal(open);
        var nativeClose = CompactDecimal.FromDecimal(close);
        // Running this before the native call means that even if the write throws, the next read
        // goes to native state instead of a stale cache.
        InvalidatePriceState(symbolId);
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreUpdateBarPrice(handle, symbolId, &nativeOpen, &nativeClose, timeframeMinutes));
    }

    /// <summary>
    /// A missing bid or ask is sent as a 0 value with a 0 presence flag, so absence is carried by
    /// the flag and not by the value.
    /// </summary>
    public unsafe void UpdateTickPrice(
        int symbolId,
        decimal price,
        decimal? bid,
        decimal? ask
    ) {
        ThrowIfDisposed();
        var nativePrice = CompactDecimal.FromDecimal(price);
        // The 0m here is only a placeholder that makes an address available; the hasBid flag below
        // decides whether native code uses it.
        var nativeBid = CompactDecimal.FromDecimal(bid ?? 0m);
        var nativeAsk = CompactDecimal.FromDecimal(ask ?? 0m);
        InvalidatePriceState(symbolId);
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreUpdateTickPrice(
            handle,
            symbolId,
            &nativePrice,
            bid.HasValue ? 1 : 0,
            &nativeBid,
            ask.HasValue ? 1 : 0,
            &nativeAsk
        ));
    }

    /// <summary>
    /// 时间和 bar 价格一次性写入 Native 状态。
    /// </summary>
    public unsafe void ApplyBarState(
        DateTime endTime,
        int symbolId,
        decimal open,
        decimal close,
        int timeframeMinutes
    ) {
        // Time and price go into one native call, while AdvanceTime and UpdateBarPrice are the
        // separate calls for the same two steps.
        ThrowIfDisposed();
        RequireSameKind(endTime, nameof(endTime));
        // Here invalidation comes before the decimal conversions. The native write still happens
        // only after all arguments are prepared.
        InvalidatePriceState(symbolId);
        var nativeOpen = CompactDecimal.FromDecimal(open);
        var nativeClose = CompactDecimal.FromDecimal(close);
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreApplyBarState(
            handle, endTime.Ticks, symbolId, &nativeOpen, &nativeClose, timeframeMinutes));
    }

    /// <summary>
    /// Tick counterpart of ApplyBarState. It sets the clock to timestamp and writes price, bid and
    /// ask with the same presence-flag scheme as UpdateTickPrice.
    /// </summary>
    public unsafe void ApplyTickState(
        DateTime timestamp,
        int symbolId,
        decimal price,
        decimal? bid,
        decimal? ask
    ) {
        ThrowIfDisposed();
        RequireSameKind(timestamp, nameof(timestamp));
        InvalidatePriceState(symbolId);
        var nativePrice = CompactDecimal.FromDecimal(price);
        var nativeBid = CompactDecimal.FromDecimal(bid ?? 0m);
        var nativeAsk = CompactDecimal.FromDecimal(ask ?? 0m);
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreApplyTickState(
            handle,
            timestamp.Ticks,
            symbolId,
            &nativePrice,
            bid.HasValue ? 1 : 0,
            &nativeBid,
            ask.HasValue ? 1 : 0,
            &nativeAsk
        ));
    }

    /// <summary>
    /// 重设单个 symbol 的价格状态。
    /// </summary>
    public unsafe void RebasePriceState(
        int symbolId,
        decimal? price,
        decimal? open,
        decimal? bid,
        decimal? ask
    ) {
        // Clears the symbol's cached reads, then passes each of the four values with its own
        // presence flag.
        ThrowIfDisposed();
        InvalidatePriceState(symbolId);
        // Each null becomes a 0 placeholder paired with a 0 flag, so native code can tell a
        // missing value apart from a real zero.
        var priceValue = CompactDecimal.FromDecimal(price ?? 0m);
        var openValue = CompactDecimal.FromDecimal(open ?? 0m);
        var bidValue = CompactDecimal.FromDecimal(bid ?? 0m);
        var askValue = CompactDecimal.FromDecimal(ask ?? 0m);
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreRebasePriceState(
            handle,
            symbolId,
            price.HasValue ? 1 : 0,
            &priceValue,
            open.HasValue ? 1 : 0,
            &openValue,
            bid.HasValue ? 1 : 0,
            &bidValue,
            ask.HasValue ? 1 : 0,
            &askValue
        ));
    }

    /// <summary>
    /// When the cache is on, a hit returns without a native call, and that includes a cached null.
    /// </summary>
    public unsafe decimal? GetLastPrice(int symbolId) {
        ThrowIfDisposed();
        if (lastPriceCache is not null && lastPriceCache.TryGetValue(symbolId, out var cached)) {
            return cached;
        }

        CompactDecimal value = default;
        int hasValue = 0;
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreGetLastPrice(handle, symbolId, &value, &hasValue));
        // A zero hasValue maps to null regardless of what was written into value.
        decimal? price = hasValue != 0 ? value.ToDecimal() : default(decimal?);
        if (lastPriceCache is not null) {
            // Null results are stored too, so a symbol with no price skips native calls until it
            // is invalidated.
            lastPriceCache[symbolId] = price;
        }
        return price;
    }

    /// <summary>
    /// Non-nullable variant that substitutes defaultValue when no price exists.
    /// </summary>
    public unsafe decimal GetLastPriceOrDefault(int symbolId, decimal defaultValue) {
        ThrowIfDisposed();
        // Goes through GetLastPrice so that the cache is filled. The cached nullable is then
        // collapsed to defaultValue.
        if (lastPriceCache is not null) {
            return GetLastPrice(symbolId).GetValueOrDefault(defaultValue);
        }
        // With the cache off, this avoids the nullable round trip and reads native state directly.
        CompactDecimal value = default;
        int hasValue = 0;
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreGetLastPrice(handle, symbolId, &value, &hasValue));
        return hasValue != 0 ? value.ToDecimal() : defaultValue;
    }

    /// <summary>
    /// Never cached: every call queries the native side, and writes do not need to clear anything
    /// for it.
    /// </summary>
    public unsafe decimal? GetLastOpenPrice(int symbolId) {
        ThrowIfDisposed();
        CompactDecimal value = default;
        int hasValue = 0;
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreGetLastOpenPrice(handle, symbolId, &value, &hasValue));
        return hasValue != 0 ? value.ToDecimal() : default(decimal?);
    }

    /// <summary>
    /// Each accessor calls GetLastQuote. With the cache off, reading both bid and ask costs two
    /// native calls, while GetLastQuote returns both from one call.
    /// </summary>
    public decimal? GetLastBidPrice(int symbolId) => GetLastQuote(symbolId).Bid;
    public decimal? GetLastAskPrice(int symbolId) => GetLastQuote(symbolId).Ask;

    /// <summary>
    /// Reads bid and ask together, and caches them as a pair when the cache is on, so a symbol's
    /// pair is always filled or cleared as one entry.
    /// </summary>
    public unsafe (decimal? Bid, decimal? Ask) GetLastQuote(int symbolId) {
        ThrowIfDisposed();
        if (priceStateReadCache is not null && priceStateReadCache.TryGetValue(symbolId, out var cached)) {
            return cached;
        }

        CompactDecimal bid = default, ask = default;
        int hasBid = 0, hasAsk = 0;
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreGetLastQuote(
            handle,
            symbolId,
            &bid,
            &hasBid,
            &ask,
            &hasAsk
        ));
        (decimal? Bid, decimal? Ask) result = (
            hasBid != 0 ? bid.ToDecimal() : default(decimal?),
            hasAsk != 0 ? ask.ToDecimal() : default(decimal?)
        );
        // The pair is cached even when both parts are null, matching how GetLastPrice caches null.
        if (priceStateReadCache is not null) {
            priceStateReadCache[symbolId] = result;
        }
        return result;
    }

    /// <summary>
    /// The interval and start time are passed as raw ticks, and the start time must match the clock
    /// Kind.
    /// </summary>
    public void StartTimer(int timerId, TimeSpan interval, DateTime startTime) {
        ThrowIfDisposed();
        RequireSameKind(startTime, nameof(startTime));
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreStartTimer(handle, timerId, interval.Ticks, startTime.Ticks));
    }

    /// <summary>
    /// Stops one timer by id. StopAllTimers stops every timer in a single native call.
    /// </summary>
    public void StopTimer(int timerId) {
        ThrowIfDisposed();
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreStopTimer(handle, timerId));
    }

    public void StopAllTimers() {
        ThrowIfDisposed();
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreStopAllTimers(handle));
    }

    /// <summary>
    /// Batch form: returns every fire due at currentTime as one array, through the shared buffer
    /// with up to TimerFireBufferCapacity fires per native call.
    /// </summary>
    public unsafe NativeTimerFire[] DrainDueTimers(DateTime currentTime) {
        ThrowIfDisposed();
        RequireSameKind(currentTime, nameof(currentTime));
        return Drain(DrainBatch);

        // The local function captures handle and currentTime, and the generic batch loop calls it
        // once per buffer fill.
        NativeEngineError DrainBatch(RawTimerFire* firesPtr, int* countPtr) =>
            BacktestCoreInterop.WelvoroNativeBacktestCoreDrainDueTimers(handle, currentTime.Ticks, firesPtr, TimerFireBufferCapacity, countPtr);
    }

    /// <summary>
    /// Streaming form with no stop time: each fire is delivered to onTimerFire as it comes, up to
    /// currentTime.
    /// </summary>
    public void DrainDueTimers(DateTime currentTime, Action<NativeTimerFire> onTimerFire) =>
        DrainDueTimers(currentTime, onTimerFire, null);

    /// <summary>
    /// Streams boundaries up to an optional callback-provided stop time. The stop time
    /// is read again after each callback, so the callback can move it.
    /// </summary>
    public unsafe void DrainDueTimers(
        DateTime currentTime,
        Action<NativeTimerFire> onTimerFire,
        Func<DateTime?>? stopAfterBoundary
    ) {
        ThrowIfDisposed();
        RequireSameKind(currentTime, nameof(currentTime));
        ArgumentNullException.ThrowIfNull(onTimerFire);
        // Invoked once per native call, so the stop time is recomputed before each fire is
        // fetched.
        NativeEngineError DrainBatch(RawTimerFire* firesPtr, int* countPtr) {
            var sourceTime = currentTime;
            var stopTime = stopAfterBoundary?.Invoke();
            if (stopTime.HasValue) {
                var unrunSourceTime = stopTime.GetValueOrDefault();
                RequireSameKind(unrunSourceTime, nameof(stopAfterBoundary));
                // The effective drain time is the earlier of currentTime and the stop time.
                // Example: currentTime 10:00 and a stop of 09:30 drains up to 09:30; a stop of
                // 11:00 leaves 10:00 in effect.
                if (unrunSourceTime < sourceTime) {
                    sourceTime = unrunSourceTime;
                }
            }
            // maxCount 1 makes each native call return at most one fire. That way the callback
            // runs, and can move the stop time, before the next fire is taken.
            return BacktestCoreInterop.WelvoroNativeBacktestCoreDrainDueTimers(
                handle,
                sourceTime.Ticks,
                firesPtr,
                1,
                countPtr);
        }
        Drain(DrainBatch, onTimerFire);
    }

    /// <summary>
    /// Batch form for the span from gapStart to gapEnd, with the same buffer-fill loop as
    /// DrainDueTimers.
    /// </summary>
    public unsafe NativeTimerFire[] DrainGapTimers(DateTime gapStart, DateTime gapEnd) {
        ThrowIfDisposed();
        RequireSameKind(gapStart, nameof(gapStart));
        RequireSameKind(gapEnd, nameof(gapEnd));
        return Drain(DrainBatch);

        // Captures gapStart, gapEnd and handle for the shared batch loop.
        NativeEngineError DrainBatch(RawTimerFire* firesPtr, int* countPtr) => BacktestCoreInterop.WelvoroNativeBacktestCoreDrainGapTimers(
            handle, gapStart.Ticks, gapEnd.Ticks, firesPtr, TimerFireBufferCapacity, countPtr);
    }

    /// <summary>
    /// Streaming gap drain without a stop time; the full gapEnd applies to every call.
    /// </summary>
    public void DrainGapTimers(DateTime gapStart, DateTime gapEnd, Action<NativeTimerFire> onTimerFire) =>
        DrainGapTimers(gapStart, gapEnd, onTimerFire, null);

    /// <summary>
    /// Streaming gap drain in which only the end of the span can be pulled earlier. gapStart is
    /// passed unchanged on every call.
    /// </summary>
    public unsafe void DrainGapTimers(
        DateTime gapStart,
        DateTime gapEnd,
        Action<NativeTimerFire> onTimerFire,
        Func<DateTime?>? stopAfterBoundary
    ) {
        ThrowIfDisposed();
        RequireSameKind(gapStart, nameof(gapStart));
        RequireSameKind(gapEnd, nameof(gapEnd));
        ArgumentNullException.ThrowIfNull(onTimerFire);
        // Runs before each native call and recomputes the effective gap end from the callback.
        NativeEngineError DrainBatch(RawTimerFire* firesPtr, int* countPtr) {
            var drainEnd = gapEnd;
            var stopTime = stopAfterBoundary?.Invoke();
            if (stopTime.HasValue) {
                var unrunGapEnd = stopTime.GetValueOrDefault();
                RequireSameKind(unrunGapEnd, nameof(stopAfterBoundary));
                // Example: a gap ending at 18:00 with a stop time of 16:00 drains only up to
                // 16:00. A stop time past 18:00 has no effect.
                if (unrunGapEnd < drainEnd) {
                    drainEnd = unrunGapEnd;
                }
            }
            return BacktestCoreInterop.WelvoroNativeBacktestCoreDrainGapTimers(
                handle,
                gapStart.Ticks,
                drainEnd.Ticks,
                firesPtr,
                1,
                countPtr);
        }
        Drain(DrainBatch, onTimerFire);
    }

    /// <summary>
    /// Stores the last bar end on the native side; GetLastBarEnd reads it back.
    /// </summary>
    public void SetLastBarEnd(DateTime lastBarEnd) {
        ThrowIfDisposed();
        RequireSameKind(lastBarEnd, nameof(lastBarEnd));
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreSetLastBarEnd(handle, lastBarEnd.Ticks));
    }

    /// <summary>
    /// Returns null when the native side reports that no bar end has been set.
    /// </summary>
    public unsafe DateTime? GetLastBarEnd() {
        ThrowIfDisposed();
        long ticks = 0;
        int hasValue = 0;
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreGetLastBarEnd(handle, &ticks, &hasValue));
        // Rebuilt with the clock Kind, the same way as CurrentTime.
        return hasValue != 0 ? new DateTime(ticks, timeKind) : null;
    }

    /// <summary>
    /// Passes equity and the threshold to native code and converts the filled RawDrawdownStop into
    /// the public result. The reference equity used is the one the native side reports back in that
    /// result.
    /// </summary>
    public unsafe NativeDrawdownStopResult EvaluateTrailingDrawdown(
        decimal accountEquity,
        decimal thresholdPct
    ) {
        ThrowIfDisposed();
        var equity = CompactDecimal.FromDecimal(accountEquity);
        var threshold = CompactDecimal.FromDecimal(thresholdPct);
        RawDrawdownStop value;
        // Native code fills value through the pointer before it is read on the next line.
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreEvaluateTrailingDrawdown(handle, &equity, &threshold, &value));
        return value.ToDrawdownStopResult();
    }

    /// <summary>
    /// Same exchange as EvaluateTrailingDrawdown, but against the native start-drawdown rule. The
    /// reference equity is again reported back in the result.
    /// </summary>
    public unsafe NativeDrawdownStopResult EvaluateStartDrawdown(
        decimal accountEquity,
        decimal thresholdPct
    ) {
        ThrowIfDisposed();
        RawDrawdownStop value = default;
        var equity = CompactDecimal.FromDecimal(accountEquity);
        var threshold = CompactDecimal.FromDecimal(thresholdPct);
        NativeEngine.ThrowOnError(BacktestCoreInterop.WelvoroNativeBacktestCoreEvaluateStartDrawdown(handle, &equity, &threshold, &value));
        return value.ToDrawdownStopResult();
    }

    /// <summary>
    /// A zero handle makes repeated calls, including the finalizer after an explicit Dispose,
    /// return without destroying the native core twice.
    /// </summary>
    public void Dispose() {
        if (handle == IntPtr.Zero) {
            return;
        }

        // The native core is destroyed before the handle is cleared, and the handle is then zeroed
        // so that every later public call fails in ThrowIfDisposed.
        BacktestCoreInterop.WelvoroNativeBacktestCoreDestroy(handle);
        handle = IntPtr.Zero;
        // Dropping the dictionaries also makes PriceStateReadCacheEnabled report false after
        // disposal.
        priceStateReadCache = null;
        lastPriceCache = null;
        priceStateVersions = null;
        // After an explicit Dispose the finalizer is no longer needed.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases the native core if the object is collected without Dispose having been called.
    /// </summary>
    ~NativeBacktestCore() => Dispose();

    /// <summary>
    /// 流式续传 drain,每 fire 靠 onFire 回调即时消费,不保留完整切分结果。
    /// </summary>
    private unsafe void Drain(TimerFireCallback pinvoke, Action<NativeTimerFire> onTimerFire) {
        // Loops until a native call returns zero fires. Each call fills the stack local fire, so
        // no shared buffer is involved.
        while (true) {
            RawTimerFire fire;
            int count;
            // The pinvoke delegates used here ask for at most one fire, which is why a single
            // stack RawTimerFire is enough as the destination.
            NativeEngine.ThrowOnError(pinvoke(&fire, &count));
            if (count == 0) return;

            // The callback runs before the next native call. An exception from it propagates out
            // and ends the drain.
            onTimerFire(fire.ToTimerFire(timeKind));
        }
    }

    /// <summary>
    /// Batch drain into the shared fire buffer. A batch that fills the buffer may have more fires
    /// behind it, so the drain repeats until a batch comes back short.
    /// </summary>
    private unsafe NativeTimerFire[] Drain(TimerFireCallback pinvoke) {
        // Each call gets the same per-instance buffer and copies results out before the next
        // native call overwrites it.
        var buffer = GetTimerFireBuffer();
        var fires = new List<NativeTimerFire>();
        while (true) {
            int count;
            // The array is pinned only for the duration of the native call that writes into it.
            fixed (RawTimerFire* firesPtr = buffer) {
                NativeEngine.ThrowOnError(pinvoke(firesPtr, &count));
            }
            // Converts only the first count entries. The rest of the uninitialized buffer is never
            // read.
            for (var index = 0; index < count; index++) {
                fires.Add(buffer[index].ToTimerFire(timeKind));
            }
            // A full buffer may mean more fires are waiting. Example: 20000 due fires return
            // 16384, then 3616, and the drain stops after the second call. Exactly 16384 takes one
            // more call that returns 0.
            if (count < TimerFireBufferCapacity) {
                return fires.ToArray();
            }
        }
    }

    /// <summary>
    /// Lazy, double-checked creation of the shared buffer, so that the array is allocated at most
    /// once per instance.
    /// </summary>
    private RawTimerFire[] GetTimerFireBuffer() {
        // Fast path: once the buffer exists it is returned without taking the lock.
        var buffer = Volatile.Read(ref timerFireBuffer);
        if (buffer is not null) {
            return buffer;
        }

        // Rechecked under the lock so that two threads racing past the fast path allocate only one
        // array.
        lock (timerFireBufferLock) {
            if (timerFireBuffer is null) {
                // Uninitialized memory is acceptable because native code writes each entry before
                // it is read.
                timerFireBuffer = GC.AllocateUninitializedArray<RawTimerFire>(TimerFireBufferCapacity);
                timerFireBufferAllocationCount++;
            }
            buffer = timerFireBuffer;
        }
        return buffer;
    }

    /// <summary>
    /// Lets code in the same assembly see whether any batch drain has run yet on this instance.
    /// </summary>
    internal bool HasAllocatedTimerFireBuffer => Volatile.Read(ref timerFireBuffer) is not null;

    /// <summary>
    /// Read with Volatile to match the lock-protected increment.
    /// </summary>
    internal int TimerFireBufferAllocationCount => Volatile.Read(ref timerFireBufferAllocationCount);

    /// <summary>
    /// Treats a zero handle as disposed, which is the state Dispose leaves behind.
    /// </summary>
    private void ThrowIfDisposed() {
        ObjectDisposedException.ThrowIf(handle == IntPtr.Zero, this);
    }

    /// <summary>
    /// Checks the argument against the clock Kind fixed at creation.
    /// </summary>
    private void RequireSameKind(DateTime value, string paramName) {
        RequireSameKind(value, timeKind, paramName);
    }

    /// <summary>
    /// Compares only Kind; a value of another Kind is rejected instead of converted, even if it
    /// describes the same instant.
    /// </summary>
    private static void RequireSameKind(DateTime value, DateTimeKind expectedKind, string paramName) {
        if (value.Kind != expectedKind) {
            throw new ArgumentException(
                $"DateTime.Kind must be {expectedKind} to match the BacktestCore clock.",
                paramName);
        }
    }

    /// <summary>
    /// Managed image of one native timer-fire record. The field order and types must match what the
    /// drain entry points write.
    /// </summary>
    private readonly struct RawTimerFire {
        private readonly int timerId;
        private readonly long fireTimeTicks;

        /// <summary>
        /// The raw ticks gain meaning only once the clock Kind is attached here.
        /// </summary>
        public NativeTimerFire ToTimerFire(DateTimeKind kind) => new(timerId, new DateTime(fireTimeTicks, kind));
    }

    /// <summary>
    /// Sequential layout keeps the flag and the four decimals in declared order, matching the
    /// record native code fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RawDrawdownStop {
        private int triggered;
        private CompactDecimal currentEquity, referenceEquity, drawdownAmount, drawdownPct;

        /// <summary>
        /// A nonzero triggered flag becomes true, and each CompactDecimal is converted back to
        /// decimal.
        /// </summary>
        public readonly NativeDrawdownStopResult ToDrawdownStopResult() => new(
            triggered != 0,
            currentEquity.ToDecimal(),
            referenceEquity.ToDecimal(),
            drawdownAmount.ToDecimal(),
            drawdownPct.ToDecimal());
    }

    /// <summary>
    /// Common shape of the drain entry points, so that both Drain loops can take any of the local
    /// DrainBatch functions.
    /// </summary>
    private unsafe delegate NativeEngineError TimerFireCallback(
        RawTimerFire* fires,
        int* count);

    // ---------------------------------------------------------------------------
    // Native 入口
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Native engine library entry points for BacktestCore.
    /// </summary>
    private static unsafe partial class BacktestCoreInterop
    {
        // session 生命周期。
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_create")]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreCreate(long startTimeTicks, long warmupEndTimeTicks, int warmingUp, CompactDecimal* startingCash, int capTimerGapsAtMidnight, IntPtr* core);
        /// <summary>
        /// Destroy returns no status, so Dispose has no native error to report.
        /// </summary>
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_destroy")]
        internal static partial void WelvoroNativeBacktestCoreDestroy(IntPtr core);
        /// <summary>
        /// SuppressGCTransition is applied to the clock, warmup and price calls. It skips the GC
        /// mode switch, which is only valid for native functions that are short and do not call
        /// back into the runtime.
        /// </summary>
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_get_current_time"), SuppressGCTransition]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreGetCurrentTime(IntPtr core, long* ticks);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_advance_time"), SuppressGCTransition]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreAdvanceTime(IntPtr core, long ticks);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_complete_warmup_if_needed"), SuppressGCTransition]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreCompleteWarmupIfNeeded(IntPtr core, long observationTicks, int* completed);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_mark_warmup_complete"), SuppressGCTransition]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreMarkWarmupComplete(IntPtr core, long completionTicks);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_update_bar_price"), SuppressGCTransition]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreUpdateBarPrice(IntPtr core, int symbolId, CompactDecimal* open, CompactDecimal* close, int timeframeMinutes);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_update_tick_price"), SuppressGCTransition]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreUpdateTickPrice(IntPtr core, int symbolId, CompactDecimal* price, int hasBid, CompactDecimal* bid, int hasAsk, CompactDecimal* ask);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_apply_bar_state"), SuppressGCTransition]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreApplyBarState(IntPtr core, long endTimeTicks, int symbolId, CompactDecimal* open, CompactDecimal* close, int timeframeMinutes);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_apply_tick_state"), SuppressGCTransition]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreApplyTickState(IntPtr core, long timestampTicks, int symbolId, CompactDecimal* price, int hasBid, CompactDecimal* bid, int hasAsk, CompactDecimal* ask);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_rebase_price_state"), SuppressGCTransition]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreRebasePriceState(IntPtr core, int symbolId, int hasPrice, CompactDecimal* price, int hasOpen, CompactDecimal* open, int hasBid, CompactDecimal* bid, int hasAsk, CompactDecimal* ask);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_get_last_price"), SuppressGCTransition]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreGetLastPrice(IntPtr core, int symbolId, CompactDecimal* value, int* hasValue);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_get_last_open_price"), SuppressGCTransition]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreGetLastOpenPrice(IntPtr core, int symbolId, CompactDecimal* value, int* hasValue);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_get_last_quote"), SuppressGCTransition]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreGetLastQuote(IntPtr core, int symbolId, CompactDecimal* bid, int* hasBid, CompactDecimal* ask, int* hasAsk);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_start_timer")]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreStartTimer(IntPtr core, int timerId, long intervalTicks, long startTimeTicks);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_stop_timer")]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreStopTimer(IntPtr core, int timerId);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_stop_all_timers")]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreStopAllTimers(IntPtr core);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_drain_due_timers")]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreDrainDueTimers(IntPtr core, long currentTimeTicks, RawTimerFire* fires, int maxCount, int* count);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_drain_gap_timers")]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreDrainGapTimers(IntPtr core, long gapStartTicks, long gapEndTicks, RawTimerFire* fires, int maxCount, int* count);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_set_last_bar_end")]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreSetLastBarEnd(IntPtr core, long lastBarEndTicks);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_get_last_bar_end")]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreGetLastBarEnd(IntPtr core, long* ticks, int* hasValue);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_evaluate_trailing_drawdown")]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreEvaluateTrailingDrawdown(IntPtr core, CompactDecimal* accountEquity, CompactDecimal* thresholdPct, RawDrawdownStop* result);
        [LibraryImport(Library, EntryPoint = "welvoro_native_backtest_core_evaluate_start_drawdown")]
        internal static partial NativeEngineError WelvoroNativeBacktestCoreEvaluateStartDrawdown(IntPtr core, CompactDecimal* accountEquity, CompactDecimal* thresholdPct, RawDrawdownStop* result);
    }
}
