/*
 * Turns a history source's trade prints into order-flow bars for one symbol and time range. Large
 * trades, session profiles and a per-bar L2 depth map are added when the request asks for them.
 * Trades are read from an earlier warm-up point so that VWAP and session state are primed. Only
 * prints at or after the requested start count toward the in-range limit and reach large-trade
 * detection. Hard size limits throw OrderFlowRangeTooLargeException, while softer problems are
 * collected as warnings on the result. Depth is read last because, for non-time bars, snapshots
 * are matched against the finished bars.
 */
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;

namespace WELVORO.Data.OrderFlow;

public static class OrderFlowHistoryQuery
{
    public const int DefaultMaxBars = 20000;
    public const long DefaultMaxPrints = 2000000;
    public const long DefaultMaxWarmupPrints = 50000000;
    /// <summary>
    /// Requested depth levels are clamped to 1 through this value before books are read.
    /// </summary>
    public const int MaxDepthLevels = 100;

    public static OrderFlowHistoryResult Run(
        IOrderFlowHistorySource source,
        OrderFlowSourceInfo info,
        OrderFlowHistoryRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(request);
        if (request.ToUtc <= request.FromUtc)
            throw new ArgumentException("Order-flow range end must be after the start.");

        var rangeCalendar = request.Calendar;
        // The source's tick size wins. The request's tick size is used only when the source gives
        // none or a non-positive value. With neither, the value stays 0 and both the options and
        // the result get a null tick size.
        var rangeTickSize = info.TickSize ?? 0m;
        if (rangeTickSize <= 0m)
            rangeTickSize = request.TickSize ?? 0m;
        var hasPriceGeometry = rangeTickSize > 0m;
        var isTimeBars = request.BarType == OrderFlowBarType.Time;
        // For time bars, scanning starts at the open of the bar that contains FromUtc, as given by
        // request.BarOpenUtc, so the first bar covers its whole span.
        var scanStart = isTimeBars
            ? DateTime.SpecifyKind(request.BarOpenUtc(request.FromUtc), DateTimeKind.Utc)
            : request.FromUtc;
        var scanEnd = request.ToUtc;
        if (isTimeBars)
        {
            var bucket = request.Timeframe.ToTimeSpan();
            // This is an early estimate of range length divided by bar length, rejected only above
            // twice MaxBars. For example, 1-minute bars with MaxBars 20000 reject ranges longer
            // than 40000 minutes. A zero bucket skips the division. The exact count is checked
            // again during and after the scan.
            if (bucket > TimeSpan.Zero && (scanEnd - scanStart).Ticks / bucket.Ticks > 2L * request.MaxBars)
            {
                throw new OrderFlowRangeTooLargeException(
                    $"range has more than {request.MaxBars} {request.Timeframe} aggregated bars; choose a smaller size filter, timeframe, or range");
            }
        }

        var options = new OrderFlowBarOptions
        {
            BarType = request.BarType,
            BarOpenUtc = request.BarOpenUtc,
            BarEndUtc = request.BarEndUtc,
            Calendar = rangeCalendar,
            TickSize = rangeTickSize > 0m ? rangeTickSize : null,
            TicksPerLevel = request.TicksPerLevel,
            SizeFilter = request.SizeFilter,
            DeltaType = request.DeltaType,
            TrendDelta = request.TrendDelta,
            ReversalDelta = request.ReversalDelta,
            VwapReset = request.VwapReset,
            EmitFromUtc = scanStart
        };
        var builder = new OrderFlowBarBuilder(options);
        var result = new OrderFlowHistoryResult
        {
            Source = info,
            TickSize = hasPriceGeometry ? rangeTickSize : null,
            FromUtc = request.FromUtc,
            ToUtc = request.ToUtc
        };
        OrderFlowLargeTradeDetector? largeTrades = null;
        IEnumerator<DepthSnapshot>? quoteScanner = null;
        DepthSnapshot? currentQuote = null;
        if (request.Include.HasFlag(OrderFlowHistoryParts.LargeTrades))
        {
            var largeTradeMode = request.LargeTradeMode;
            if (largeTradeMode == OrderFlowLargeTradeMode.ConsistentBidAsk)
            {
                // A one-level book stream with zero sampling interval is opened only when the
                // source reports depth. Its first snapshot primes currentQuote.
                if (info.DepthLevels > 0)
                {
                    quoteScanner = source.ReadBooks(
                            request.Symbol, request.FromUtc, request.ToUtc, 1, TimeSpan.Zero, cancellationToken)
                        .GetEnumerator();
                }
                if (quoteScanner != null && quoteScanner.MoveNext())
                {
                    currentQuote = quoteScanner.Current;
                }
                else
                {
                    // With no depth, or an empty book stream, detection falls back to block mode
                    // and records a warning.
                    quoteScanner?.Dispose();
                    quoteScanner = null;
                    largeTradeMode = OrderFlowLargeTradeMode.Block;
                    result.Warnings.Add("no L2 quotes are available for bid/ask large-trade detection; using block mode");
                }
            }
            // For time bars, the detector maps each trade time to its bar open. In price mode on
            // non-time bars, it reads builder.LastBarTime at call time, so it follows the builder
            // as prints arrive.
            Func<DateTime, DateTime>? activity = isTimeBars
                ? utc => DateTime.SpecifyKind(request.BarOpenUtc(utc), DateTimeKind.Utc)
                : null;
            if (largeTradeMode == OrderFlowLargeTradeMode.Price)
                activity ??= _ => builder.LastBarTime;
            largeTrades = new OrderFlowLargeTradeDetector(
                largeTradeMode, request.LargeTradeMin, activity);
            // Records the mode actually used after any fallback.
            result.LargeTradeModeUsed = largeTradeMode;
        }
        var firstDate = rangeCalendar.TradingDate(request.FromUtc);
        OrderFlowSessionProfileBuilder? sessionProfiles = null;
        if (request.Include.HasFlag(OrderFlowHistoryParts.Sessions))
        {
            sessionProfiles = new OrderFlowSessionProfileBuilder(
                rangeCalendar, options.CellPrice,
                firstDate);
            // Creates a session for each trading date whose session starts before ToUtc, so
            // sessions exist even without prints. Weekend dates are included only when the
            // calendar gives them regular hours.
            for (var sessionDate = firstDate;
                 rangeCalendar.SessionStartUtc(sessionDate) < request.ToUtc;
                 sessionDate = sessionDate.AddDays(1))
            {
                var weekend = sessionDate.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
                if (!weekend || rangeCalendar.RegularHoursUtc(sessionDate).HasValue)
                    sessionProfiles.EnsureSession(sessionDate);
            }
        }
        try
        {
            var period = OrderFlowSessionCalendars.VwapPeriodStartUtc(
                rangeCalendar, firstDate, request.VwapReset);
            // The warm-up start is the earliest of the first session's start, the VWAP period
            // start and FromUtc. For example, if the VWAP period began two days before FromUtc,
            // trades are read from that earlier point.
            var vwapPeriodStart = Min(rangeCalendar.SessionStartUtc(firstDate), period);
            var scannedStart = Min(vwapPeriodStart, request.FromUtc);
            foreach (var print in source.ReadTrades(
                         request.Symbol, scannedStart, request.ToUtc, cancellationToken))
            {
                var date = DateTimeOffset.FromUnixTimeMilliseconds(print.TimestampUnixMilliseconds);
                var eventUtc = date.UtcDateTime;
                // Reading ends at the first print at or after ToUtc, relying on the source's time
                // order. Prints before the warm-up start are skipped.
                if (eventUtc >= request.ToUtc)
                    break;
                if (eventUtc < scannedStart)
                    continue;
                result.PrintsRead++;
                var inRange = eventUtc >= request.FromUtc;
                if (inRange)
                {
                    result.PrintsInRange++;
                    // MaxPrints limits prints inside the requested range. MaxWarmupPrints below
                    // limits every print read, warm-up included.
                    if (result.PrintsInRange > request.MaxPrints)
                    {
                        throw new OrderFlowRangeTooLargeException(
                            $"range has more than {request.MaxPrints} trade prints; choose fewer bars");
                    }
                }
                if (result.PrintsRead > request.MaxWarmupPrints)
                {
                    throw new OrderFlowRangeTooLargeException(
                        $"range produced more than {request.MaxWarmupPrints} trade prints; " +
                        $"choose fewer bars or a narrower VWAP reset ({request.VwapReset.ToString().ToLowerInvariant()})");
                }
                // Every print, warm-up included, feeds the bar builder and the session profiles.
                // Quote updates and large-trade detection happen only for in-range prints.
                var classified = builder.Add(print);
                sessionProfiles?.Add(classified);
                // Cancellation and the bar count are checked once every 4096 in-range prints.
                // During warm-up PrintsInRange stays 0, so the check runs on each warm-up print.
                if ((result.PrintsInRange & 4095) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (builder.BarCount > request.MaxBars)
                        throw RangeTooLarge(request);
                }
                if (!inRange)
                    continue;
                // Feeds the detector every snapshot stamped at or before this print, so it holds
                // the latest quote not newer than the trade. An empty book side passes null.
                while (quoteScanner != null && currentQuote != null &&
                       currentQuote.TimestampUnixMilliseconds <= print.TimestampUnixMilliseconds)
                {
                    largeTrades!.UpdateQuote(
                        currentQuote.Bids.Count > 0 ? currentQuote.Bids[0].Price : null,
                        currentQuote.Asks.Count > 0 ? currentQuote.Asks[0].Price : null);
                    currentQuote = quoteScanner.MoveNext() ? quoteScanner.Current : null;
                }
                largeTrades?.Add(classified);
            }
        }
        finally
        {
            // Disposes the book enumerator even when a limit exception or a cancellation escapes
            // the loop.
            quoteScanner?.Dispose();
        }

        // The in-loop bar check is only periodic, so the final count is checked after completion.
        builder.Complete();
        if (builder.Bars.Count > request.MaxBars)
            throw RangeTooLarge(request);
        result.SizeScale = builder.SizeScale;
        // Bars are always built, since sessions, large trades and depth rely on them, but they are
        // returned only when requested.
        result.Bars = request.Include.HasFlag(OrderFlowHistoryParts.Bars)
            ? builder.Bars
            : Array.Empty<OrderFlowBar>();
        if (builder.DroppedCells > 0)
            result.Warnings.Add($"{builder.DroppedCells} price-level cells were aggregated into each bar max ({options.MaxCellsPerBar})");
        if (builder.OutOfOrderPrints > 0)
            result.Warnings.Add($"{builder.OutOfOrderPrints} source trade events were ignored out of order");
        // This warning applies only to bid/ask delta with in-range prints. Its total is
        // PrintsRead, which includes warm-up prints.
        if (request.DeltaType == OrderFlowDeltaType.BidAsk && result.PrintsInRange > 0 && builder.UnknownSidePrints > 0)
            result.Warnings.Add($"{builder.UnknownSidePrints} prints had UNKNOWN aggressor side out of {result.PrintsRead}");
        if (result.PrintsInRange == 0)
            result.Warnings.Add("no trade prints were found in the requested range");
        if (largeTrades != null)
        {
            result.LargeTrades = largeTrades.Complete();
            result.LargeTradeThreshold = largeTrades.Threshold;
        }
        if (sessionProfiles != null)
            result.Sessions = sessionProfiles.Sessions;

        if (request.Include.HasFlag(OrderFlowHistoryParts.Depth))
            result.Depth = ReadDepthSeries(source, info, request, builder, options, scanStart, result, cancellationToken);
        return result;
    }

    /// <summary>
    /// Reads L2 snapshots up to ToUtc, assigns each to a bar open time and aggregates them in a
    /// depth map limited to MaxBars. When the source has no depth, it returns an empty list with a
    /// warning.
    /// </summary>
    private static List<OrderFlowDepthBar> ReadDepthSeries(
        IOrderFlowHistorySource source,
        OrderFlowSourceInfo info,
        OrderFlowHistoryRequest request,
        OrderFlowBarBuilder builder,
        OrderFlowBarOptions options,
        DateTime from,
        OrderFlowHistoryResult result,
        CancellationToken cancellationToken)
    {
        if (info.DepthLevels <= 0)
        {
            result.Warnings.Add("no L2 book snapshots are available for this instrument/source");
            return new List<OrderFlowDepthBar>();
        }

        Func<DateTime, DateTime?>? barLocator = null;
        if (request.BarType != OrderFlowBarType.Time)
        {
            var bars = builder.Bars;
            // For non-time bars, a binary search over the ascending bar open times finds the last
            // bar opening at or before a snapshot. Snapshots before the first bar, or at or after
            // that bar's EndTime, map to null. For example, with bars at 10:00 (ending 10:02) and
            // 10:05, a 10:03 snapshot gives ~1, so index 0, and since 10:03 is at or past 10:02 it
            // maps to null.
            var barTimes = bars.Select(bar => bar.Time).ToArray();
            barLocator = utc =>
            {
                var index = Array.BinarySearch(barTimes, utc);
                if (index < 0)
                    index = ~index - 1;
                if (index < 0 || utc >= bars[index].EndTime)
                    return null;
                return bars[index].Time;
            };
        }
        else
        {
            barLocator = utc => new DateTime?(DateTime.SpecifyKind(
                request.BarOpenUtc(utc), DateTimeKind.Utc));
        }
        var depth = new OrderFlowDepthMapBuilder(
            barLocator!,
            options.CellPrice,
            request.MaxBars);
        var depthLevels = Math.Clamp(request.DepthLevels, 1, MaxDepthLevels);
        // The last millisecond before ToUtc, so a snapshot stamped at or after ToUtc ends the
        // read.
        var cutoff = new DateTimeOffset(request.ToUtc.AddTicks(-1)).ToUnixTimeMilliseconds();
        foreach (var book in source.ReadBooks(
                     request.Symbol, from, request.ToUtc, depthLevels,
                     DepthSamplingInterval(request), cancellationToken))
        {
            if (book.TimestampUnixMilliseconds > cutoff)
                break;
            result.BooksRead++;
            // A false return from depth.Add is treated as exceeding the bar limit.
            if (!depth.Add(book))
                throw RangeTooLarge(request);
            // Cancellation is checked once every 1024 books.
            if ((result.BooksRead & 1023) == 0)
                cancellationToken.ThrowIfCancellationRequested();
        }
        // The result keeps the larger of the trade and depth size scales.
        result.SizeScale = Math.Max(result.SizeScale, depth.SizeScale);
        if (result.BooksRead == 0)
            result.Warnings.Add("no L2 book snapshots were found in the requested range");
        return depth.Bars.ToList();
    }

    /// <summary>
    /// For time bars, the interval is one 300th of the bar length, clamped to 50 ms through 10 s.
    /// For example, 1-minute bars give 200 ms, 1-hour bars give 12 s clamped to 10 s, and 5-second
    /// bars give about 16.7 ms raised to 50 ms. Other bar types use 100 ms.
    /// </summary>
    public static TimeSpan DepthSamplingInterval(OrderFlowHistoryRequest request)
    {
        if (request.BarType == OrderFlowBarType.Time)
        {
            var bucket = request.Timeframe.ToTimeSpan();
            return TimeSpan.FromTicks(Math.Clamp(
                bucket.Ticks / 300,
                TimeSpan.FromMilliseconds(50).Ticks,
                TimeSpan.FromSeconds(10).Ticks));
        }
        return TimeSpan.FromMilliseconds(100);
    }

    /// <summary>
    /// Builds the shared bar-limit exception used by the in-loop, final and depth checks.
    /// </summary>
    private static OrderFlowRangeTooLargeException RangeTooLarge(OrderFlowHistoryRequest request)
    {
        return new OrderFlowRangeTooLargeException(
            $"range has more than {request.MaxBars} aggregated bars; choose a smaller size filter, timeframe, or range");
    }

    private static DateTime Min(DateTime first, DateTime second)
    {
        // On equal values the first argument is returned.
        return first < second ? first : second;
    }
}
